/*
 * Holds the per-node corner treatment choice and computes the inset fillet arc used to round a
 * pline corner. GetCornerRounding wraps the node index, skips shallow turns and bounds the radius
 * by a tolerance and by the lengths of the two adjacent segments. It then passes the chosen radius
 * and the precomputed sine and tangent to GetCornerArc. GetCornerArc picks one of four local
 * solvers depending on whether each adjacent segment is straight or curved. Each solver returns
 * null when its tangent points fall outside the allowed range.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using static System.Math;
using static Flux.MathUtil;

namespace Flux
{
	/// <summary>
	/// Different ways to treat pline corners / nodes when cutting, data only, immutable
	/// </summary>
	public struct CornerData
	{
		public ECornerTreatment Treatment;
		/// <summary>
		/// A parameter for ease of passing data.<br/>
		/// For Rounding and Looping, this is the radius of the rounding.<br/>
		/// For Dwell and Cool, this is the dwell time.
		/// </summary>
		public float Param;

		/// <summary>
		/// Node number for this corner data, immutable
		/// </summary>
		public short Node;

		/// <summary>
		/// Node number in the trace, for parts that are not fully traced
		/// </summary>
		public short TraceNode;

		public CornerData(int node, ECornerTreatment treatment)
		{
			// TraceNode starts equal to Node and differs only if changed later.
			TraceNode = Node = (short)node;
			Treatment = treatment;
			Param = 0;
		}

		public override string ToString()
		{
			return $"Node:{Node} Treatment:{Treatment} Param:{Param.ToS(2)}";
		}

		public static CornerData DoNothing(int node)
		{
			return new CornerData(node, ECornerTreatment.DoNothing);
		}

		/// <summary>
		/// Maps a detour setting to the treatments it allows, in the order the enum name lists
		/// them, so LoopRound yields Looping before Rounding.
		/// </summary>
		public static IEnumerable<ECornerTreatment> GetSortedDetourTypes(Sheaf.ECornerDetours e)
		{
			switch (e)
			{
				case Sheaf.ECornerDetours.None:
					return Enumerable.Empty<ECornerTreatment>();
				case Sheaf.ECornerDetours.Loop:
					return new[] { ECornerTreatment.Looping };
				case Sheaf.ECornerDetours.LoopRound:
					return new[] { ECornerTreatment.Looping, ECornerTreatment.Rounding };
				case Sheaf.ECornerDetours.Round:
					return new[] { ECornerTreatment.Rounding };
				case Sheaf.ECornerDetours.RoundLoop:
					return new[] { ECornerTreatment.Rounding, ECornerTreatment.Looping };
				default:
					throw new UnexpectedException($"Unknown enum {e}");
			}
		}

		/// <summary>
		/// This computes the corner geometry for the pline node at a given index.
		/// </summary>
		/// <returns>The arc segment to create (inset)</returns>
		internal static Segment? GetCornerRounding(Pline pline, int node, DRange dradius, double roundingTolerance,
			double minTurnAngle)
		{
			// Indices at or past Count wrap around; for example, Count 5 and node 7 give node 2.
			if (node >= pline.Count)
			{
				node %= pline.Count;
			}
			double turnAngle = pline.GetTurnAngle(node);
			if (Math.Abs(turnAngle) < minTurnAngle)
				return null;

			// Half of the interior angle C = PI - ABS(turnangle)
			var angleC = (Math.PI - Abs(turnAngle)) / 2;

			double sinC = Sin(angleC);
			double tanC = Tan(angleC); // used to compute how short the seg has to be to accommodate a given radius
			// The previous segment wraps, so node 0 pairs the last segment with the first as on a
			// closed pline.
			var seg1 = pline[(node - 1 + pline.Count) % pline.Count];
			var seg2 = pline[node];

			// Constraint: 
			// The rounding radius is limited by the lengths of the adjacent segments.
			var radiusMax = Min(roundingTolerance * sinC / (1 - sinC), Min(seg1.Length, seg2.Length) * tanC / 2);

			// If even the largest fitting radius is below the allowed minimum, the corner is left
			// sharp; the 1e-6 slack accepts values that equal the minimum up to rounding.
			if (radiusMax < dradius.Min - 1e-6)
			{
				return null;
			}
			var radius = Min(radiusMax, dradius.Max);
			return GetCornerArc(seg1, seg2, radius, turnAngle, sinC, tanC, false);
		}

		internal static Segment? GetCornerArc(Segment s1, Segment s2, double radius,
			double turnAngle, double sin, double tan, bool outsideLoop)
		{
			#region Local Functions

			double lieMin1, lieMax1, lieMin2, lieMax2;

			// For an inset arc, the tangent point must lie in the back half of s1 (GetLie 0.5 to
			// 1) and the front half of s2 (0 to 0.5). For an outside loop, the points must lie on
			// the extensions, past the end of s1 and before the start of s2.
			if (!outsideLoop)
			{
				lieMin1 = 0.5;
				lieMax1 = 1.0;
				lieMin2 = 0.0;
				lieMax2 = 0.5;
			}
			else
			{
				lieMax2 = 0.0;
				lieMin2 = double.MinValue;
				lieMax1 = double.MaxValue; ;
				lieMin1 = 1.0;
			}

			Segment? ArcBetweenLines()
			{
				var len = radius / tan;
				// The flag of −1 moves the tangent points outward onto the segment extensions
				// instead of back from the corner.
				var outsideFlag = outsideLoop ? -1 : 1;
				Point2 tp0 = s1.GetPointAt(1 - outsideFlag * len / s1.Length);
				// The center sits radius/sin from the corner along the bisector of the interior
				// angle, on the side the turn bends toward.
				Point2 cc = s2.A.RadialMove(outsideFlag * radius / sin,
					s2.Slope + ((Math.PI - Abs(turnAngle)) / 2 * Sign(turnAngle)));
				Point2 tp2 = s2.GetPointAt(outsideFlag * len / s2.Length);
				// In case the segments are FuBar
				if (tp0.EQ(tp2) || (radius > 0
					&&
					(!s1.GetLie(tp0).Between(lieMin1, lieMax1)
					|| !s2.GetLie(tp2).Between(lieMin2, lieMax2))))
				{
					return null;
				}
				// The LeftOf test XOR outsideLoop sets the arc's direction to follow the turn,
				// reversed for a loop.
				return new Segment(tp0, cc, tp2, !tp0.LeftOf(cc, tp2) ^ outsideLoop);
			}

			Segment? ArcLineToArc()
			{
				// Offsets s1 by radius toward the side that s2 starts on and offsets s2's circle
				// in or out by radius. Their intersection closest to the corner s1.B is the fillet
				// center; snapping that center onto s1 gives the line tangent point.
				var normSlope = (s2.GetPointAt(0.01).LeftOf(s1.A, s1.B) ^ outsideLoop) ?
					(s1.Slope + HALF_PI) : (s1.Slope - HALF_PI);
				var distOfArc = (s2.Center.DistTo(s1.GetPointAt(0.99)) > s2.Radius) ^ outsideLoop ?
					(s2.Radius + radius) : (s2.Radius - radius);

				if (distOfArc > 1e-6 && Geo.CircleXLine(s2.Center, distOfArc,
				s1.A.RadialMove(radius, normSlope), s1.B.RadialMove(radius, normSlope), out Point2[] points))
				{
					Point2 target = points.MinBy(x => x.DistToSq(s1.B));

					Point2 tp2 = default;
					if (Geo.CircleXCircleClosest(s1.B, s2.Center, s2.Radius, target, radius,
						out tp2) && s2.GetLie(tp2).Between(lieMin2, lieMax2))
					{
						Point2 tp1 = target.SnapToLine(s1.A, s1.B);

						if (!tp1.EQ(tp2) && (radius < 0 ||
							(s1.GetLie(tp1).Between(lieMin1, lieMax1)
							&& s2.GetLie(tp2).Between(lieMin2, lieMax2))))
						{
							return new Segment(tp1, target, tp2, !tp1.LeftOf(target, tp2) ^ outsideLoop);
						}
					}
				}
				return null;
			}


			// Mirror of ArcLineToArc, with the arc first and the line second.
			Segment? ArcArcToLine()
			{
				var normSlope = (s1.GetPointAt(0.99).LeftOf(s2.A, s2.B) ^ outsideLoop) ?
					(s2.Slope + HALF_PI) : (s2.Slope - HALF_PI);
				var distOfArc = (s1.Center.DistTo(s2.GetPointAt(0.01)) > s1.Radius) ^ outsideLoop ?
					(s1.Radius + radius) : (s1.Radius - radius);

				if (distOfArc > 1e-6 && Geo.CircleXLine(s1.Center, distOfArc,
				s2.A.RadialMove(radius, normSlope), s2.B.RadialMove(radius, normSlope), out Point2[] points))
				{
					Point2 target = points.MinBy(x => x.DistToSq(s1.B));

					Point2 tp1 = default;
					if (Geo.CircleXCircleClosest(s1.B, s1.Center, s1.Radius, target, radius,
						out tp1) && s1.GetLie(tp1).Between(lieMin1, lieMax1))
					{
						Point2 tp2 = target.SnapToLine(s2.A, s2.B);

						if (!tp1.EQ(tp2) && (radius < 0 ||
							(s2.GetLie(tp2).Between(lieMin2, lieMax2)
							&& s1.GetLie(tp1).Between(lieMin1, lieMax1))))
						{
							return new Segment(tp1, target, tp2, !tp1.LeftOf(target, tp2) ^ outsideLoop);
						}
					}
				}
				return null;
			}

			// Offsets both circles by radius and intersects them; the intersection nearest the
			// corner is the center, and each tangent point is taken on its own circle.
			Segment? ArcBetweenArcs()
			{
				var distArc1 = (s1.Center.DistTo(s2.GetPointAt(0.01)) > s1.Radius) ^ outsideLoop ?
					(s1.Radius + radius) : (s1.Radius - radius);
				var distArc2 = (s2.Center.DistTo(s1.GetPointAt(0.99)) > s2.Radius) ^ outsideLoop ?
					(s2.Radius + radius) : (s2.Radius - radius);

				if (distArc1 > 1e-6 && distArc2 > 1e-6 &&
					Geo.CircleXCircle(s1.Center, distArc1, s2.Center, distArc2, out Point2[] points))
				{
					Point2 target = points.MinBy(x => x.DistToSq(s1.B));

					Point2 tp1 = default, tp2 = default;
					if (Geo.CircleXCircleClosest(s1.B, s1.Center, s1.Radius, target, radius, out tp1)
						&& s1.GetLie(tp1).Between(lieMin1, lieMax1) &&
						Geo.CircleXCircleClosest(s1.B, s2.Center, s2.Radius, target, radius, out tp2)
						&& s2.GetLie(tp2).Between(lieMin2, lieMax2) && !tp1.EQ(tp2))
					{
						return new Segment(tp1, target, tp2, !tp1.LeftOf(target, tp2) ^ outsideLoop);
					}
				}
				return null;
			}
			#endregion

			// A zero radius gives no arc, before any solver runs.
			if (radius == 0)
				return null;

			if (s1.IsCurved == false && s2.IsCurved == false)
			{
				return ArcBetweenLines();
			}

			if (s1.IsCurved == true && s2.IsCurved == true)
			{
				return ArcBetweenArcs();
			}

			if (s1.IsCurved == false)
			{
				return ArcLineToArc();
			}
			else
			{
				return ArcArcToLine();
			}
		}

	}
}
