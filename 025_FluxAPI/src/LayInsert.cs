/*
 * Wraps one Flux.FlatArranger.Placement and forwards geometry, transform, selection and collision
 * queries to it. Points, matrices and bounds come back as new wrapper objects on each read.
 * Translate, RotateAbout and Remove act on the placement itself. Parts resolves to the single part
 * behind the placement's drawing, or to every part on a nested arranger when the placement's
 * technology is one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flux;

namespace Flux.API
{
    public class LayInsert
    {
        internal readonly Flux.FlatArranger.Placement Q;
        internal LayInsert(Flux.FlatArranger.Placement pcmt) => Q = pcmt;
        internal static LayInsert Wrap(Flux.FlatArranger.Placement pcmt) => pcmt is null ? null : new LayInsert(pcmt);
        public override string ToString() => Q.ToString();
        public override int GetHashCode() => Q.GetHashCode();
        public override bool Equals(object obj) => obj is LayInsert a && a.Q.Equals(Q);
        
        public double Angle => Q.Angle;

        public bool GrainMismatch => Q.GrainMismatch;

        public Matrix2 InvXfm => new Matrix2(Q.InvXfm);

        public bool IsColliding=> Q.IsColliding;
        
        public bool IsSelected => Q.IsSelected;

        public IStepCollection OriginalTech => IStepCollection.Wrap(Q.OriginalTech);

        /// <summary>
        /// Dwg?.Owner gives null when the original technology has no drawing.
        /// </summary>
        public Part Part => Flux.API.Part.Wrap(Q.OriginalTech.Dwg?.Owner);

        public IEnumerable<Part> Parts
        {
            get
            {
                // A placement whose technology is not a FlatArranger yields exactly one item,
                // this.Part, which can be null.
                if (!(Q.OriginalTech is Flux.FlatArranger pat))
                    yield return Part;
                else foreach (var part in pat.PartsOnLayout)
                        yield return Flux.API.Part.Wrap(part);
            }
        }

        public Point2 Pt => new Point2(Q.Pt);

        public IStepCollection Tech => IStepCollection.Wrap(Q.Tech);

        public Matrix2 Xfm => new Matrix2(Q.Xfm);

        /// <summary>
        /// Reports through distance as well as the return value.
        /// </summary>
        public bool Contains(Point2 pt, out double distance) => Q.Contains(pt.Q, out distance); 

        public int Remove() => Q.Remove();

        public Bound2 GetBound() => new Bound2(Q.GetBound()); 

        public Bound2 GetBoundSansTooling() => new Bound2(Q.GetBoundSansTooling());

        public bool Similar(LayInsert other) => Q.Similar(other.Q);

        public void RotateAbout(Point2 ptAt, double angle) => Q.RotateAbout(ptAt.Q, angle);

        /// <summary>
        /// Only the anchor point Pt moves; the angle is left as it is.
        /// </summary>
        public void Translate(Vector2 v) => Q.Pt += v.Q;
    }
}
