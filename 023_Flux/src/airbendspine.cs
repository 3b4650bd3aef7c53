/*
 * Builds the mid-thickness "spine" polyline of a sheet-metal bend for a given bend progress (lie),
 * plus a reference point and target angle for processing at that progress. FlexSpine holds the
 * shared bend data: thickness, absolute angle, radius, k-factor and bend direction. It also
 * supplies a symmetric single-arc builder, which AirBendSpine uses directly and FlatBendSpine
 * drives with a remapped lie. ZBendSpine builds a point-symmetric arc–spar–arc Z shape, and
 * BumpBendSpine splits the sheet into an arc and a straight part that change with lie. FlatWidth
 * and equality are both computed from GetSpine(0), so every subclass's flat geometry feeds them.
 */
using System;
namespace Flux {
	public abstract class FlexSpine {
		protected double mAngle;
		/// <summary>
		/// Cache for FlatWidth; the value 0 means "not yet computed".
		/// </summary>
		double _flatWidth;
		protected  bool mDownBend;
		protected double mKFactor;
		protected double mRadius;
		protected  double mThickness;

		public abstract Pline GetSpine(double bendLie);
		public abstract (Point2 refptInSpine, double targetAngle) GetProcessCS(double bendLie);
		protected FlexSpine(double thickness, double angle, double radius, double kFactor, bool downBend) {
			mThickness = thickness;
			mAngle		= angle;
			mRadius			= radius;
			mKFactor		= kFactor;
			mDownBend		= downBend;
		}
		protected FlexSpine() {

		}// for serialization only

		public double Angle => mAngle;
		public double FlatWidth {
			get {
				// A spine whose flat perimeter really is 0 cannot be told apart from the unset
				// state, so it is recomputed on each read.
				if(_flatWidth == 0) {
					_flatWidth = GetSpine(0).Perimeter;
				}
				return _flatWidth;
			}
			
		}
		public bool IsDownBend { get => mDownBend; set => mDownBend = value; }
		public double KFactor => mKFactor;
		public double Radius => mRadius;
		public double Thickness => mThickness;

		/// <summary>
		/// The runtime type check runs first, so the casts inside each EQImp override cannot fail
		/// for a non-null argument.
		/// </summary>
		public bool EQ(FlexSpine other) {
			return GetType() == other.GetType() && EQImp(other);
		}

		/// <summary>
		/// Subclasses that don't override this, such as FormSpine and FlatBendSpine here, report
		/// false, so EQ never holds for them.
		/// </summary>
		protected virtual bool EQImp(FlexSpine other) {
			return false;
		}

		/// <summary>
		/// The lie at which the spine reaches its full bend angle; FlatBendSpine lowers it to 0.5.
		/// </summary>
		public virtual double FullBentLie => 1;

		protected static Pline GetAirBendSpine(double bendAngle, double lie, double bendRadius, double thick, double kfactor, bool downBend) {
			// Step 1: Compute expected perimeter of the bend at this stage
			double len0 = bendAngle * (bendRadius + thick / 2);
			// len0 is the arc length at mid-thickness and len1 at the k-factor neutral axis. For
			// angle π/2, r=1, t=2, k=0.4, they are 3.14 and 2.83.
			double len1 = bendAngle * (bendRadius + kfactor * thick);
			double h2 = thick / 2;
			// The spine length is blended between those two lengths according to lie.
			double len = lie.Along(len1, len0);

			// Step 2: Create a straight line for a flat sheet or an arc for a bent sheet
			if(lie.IsZero()) {
				// The flat line lies half a thickness off the x-axis, below it for a down bend,
				// centred on x=0.
				if(downBend) h2 = -h2;
				return Pline.MakeLine(Geo.P2(-len / 2, h2), Geo.P2(len / 2, h2));
			}

			double angle = lie * bendAngle;
			// The arc radius is chosen so that the arc length equals len. For example, len=3.14
			// over angle π/2 gives radius 2, which is r+t/2 in the example above.
			double arcRadius = len / angle;
			if(downBend) {
				// The centre sits straight below so that the arc's topmost point touches y=-h2.
				// The arc spans the y-axis symmetrically by ±angle/2.
				Point2 cc = Geo.P2(0, -arcRadius - h2);
				Point2 p1 = cc.RadialMove(arcRadius, Geo.Deg90 + angle / 2);
				Point2 p2 = cc.RadialMove(arcRadius, Geo.Deg90 - angle / 2);//Angle(p2,p1)=Angle+Deg90
				return Pline.MakeArc(p1, cc, p2, false);
			} else {
				Point2 cc = Geo.P2(0, arcRadius + h2);
				Point2 p0 = cc.RadialMove(arcRadius, -Geo.Deg90 - angle / 2);
				Point2 p1 = cc.RadialMove(arcRadius, -Geo.Deg90 + angle / 2);//Angle(p1,p0)=Angle+Deg90
				return Pline.MakeArc(p0, cc, p1, true);
			}
		}
	}// FlexSpine

	public class AirBendSpine : FlexSpine {
		public AirBendSpine(double thicknesss, double angleSpan, double inRadius, double kFactor) {
			mThickness		= thicknesss;
			mAngle			= Math.Abs(angleSpan);
			// The sign of angleSpan becomes the bend direction, and only the magnitude is stored.
			mDownBend		= angleSpan < 0;
			mRadius			= inRadius;
			mKFactor		= kFactor;
			if(angleSpan.IsZero()) Debug.Suspicious();
		}

		public AirBendSpine(E2Bendline bend, double thickness) {
			mThickness		= thickness;
			mAngle			= Math.Abs(bend.Angle);
			mDownBend		= bend.Angle < 0;
			mRadius			= bend.Radius;
			mKFactor		= bend.KFactor;
			if(mAngle.IsZero()) Debug.Suspicious();
		}

		[Used]
		AirBendSpine() { }// serialization

		protected override bool EQImp(FlexSpine obj) {
			var bndl = (AirBendSpine)obj;
			// Lengths are compared within 0.05 and the angle within 0.001. The k-factor is only
			// compared indirectly, through FlatWidth.
			return mThickness.EQ(bndl.mThickness, 0.05) && mRadius.EQ(bndl.mRadius, 0.05) && mAngle.EQ(bndl.mAngle, 0.001) && FlatWidth.EQ(bndl.FlatWidth, 0.05) && mDownBend == bndl.mDownBend;
		}

		public override Pline GetSpine(double bendLie) {
			return FlexSpine.GetAirBendSpine(mAngle, bendLie, mRadius, mThickness, mKFactor, mDownBend);
		}

		public override (Point2 refptInSpine, double targetAngle) GetProcessCS(double bendLie) {
			return (Point2.Zero, mDownBend ? -Geo.Deg90 : Geo.Deg90);
		}
	}

	public class ZBendSpine : FlexSpine {
		/// <summary>
		/// Unlike the air-bend spines, mAngle here keeps its sign, and mDownBend is left unset; the
		/// sign of mAngle picks the Z orientation.
		/// </summary>
		readonly double mFlatWidth;
		readonly double mLateralShift;
		readonly double mSparLen0;
		readonly double mSparLen1;
		readonly double mArcedWidth;

		public ZBendSpine(double thickness, double turnAngle, double innerRadius, double flatWidth, double lateralShift=double.NaN) {
			mThickness = thickness;
			mAngle = turnAngle;
			mRadius = innerRadius;
			mFlatWidth = flatWidth;
			double absAngle = Math.Abs(mAngle);
			double lenBetweenArcs = (innerRadius + thickness / 2) * absAngle;//angle*(ir+t/2) every line can be multiplied by angle this is BasicFormingLength for Rules
			// The flat length of the middle spar is the total flat width minus the two
			// mid-thickness arc lengths.
			mSparLen0 = flatWidth - 2 * lenBetweenArcs;
			if(mSparLen0 < 0) {
				throw new ArgumentOutOfRangeException($"flatWidth > {2 * lenBetweenArcs} expected");
			}
			double co = Math.Cos(absAngle);
			double si = Math.Sin(absAngle);
			double ri = mRadius + thickness;
			if(lateralShift.IsNaN()) {
				// The default shift is the fully bent offset between the outer legs when the spar
				// keeps its flat length. With t=2, ir=1, angle π/2 and width 10, sparLen0 is 3.72
				// and the shift is 3.72 + 4·1 = 7.72.
				lateralShift = mSparLen0 * si + (mRadius + ri) * (1 - co);
			}
			mLateralShift = lateralShift;
			// This inverts the shift formula. With the default shift it returns sparLen0 again
			// (3.72), giving an arced width of 3.72 + 6.28 = 10.
			mSparLen1 = (mLateralShift - (mRadius + ri) * (1 - co)) / si;
			mArcedWidth = mSparLen1 + 2 * lenBetweenArcs;
			mKFactor = 0.4;
		}

		public override Pline GetSpine(double bendLie) {
			if(bendLie.IsZero()) {
				Pline planarSpine = new Pline();
				// Flat state: three collinear segments on y=0, with the spar in the middle between
				// ±sparLen0/2.
				planarSpine.AddM(Geo.P2(-mFlatWidth / 2, 0, -mSparLen0 / 2, 0, mSparLen0 / 2, 0, mFlatWidth / 2, 0));
				return planarSpine;
			}
			double len0 = bendLie.Along(mSparLen0, mSparLen1);
			double len1 = bendLie.Along(mFlatWidth, mArcedWidth);
			// The total and spar lengths are both blended by lie, and half their difference is the
			// length of each arc.
			double sparLen = (len1 - len0) / 2;
			double angle = mAngle * bendLie;
			double arcRadius = Math.Abs(sparLen / angle);
			double co = Math.Cos(angle);
			double si = Math.Sin(angle);
			// The spar runs through the origin at the current angle, and pCenter is its right end.
			Point2 pCenter = Point2.Zero.RadialMove(len0 / 2, angle);
			Point2 pArcStart, pArcEnd;
			if(mAngle > 0) {
				// pArcStart lies arcRadius from both pCenter and pArcEnd, making it the right
				// arc's centre. pArcEnd is directly above or below it, where the arc turns back to
				// horizontal.
				pArcStart = pCenter.Move(+arcRadius * si, -arcRadius * co);
				pArcEnd = pArcStart.MoveY(arcRadius);
			} else {
				pArcStart = pCenter.Move(-arcRadius * si, +arcRadius * co);
				pArcEnd = pArcStart.MoveY(-arcRadius);
			}
			Pline spine = new Pline();
			// The left half is the right half negated, which makes the spine point-symmetric about
			// the origin, with the arc directions mirrored.
			spine.Add(-pArcEnd.X, -pArcEnd.Y, -pArcStart.X, -pArcStart.Y, mAngle > 0)
				.Add(-pCenter.X, -pCenter.Y)
				.Add(pCenter.X, pCenter.Y, pArcStart.X, pArcStart.Y, mAngle < 0)
				.Add(pArcEnd.X, pArcEnd.Y);
			return spine;
		}

		protected override bool EQImp(FlexSpine obj) {
			var other = (ZBendSpine)obj;
			return mAngle.EQ(other.mAngle, 0.001) && mLateralShift.EQ(other.mLateralShift, 0.05) && mRadius.EQ(other.mRadius, 0.05) && FlatWidth.EQ(other.FlatWidth, 0.05);
		}

		public override (Point2 refptInSpine, double targetAngle) GetProcessCS(double bendLie) {
			double halfAngle = mAngle * bendLie / 2;
			// At lie 0 this is exactly t/2, and it grows as the spar tilts.
			double x = mThickness / (2 * Math.Cos(halfAngle));// distance between axis till the the spar
			if(mAngle > 0) {
				return (Point2.Zero.RadialMove(x, halfAngle - Geo.Deg90), halfAngle + Geo.Deg90);
			} else {
				return (Point2.Zero.RadialMove(x, halfAngle + Geo.Deg90), halfAngle - Geo.Deg90);
			}
		}
	}
	

	public class BumpBendSpine : FlexSpine {
		bool mHeadFirst;

		public BumpBendSpine(double thickness, double angleSpan, double inRadius, double kFactor) {
			mDownBend = angleSpan < 0;
			mThickness = thickness;
			mRadius = inRadius;
			mAngle = Math.Abs(angleSpan);
			mKFactor = kFactor;
		}

		[Used]
		BumpBendSpine() { }// serialization

		public bool HeadFirst {
			get => mHeadFirst;
			set => mHeadFirst = value;
		}

		protected override bool EQImp(FlexSpine obj) {
			var other = (BumpBendSpine)obj;
			return mThickness.EQ(other.mThickness, 0.05) && mRadius.EQ(other.mRadius, 0.05) && mAngle.EQ(other.mAngle, 0.001) && FlatWidth.EQ(other.FlatWidth, 0.05) && mDownBend == other.mDownBend && mHeadFirst == other.mHeadFirst;
		}

		public override Pline GetSpine(double bendLie) {
			// The flat length is measured at the k-factor neutral axis, and it is also what
			// FlatWidth reports for this spine.
			double arcLen = (mRadius + mKFactor * mThickness) * mAngle;
			// Lie is capped at 1 but not raised from below.
			if(bendLie > 1) {
				bendLie = 1;
			}
			if(bendLie.EQ(0)) {
				return Pline.MakeLine(Point2.Zero, new Point2(arcLen, 0));
			} else {
				double arcR = mRadius + mThickness / 2;
				double dir = mDownBend ? -1 : +1;
				if(mHeadFirst) {
					Point2 p1 = new Point2(0, arcR * dir);
					Point2 p2 = Point2.Zero.Rotate(p1, mAngle * bendLie * dir);
					// Head first: the arc starts at the origin around centre p1, then a straight
					// tail of the unbent length arcLen·(1-lie) leaves tangentially from p2.
					Point2 p3 = p2.RadialMove(arcLen * (1 - bendLie), mAngle * bendLie * dir);
					if(bendLie.EQ(1)) {
						return Pline.MakeArc(Point2.Zero, p1, p2, dir > 0);
					}
					Pline bendSpine = new Pline();
					bendSpine.Add(Point2.Zero, p1, dir > 0).Add(p2).Add(p3);
					return bendSpine;
				} else {
					// Otherwise the straight part of length arcLen·(1-lie) comes first, and the
					// arc bends around p2 above or below its end p1.
					Point2 p1 = new Point2(arcLen * (1 - bendLie), 0);
					Point2 p2 = new Point2(p1.X, arcR * dir);
					Point2 p3 = p1.Rotate(p2, mAngle * bendLie * dir);
					if(bendLie.EQ(1)) {
						return Pline.MakeArc(Point2.Zero, p2, p3, dir > 0);
					}
					Pline bendSpine = new Pline();
					bendSpine.Add(Point2.Zero).Add(p1, p2, dir > 0).Add(p3);
					return bendSpine;
				}
			}
		}
		public override (Point2 refptInSpine, double targetAngle) GetProcessCS(double bendLie) {
			int dir = IsDownBend ? -1 : +1;
			double distDeltaToFace = Thickness / 2 * dir;
			if(mHeadFirst) {
				// After this flip the offset is +t/2 in both directions; the flat case flips it
				// back for down bends.
				if(IsDownBend) {
					distDeltaToFace = -distDeltaToFace;
				}
				var spine = GetSpine(bendLie);
				if(bendLie.IsZero()) {
					if(IsDownBend) {
						distDeltaToFace = -distDeltaToFace;
					}
					return (spine.P1.MoveY(-distDeltaToFace), dir * Geo.Deg90);
				}
				var seg = spine[0];
				// The reference point sits half a thickness in from the end of the first segment,
				// along its normal, and the target angle is that normal.
				double angle = seg.GetSlopeAt(1) + dir * Geo.Deg90;
				return (seg.B.RadialMove(-distDeltaToFace, angle), angle);
			} else {
				// FlatWidth equals arcLen here, so x is the start of the arc in the non-head-first
				// spine.
				double x = FlatWidth * (1 - bendLie);
				 return (new Point2(x, -distDeltaToFace), dir * Geo.Deg90);
			}
		}
	}
	class FormSpine : FlexSpine {
		readonly BendForming mForming;
		/// <summary>
		/// The same Pline instance is returned for every lie, so any change a caller makes to it is
		/// seen by later calls and by FlatWidth.
		/// </summary>
		readonly Pline _spine = Pline.MakeRectangle(0, 0, 10, 10);

		[Used]
		FormSpine() {}

		public FormSpine(BendForming fm, double thickness, bool downBend) : base(thickness, 0, 0, 0.5, downBend) {
			mForming = fm;
		}

		public override (Point2 refptInSpine, double targetAngle) GetProcessCS(double bendLie) {
			return (Point2.Zero, mDownBend ? -Geo.Deg90 : Geo.Deg90);
		}

		public override Pline GetSpine(double bendLie) {
			return _spine;
		}

		public BendForming Forming => mForming;
	}

	class FlatBendSpine : FlexSpine {
		double mPrebendAngle;
		public FlatBendSpine(double thicknesss, double prebendangle, double inRadius, double kFactor) {
			mThickness		= thicknesss;
			mAngle			= 0;
			mPrebendAngle	= Math.Abs(prebendangle);
			mDownBend		= prebendangle < 0;
			mRadius			= inRadius;
			mKFactor		= kFactor;
			if(prebendangle.IsZero()) Debug.Suspicious();
		}

		public FlatBendSpine(E2Bendline bend, double thickness) {
			mThickness		= thickness;
			mAngle			= 0;
			mPrebendAngle	= Math.Abs(bend.PrebendAngle);
			mDownBend		= bend.PrebendAngle < 0;
			mRadius			= bend.Radius;
			mKFactor		= bend.KFactor;
			if(mPrebendAngle.IsZero()) Debug.Suspicious();
		}

		[Used]
		FlatBendSpine() { }// serialization
		public double PrebendAngle { get => mPrebendAngle; set => mPrebendAngle = value; }

		public override (Point2 refptInSpine, double targetAngle) GetProcessCS(double bendLie) {
			return (Point2.Zero, mDownBend ? -Geo.Deg90 : Geo.Deg90);
		}

		public override Pline GetSpine(double bendLie) {
			// Lie 0→0.5 maps to 0→1 and 0.5→1 maps back to 0, so the sheet is prebent and then
			// flattened again. For example, lies 0.25 and 0.75 both give 0.5.
			double trueLie = bendLie < 0.500001 ? bendLie * 2 : 2 - bendLie * 2;
			return FlexSpine.GetAirBendSpine(mPrebendAngle, trueLie, mRadius, mThickness, mKFactor, mDownBend);
		}

		/// <summary>
		/// The peak prebend is reached at the midpoint of the remapped lie range.
		/// </summary>
		public override double FullBentLie => 0.5;

	}// FlatBendSpine
}
