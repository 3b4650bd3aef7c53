/*
 * Wraps the kernel unfolder for the public API. Constructors build a Flux.AltUnfolder from an
 * inner model, Process runs it, and Planes and Overlaps turn its results into API wrappers. All
 * members forward to Q, so the wrapper adds no state of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux.API
{
    public class AltUnfolder
    {
        internal readonly Flux.AltUnfolder Q;
        protected internal   AltUnfolder(Flux.AltUnfolder q) => Q = q;
        internal static        AltUnfolder  Wrap(Flux.AltUnfolder q) => q != null ? new AltUnfolder(q) : null;
        public override string ToString   () => Q.ToString();
        public override int    GetHashCode() => Q.GetHashCode();
        public override bool    Equals(object obj) => obj is AltUnfolder q && q.Q.Equals(Q);
        public double               Discretize => Q.Discretize;
        public bool                 Recenter => Q.Recenter;
        /// <summary>
        /// The cast relies on the API and kernel result enums sharing the same underlying values.
        /// </summary>
        public EResult              Process() => (Flux.API.EResult)Q.Process();

        /// <summary>
        /// Every public constructor passes the same fixed 0.01 as the second argument; this one
        /// also uses a discretize of 0 and no recentering.
        /// </summary>
        public AltUnfolder(Model3 model) => Q = new Flux.AltUnfolder(model.Q, 0.01, 0d, false);

        public AltUnfolder(Model3 model, double discretize, bool recenter) => Q = new Flux.AltUnfolder(model.Q, 0.01, discretize, recenter);

        internal AltUnfolder(Flux.Model3 model) => Q = new Flux.AltUnfolder(model, 0.01, 0d, false);

        /// <summary>
        /// Builds fresh lists and new Pline wrappers on each read, so edits to the returned lists
        /// never reach the kernel.
        /// </summary>
        public List<List<Pline>> Planes => Q.Planes.Select(plane => plane.Select(line => new Pline(line)).ToList()).ToList();

        public class Overlap
        {
            internal readonly Flux.AltUnfolder.Overlap Q;
            protected internal Overlap(Flux.AltUnfolder.Overlap q) => Q = q;
            public double   Angle => Q.Angle;
            public int      Plane1 => Q.Plane1;
            public int      Contour1 => Q.Contour1;
            public int      Edge1 => Q.Edge1;
            public int      Plane2 => Q.Plane2;
            public int      Contour2 => Q.Contour2;
            public int      Edge2 => Q.Edge2;
            public E3Flex   Flex => new E3Flex(Q.Flex);
        }

        //------------------------------------------------------
        public List<Overlap>    Overlaps => new(Q.Overlaps.Select(a => new Overlap(a)));
    }
//------------------------------------------------------
}
