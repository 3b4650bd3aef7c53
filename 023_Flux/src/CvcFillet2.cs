using System;
using System.Linq;

namespace Flux
{
    #region

    //This class is used to develop fillets between two linear commands where both
    //of the commands are constrained around a common corner point.
    #endregion

    internal class CvcFillet2
    {
        private readonly ClothoidSpiral2 mA;
        private readonly ClothoidSpiral2 mB;
        private readonly CircularArc2 mArc;

        private Bound2 _bound = Bound2.Empty;

		/// <summary>
		/// The fillet is symmetric about the corner's bisector. Spiral A runs in from the start
		/// leg, an optional arc of span omega sits in the middle, and B is A mirrored across the
		/// bisector.
		/// </summary>
		public CvcFillet2(
			Point2 start,
			Point2 corner,
			Point2 end,
			double minRad,
			double omega = 0) 
		{
			//Compute the angle bisector of two angles and the transition between
		    double Bisector(Point2 l, Point2 m, Point2 n)
			{
                //Compute the angle bisector ratio
				var ratio = (m.DistTo(l) / m.DistTo(n));
				// Splits the chord l-n in the ratio of the leg lengths, so the point lies on the
				// true angle bisector. For legs of 2 and 1, the ratio is 2 and the point falls 2/3
				// along from l.
				var bisectRatio = ratio / (1 + ratio);
				return m.AngleTo(Point2.Along(l, n, bisectRatio));
			}

	        MinRadius = minRad;

			//The deflection angle associated with the corner
			var A = (start - corner).AngleTo(end - corner); //0 - 2pi

	        var ccw = (end.Side(start, corner) == 1);

            //Compute the per-side spiral deflection angles and the arc-to-spiral transitional deflection
            var theta = ((Math.PI - (omega + A)) / 2); //> 0 to 2 * pi
			// Each spiral turns by theta, and a clothoid with terminal radius R turning by theta
			// has length 2·R·theta. For R = 5 and theta = 0.3, the length is 3.
			var spiralDeflAng = ( 2 * minRad * theta); //Length of spiral curve

            //The transition spiral is fit between the arc and the tangent
            //and is derived from the minimum turn-radius 
            var tranSpiral = new ClothoidSpiral2(spiralDeflAng, minRad, ccw);

            //Retrieve the curve's max-point which indicates the furthest extent
			//from it's zero-point along the x and y axis
            var spiralMaxPt = tranSpiral.ComputeStdFormMaxCurvPoint();
            // This is the distance from the corner to the spiral's zero-curvature point along the
            // start leg. It combines the spiral's own extent, the tangent offset, and the extra
            // reach caused by the central arc.
            ArmLength = spiralMaxPt.X +
                spiralMaxPt.Y * Math.Tan(theta) +
                (minRad + spiralMaxPt.Y / Math.Cos(theta)) * Math.Sin(omega / 2) / Math.Sin(A / 2);

			var p = corner.RadialMove(ArmLength, corner.AngleTo(start));

			var refAngle = start.AngleTo(corner);

			mA = tranSpiral.Reoriented(p, refAngle);

			//Compute appropriate angle for mirroring
			var mirrorRefAngle = Bisector(start, corner, end);
			//Create the mirror curve. Requires doing a bisection to find the perpendicular
			//angle using the start point as a reference, which is all kinds of stupid.
			mB = mA.Transformed(Matrix2.Mirror(corner, corner.RadialMove(1, mirrorRefAngle)));


			// An arc exists only when omega > 0. Otherwise the two spirals meet directly at the
			// bisector.
			if (omega > 0)
			{
                mArc = new CircularArc2(mA.ComputeCenterOfCurv(1), mA.TerminalRadius, 
                    mirrorRefAngle - Math.PI, omega, ccw);
			}
		}

		/// <summary>
		/// Finds a fillet whose arm length matches the given one to within 0.001, accepting only
		/// results that do not exceed it. It first widens the radius from minRad. If even minRad is
		/// too long, it opens a central arc instead, and returns null if no omega can reach the
		/// target.
		/// </summary>
		public static CvcFillet2 CreateWithArmLength(double armLength,
			Point2 start,
			Point2 corner,
			Point2 end,
			double minRad,
			double omega = 0)
		{
			//Compute the fillet's arm-length for a given minimum radius and arc-clearance angle.
			//This mess is required since ClothoidSpiral deflAng approx's the required fillet length, thus
			//we can't solve analytically and are forced to solve numerically.
			double ComputeArmLength(double rad, double cornerAng, bool ccw, double tao, double n)
			{
				var spiralDeflAng = (2 * rad * tao);
				var tranSpiral = new ClothoidSpiral2(spiralDeflAng, rad, ccw);
				var spiralMaxPt = tranSpiral.ComputeStdFormMaxCurvPoint();

				var spiralFilletArmLength =
					spiralMaxPt.X +
					spiralMaxPt.Y * Math.Tan(tao) +
					(rad + spiralMaxPt.Y / Math.Cos(tao)) * Math.Sin(n / 2) / Math.Sin(cornerAng / 2);

				return spiralFilletArmLength;
			}

			var A = (start - corner).AngleTo(end - corner);
			var ccw = (end.Side(start, corner) == 1);
			var tao = ((Math.PI - (omega + A)) / 2);

			//Bound a value in which to pivot about
			double lowerFilletRad = minRad, upperFilletRad = minRad;
			// Doubles the radius until the arm length reaches the target, which gives a bracket
			// for the bisection below.
			while (ComputeArmLength(upperFilletRad, A, ccw, tao, omega) < armLength)
			{
				lowerFilletRad = upperFilletRad;
				upperFilletRad *= 2;
			}

			//If that conditional never executed, it means that the input
			//position was too close for a fillet with the given radius param
			if (upperFilletRad == lowerFilletRad)
			{
				//Open an arc between the spirals instead, bounded by the
				//widest arc-clearance angle the corner allows
				var maxOmega = (Math.PI - A) * 0.9;
				// Even at the widest allowed omega, the arm is still shorter than the target at
				// minRad, so no arc can help and the method returns null.
				var filletArmLength = new CvcFillet2(start, corner, end, minRad, maxOmega).ArmLength;

				if (filletArmLength < armLength)
				{
					//Bisect the omega-range until the fillet matches the given arm-length
					double longArmOmega = 0, shortArmOmega = maxOmega;
					while (true)
					{
						var compellingOmega = (shortArmOmega + longArmOmega) / 2;

						filletArmLength = new CvcFillet2(start, corner, end, minRad, compellingOmega).ArmLength;

						//Test for overshoot
						if (filletArmLength <= armLength
							&& filletArmLength.EQ(armLength, 0.001))
						{
							return new CvcFillet2(start, corner, end, minRad, compellingOmega);
						}

						// A larger omega gives a shorter arm. Overshooting therefore moves the
						// lower omega bound up.
						if (filletArmLength > armLength)
						{
							longArmOmega = compellingOmega;
						}
						else
						{
							shortArmOmega = compellingOmega;
						}
					}
				}

				return null;
			}

			//Otherwise, solve iteratively for the radius that exactly matches
			//the given arm-length of the fillet
			while (true)
			{
				// This bisection has no iteration cap. It ends only when the arm length comes
				// within 0.001 below the target.
				var minFilletRad = (lowerFilletRad + upperFilletRad) / 2;
				var fAt = ComputeArmLength(minFilletRad, A, ccw, tao, omega);

				if (fAt <= armLength
					&& fAt.EQ(armLength, 0.001))
				{
					return new CvcFillet2(start, corner, end, minFilletRad, omega);
				}

				if (fAt > armLength)
				{
					upperFilletRad = minFilletRad;
				}
				else
				{
					lowerFilletRad = minFilletRad;
				}
			}
		}

		public double ArmLength { get; }

		public Bound2 Bound
		{
			get
			{
				if (_bound.IsEmpty)
				{
					_bound.Union(mA.Bound);
					_bound.Union(mB.Bound);
					if (mArc != null)
					{
						_bound.Union(mArc.Bound);
					}
				}

				return _bound;
			}
		}

		public double MinRadius { get; }

		public CurvStance2 ComputeCurvStance(Point2 pt)
		{
			return ComputeCurvStance(pt, 0, 1);
		}

        public Point2 ComputeCenterOfCurv(double lie)
	    {
		    // Maps the normalized lie linearly over A, then the arc, then B. B's lie is reversed
		    // because B was mirrored and runs from the corner side back out.
		    var arcLenghtOffset = lie * (mA.Length + mB.Length + (mArc?.Length ?? 0));
	        if (mArc != null)
	        {
		        arcLenghtOffset *= 1;
	        }

		    if (arcLenghtOffset <= mA.Length)
		    {
			    return mA.ComputeCenterOfCurv(arcLenghtOffset / mA.Length);
		    }

		    arcLenghtOffset -= mA.Length;

		    if (mArc != null)
		    {
			    if (arcLenghtOffset <= mArc.Length)
			    {
				    return mArc.Center;
			    }

			    arcLenghtOffset -= mArc.Length;
		    }

		    return mB.ComputeCenterOfCurv(1 - arcLenghtOffset / mB.Length);
	    }

		/// <summary>
		/// Bisects along the lie until the bracket is under 0.001, choosing a side by which side of
		/// the radial at the midpoint pt lies on. Curvature is then taken as the inverse of the
		/// distance from pt to the centre of curvature.
		/// </summary>
		private CurvStance2 ComputeCurvStance(Point2 pt, double leftLie, double rightLie)
		{
			var mid = (rightLie + leftLie) / 2;

			if ((rightLie - leftLie) < 0.001)
			{
				var centerOfCurv = ComputeCenterOfCurv(mid);
				var midCurv = 1 / centerOfCurv.DistTo(pt);
				return new CurvStance2(Stance2.CreateNormalized(pt, pt - centerOfCurv), midCurv);
			}

			var (p0, p1) = GetRadialAtLie(mid); //p1 = normalized Stance position

			if (pt.Side(p0, p1) == 1)
			{
				return ComputeCurvStance(pt, leftLie, mid);
			}

			return ComputeCurvStance(pt, mid, rightLie);
		}

	    private double CurvAtLie(double lie)
	    {
	        var lenOffset = lie * (mA.Length + mB.Length + (mArc?.Length ?? 0));

	        if (lenOffset <= mA.Length)
	        {
	            return mA.GetCurv(lenOffset / mA.Length);
	        }

	        lenOffset -= mA.Length;

	        if (mArc != null)
	        {
	            if (lenOffset <= mArc.Length)
	            {
	                return mArc.Curv;
	            }

	            lenOffset -= mArc.Length;
	        }

	        return mB.GetCurv(1 - (lenOffset / mB.Length));
	    }

		private (Point2 center, Point2 pos) GetRadialAtLie(double lie)
		{
			var lenOffset = lie * (mA.Length + mB.Length + (mArc?.Length ?? 0));

			if (lenOffset <= mA.Length)
			{
				return mA.GetRadialAtLie(lenOffset / mA.Length);
			}

			lenOffset -= mA.Length;

			if (mArc != null)
			{
				if (lenOffset <= mArc.Length)
				{
					// The arc has a single centre, so its midpoint radial is returned regardless
					// of the offset inside the arc.
					return mArc.GetRadialAtLie(0.5);
				}

				lenOffset -= mArc.Length;
			}

			return mB.GetRadialAtLie(1 - (lenOffset / mB.Length));
		}
	}
}
