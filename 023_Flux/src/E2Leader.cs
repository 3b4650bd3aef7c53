/*
 * Draws a leader: a polyline through the given points, with an arrow at the first point aimed at
 * the second when requested. Its entities take this object's Layer, and XForm transforms the
 * stored points so the next build follows.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    public sealed class E2Leader : E2Dimension
    {
        private readonly bool mArrowHead;
        private readonly Point2[] mPts;

        public E2Leader(IEnumerable<Point2> pts, bool iArrow) : base(null) {
            mPts = pts.ToArray();
            mArrowHead = iArrow;
        }

        [UsedAttribute]
        private E2Leader()
        {

        }

        public override E2Dimension.EKind DimType { get { return E2Dimension.EKind.Leader; } }

        public override void XForm(Matrix2 m)
        {
            base.XForm(m);
            m.Transform(mPts);
        }

        protected override Block2 MakeBlock()
        {
            var ents = new List<Entity2> {new E2Pline(new Pline(mPts))};
            // The arrow reads the second point, so it needs at least two points.
            if (mArrowHead)
                ents.Add(MakeArrow(mPts[0], mPts[0].AngleTo(mPts[1])));

            ents.ForEach(a => a.Layer = Layer);

            return new Block2("", Point2.Zero, ents);
        }
    }
}
