/*
 * Models a row of evenly spaced hits from a start point to an end point, with Flip reversing the
 * direction. RecomputeShape adds one outline for the swept tool: a slot for a round tool, a
 * rectangle for a rectangular tool lying along or across the line.
 */
using System;
using System.Collections.Generic;

namespace Flux {
	public class LinePunch: PunchStep {
		Point2 mptStart, mptEnd;
		int mcHits;
		double mfNibblePitch;

		public LinePunch(Entity2 ent, CutConfig config, PTool tool, double angle, Point2 p1, Point2 p2, int hits, double nibblePitch = 0):
			base(ent, config, tool, angle) {
			mptStart = p1;
			mptEnd = p2;
			mcHits = hits;
			mfNibblePitch = nibblePitch;
		}

		public override Point2 Start => mptStart;
		public override Point2 End => mptEnd;
		public override int HitCount => mcHits;

		public Vector2 LinearStep
		{
			get {
				var ret = mptEnd-mptStart;
				// For example, from (0,0) to (10,0) with 3 hits the step is (5,0), giving hits at
				// 0, 5 and 10; with one hit the whole vector is returned but never reaches a
				// second hit.
				if(mcHits>1)
					ret /= (mcHits-1);
				return ret;
			}
		}

		public override IEnumerable<RawHit> RawHits {
			get {
				var pos = mptStart;
				var step = LinearStep;

				for(int i = 0; i<mcHits; ++i) {
					yield return new RawHit(pos, ToolAngle);
					pos += step;
				}
				yield break;
			}
		}

		public override bool Flip(bool really) {
			if(really)
				BA.Swap(ref mptStart, ref mptEnd);
			return true;
		}

		protected override void RecomputeShape() {
			Point2 p = mptStart.Midpoint(mptEnd);
			double ang = mptStart.AngleTo(mptEnd);
			double len = mptStart.DistTo(mptEnd);

			StdShapeDesc desc;
			if(Tool.Shape==ShapeId.Round) {
				double radius = Tool.Params[0];
				// The slot's length is the line length plus Params[0], which is also its second
				// argument.
				desc = new StdShapeDesc(ShapeId.Slot, p, ang, new[] { len+radius, radius });
			} else {
				if(!Tool.Shape.IsRectangle()) throw new NotImplementedException();

				Tool.GetLenAndWid(out double tl, out double tw);
				double angle2A = Math.Abs(Math.Cos(ang-ToolAngle));
				// Length and width swap when the tool lies across the line; any angle that is
				// neither along nor across throws.
				if(angle2A.EQ(0, .001))
					BA.Swap(ref tl, ref tw);
				else if(!angle2A.EQ(1, .001))
					throw new NotImplementedException();
				desc = new StdShapeDesc(ShapeId.Rect, p, ang, new[] { len+tl, tw });
			}
			mOutline.Add(ShapeMaker.Make(desc));
		}

		public override string ToString() {
			string s = base.ToString();
			s += $" ({mptEnd.ToS(3)}) N:{mcHits}";
			return s;
		}
	}
}
