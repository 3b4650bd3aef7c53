/*
 * Gives API access to the kernel's static unlooping of a single pline. A null pline is forwarded
 * as null, and the kernel result is wrapped through Pline.Wrap.
 */
using System;

namespace Flux.API
{
    public class PlineUnlooper
    {
        internal readonly Flux.PlineUnlooper Q;
        protected internal   PlineUnlooper(Flux.PlineUnlooper q) => Q = q;
        internal static        PlineUnlooper  Wrap(Flux.PlineUnlooper q) => q != null ? new PlineUnlooper(q) : null;
        public override string ToString   () => Q.ToString();
        public override int    GetHashCode() => Q.GetHashCode();
        public override bool    Equals(object obj) => obj is PlineUnlooper q && q.Q.Equals(Q);

        public static Pline       Unloop(Pline p) => Pline.Wrap(Flux.PlineUnlooper.Unloop(p?.Q));
    }
}
