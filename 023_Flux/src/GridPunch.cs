/*
 * Models a grid of hits with mcASteps columns along the start-to-A vector and mcBSteps rows along
 * the start-to-B vector. RawHits walks it row by row, each row running the same way when IsLAA is
 * set, else alternating as a zigzag, and End records where the last hit falls. The second
 * constructor derives the corners from a square or rectangle description inset by half the tool,
 * and RecomputeShape adds the rectangle covered by all hits.
 */
using System;
using System.Collections.Generic;

namespace Flux {
	public class GridPunch: PunchStep {
		Point2 mptStart, mptEnd, mptA; int mcASteps;
		// mcASteps along the vector between mptStart and mptA.
		Point2 mptB; int mcBSteps;
		// mcBSteps in direction between mptStart and mptB.

		public GridPunch(Entity2 ent, CutConfig config, PTool tool, double toolangle, Point2 start, Point2 aEnd, int aSteps, Point2 bEnd, int bSteps, bool laa):
			base(ent, config, tool, toolangle) {

			mptStart = start;
			IsLAA = laa;

			mptA = aEnd;
			mcASteps = aSteps;
			mptEnd = mptB = bEnd;
			mcBSteps = bSteps;

			// With LAA every row runs toward A, and in zigzag an odd row count also ends on the A
			// side, so End moves by the A vector; e.g. three zigzag rows go forward, back, forward
			// and end at B+(A-start).
			if(laa || (mcBSteps&1)!=0)
				mptEnd = mptB+(mptA-mptStart);
		}

		public GridPunch(Entity2 ent, CutConfig config, PTool tool, double toolAngle, StdShapeDesc desc, int aSteps, int bSteps):
			base(ent, config, tool, toolAngle) {

			double a = desc.Args[0];
			double b = a;
			if(desc.Id==ShapeId.Rect)
				b = desc.Args[1];

			double tw, th;
			tool.GetLenAndWid(out tw, out th);
			// When the shape's axis is nearer perpendicular to the tool (|cos| below 0.7), length
			// and width swap so tw lies along the A axis.
			if(Math.Abs(Math.Cos(desc.Angle-toolAngle))<0.7)
				BA.Swap(ref tw, ref th);

			// mo is the shape's corner at minus half a and minus half b on its own axes; each grid
			// corner sits half a tool in from a shape corner.
			Point2 mo = desc.Cen.RadialMove(-a/2, desc.Angle).RadialMove(-b/2, desc.Angle+Math.PI/2);

			Point2 firstCen = mo.RadialMove(tw/2, desc.Angle).RadialMove(th/2, desc.Angle+Math.PI/2);
			mptStart = firstCen;
			Point2 po = mo.RadialMove(a, desc.Angle);
			mptA = po.RadialMove(-tw/2, desc.Angle).RadialMove(th/2, desc.Angle+Math.PI/2);
			mcASteps = aSteps;

			Point2 bo = mo.RadialMove(b, desc.Angle+Math.PI/2);
			mptB = bo.RadialMove(tw/2, desc.Angle).RadialMove(-th/2, desc.Angle+Math.PI/2);

			mcBSteps = bSteps;

			// With one row and several columns End becomes A; with two rows End is B, where the
			// return row finishes.
			mptEnd = mcBSteps>1 ? mptB : mptStart;
			if((mcBSteps&1)==1 && mcASteps>1)
				mptEnd += mptA-mptStart;
		}

		public override int HitCount => mcASteps*mcBSteps;

		public bool IsLAA {
			get => (Flags&ESFlags.LAA)!=0;
			set {
				if(value)
					Flags |= ESFlags.LAA;
				else
					Flags &= ~ESFlags.LAA;
			}
		}
		public override IEnumerable<RawHit> RawHits {
			get {
				// Corner vectors are split into n-1 gaps so the first and last hits land on the
				// corners; with one step the full vector is only added after the last hit.
				Vector2 stepA = mptA-mptStart;
				if(mcASteps>1)
					stepA /= (mcASteps-1);

				Vector2 stepB = mptB-mptStart;
				if(mcBSteps>1)
					stepB /= (mcBSteps-1);

				Point2 rowStart = mptStart;
				for(int iRow = 0; iRow<mcBSteps; ++iRow) {
					Point2 pos = rowStart;

					for(int iHit = 0; iHit<mcASteps; ++iHit) {
						yield return new RawHit(pos, ToolAngle);
						pos += stepA;
					}

					if(IsLAA) // each row restarts at the first column.
						rowStart += stepB;
					else {
						// pos has gone one step past the row's last hit, so backing up and adding
						// stepB starts the next row beside it, running the other way.
						rowStart = pos-stepA+stepB;
						stepA = -stepA;
					}
				}
				yield break;
			}
		}

		public override bool Flip(bool really) {
			// can't be flipped.
			return false;
		}

		public override Point2 Start => mptStart;
		public override Point2 End => mptEnd;

		public override string ToString() {
			string s = base.ToString()+$" N:{mcASteps}x{mcBSteps}";
			if(mcASteps>1)
				s += " X:("+(mptA-mptStart).ToS(3)+")";
			if(mcBSteps>1)
				s += " Y:("+(mptB-mptStart).ToS(3)+")";
			return s;
		}

		protected override void RecomputeShape() {
			if(!Tool.Shape.IsRectangle()) throw new NotImplementedException();

			Tool.GetLenAndWid(out double tw, out double th);
			// The tool should lie along or across the A direction; any other angle is flagged
			// through Debug.Suspicious but the outline is still built.
			double angle2A = Math.Abs(Math.Cos(mptStart.AngleTo(mptA)-ToolAngle));
			if(angle2A.EQ(0, .001))
				BA.Swap(ref tw, ref th);
			else if(!angle2A.EQ(1, .001))
				Debug.Suspicious(99);
			// A and B are opposite grid corners, so their midpoint is the grid's centre; each side
			// spans the distance between hit centres plus one tool size.
			StdShapeDesc desc = new StdShapeDesc(ShapeId.Rect
				, mptA.Midpoint(mptB)
				, mptStart.AngleTo(mptA)
				, new[] { mptStart.DistTo(mptA)+tw, mptStart.DistTo(mptB)+th });
			mOutline.Add(ShapeMaker.Make(desc));
		}

		public PunchMetrics Metrics => new PunchMetrics(this);
	}
}
