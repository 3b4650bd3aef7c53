/*
 * Represents a straight segment as an origin plus a direction scaled by the parameter, with the
 * domain setting the ends. The two-point constructor uses a unit direction, so t equals the
 * distance from the start. The origin-and-direction constructor fixes the domain at 0 to 100
 * direction lengths.
 */
using System;
using System.Collections.Generic;

namespace Flux
{
	/// <summary>
	/// Straight line segment
	/// </summary>
	public sealed class Line3 : Curve3
	{
		public Line3(Point3 org, Vector3 dir)
		{
			mOrigin = org;
			mDir = dir;
			Domain = new TDomain(0, 100);
			mFlags |= EFlags.Line|EFlags.LineChecked|EFlags.ArcChecked|EFlags.CantSimplify;
		}

		public Line3(Point3 start, Point3 end)
		{
			mOrigin = start;
			mDir = (end - start).Normalized();

			var dist = start.DistTo(end);
			Domain = new TDomain(0, dist);
			mFlags |= EFlags.Line|EFlags.LineChecked|EFlags.ArcChecked|EFlags.CantSimplify;
		}

		[Used]
		Line3()
		{ }

		/// <summary>
		/// Span times direction length gives the length for either constructor; Abs keeps the
		/// result non-negative.
		/// </summary>
		public double Length => Math.Abs(Domain.TSpan * mDir.Length);

		public override bool Continues(Curve3 prev)
		{
			// Merging requires prev.End to lie within a squared distance of 1e-6 of the line from
			// prev.Start through this End. On success, prev's domain is stretched to end at this
			// line's End.
			if (prev.End.DistToLineSq(prev.Start,End) < 1e-6)
			{
				// Only connect if lines are facing in same direction
				if (End.DistToSq(prev.Start) < prev.End.DistToSq(prev.Start))
					return false;

				// and colinear
				if (prev.End.DistToLineSq(prev.Start,End) > 1e-6)
					return false;

				((Line3)prev).Domain = new TDomain(prev.Domain.T0, ((Line3)prev).GetT(End));
				return true;
			}
			return false;
		}

		public override void Discretize(List<Point3> pts, double fTolerance, bool iAddLast)
		{
			// A segment needs no inner points, so the tolerance is ignored and only the ends are
			// added.
			pts.Add(Start);
			if (iAddLast) pts.Add(End);
		}

		public override Point3 Evaluate(double t)
		{
			return mOrigin + mDir * t;
		}

		public double GetT(Point3 p)
		{
			// Projects p onto the line through mOrigin and mOrigin + mDir, whose span is one
			// direction length, so the result is in domain units.
			return p.LieOn(mOrigin,mOrigin + mDir);
		}

		public override Vector3 EvalTangent(double t)
		{
			// The tangent is constant and is flipped only when the domain runs backward.
			var vLine3 = mDir.Normalized();
			if (Domain.Reversed)
				return -vLine3;
			return vLine3;
		}

		public override string ToString()
		{
			return $"Line4 {Start.ToS(3)} to {End.ToS(3)}, Length:{Length:F3}";
		}

		public override void Xform(Matrix3 xfm)
		{
			mOrigin = mOrigin * xfm;
			mDir = mDir * xfm;
		}

		public double OverlapLength(Line3 other)
		{
			var pSt = Start;
			var pEn = End;
			// Both ends of other become clamped fractions along this segment; fractions 0.5 and 2
			// on a 10-long line clamp to 0.5 and 1, giving an overlap of 5.
			var t0 = other.Start.LieOn(pSt,pEn).Clamp();
			var t1 = other.End.LieOn(pSt,pEn).Clamp();

			return Math.Abs(t1 - t0) * pSt.DistTo(pEn);
		}

		Point3 mOrigin;
		Vector3 mDir;
	}
}
