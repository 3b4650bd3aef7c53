/*
 * Exposes the kernel's pline collision search on API types; apart from that, the class only wraps
 * an inner Flux.PlineIntersecter in Q.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Flux.API
{
    public class PlineIntersecter
    {
        internal readonly Flux.PlineIntersecter Q;
        protected internal   PlineIntersecter(Flux.PlineIntersecter q) => Q = q;
        internal static        PlineIntersecter  Wrap(Flux.PlineIntersecter q) => q != null ? new PlineIntersecter(q) : null;
        public override string ToString   () => Q.ToString();
        public override int    GetHashCode() => Q.GetHashCode();
        public override bool    Equals(object obj) => obj is PlineIntersecter q && q.Q.Equals(Q);
        
        /// <summary>
        /// Copies each group into a new list of inner plines before the call, forwards
        /// containmentUpto unchanged, and returns the kernel's sequence of ints as it is.
        /// </summary>
        public static IEnumerable<int> GetCollisions(List<List<Pline>> groups, int containmentUpto = 0)
            => Flux.PlineIntersecter.GetCollisions(groups.Select(a => a.Select(b => b.Q).ToList()).ToList(), containmentUpto);
    }
}
