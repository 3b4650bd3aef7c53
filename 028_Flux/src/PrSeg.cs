/*
 * Models one straight leg of a bent profile together with the bend at its end B. Angle is that
 * bend into the next segment, in degrees, and Radius falls back to the owner's radius when unset.
 * Neighbours are found by position in the owner's Segments list, so every bend-dependent value
 * reads Prev or Next. A and B are filled on demand by the owner's ComputeSegEnds, while Ain, Bin,
 * FlatLength and DimStyleCorrection are lazy caches that Dirty clears. GetDimPoint turns the
 * two-digit DimStyle into dimension reference points and adds arc helper points to a caller's
 * list.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Flux
{
    public class PrSeg
    {
        /// <summary>
        /// Style codes are stored as single digits of DimStyle. BumpDimStyle cycles through the
        /// codes 0 to 4 with modulo 5, which equals MaxDimType.
        /// </summary>
        public enum EDimStyle
        {
            Default = 0,
            InnerWall = 1,
            InnerCorner = 2,
            OuterCorner = 3,
            EndFlat = 4,
            MaxDimType,
        }
        private Point2 _A = Point2.Nil;
        private Point2 _Ain = Point2.Nil;

        private Point2 _B = Point2.Nil;
        private Point2 _Bin = Point2.Nil;
        /// <summary>
        /// Cached result of DimStyleCorrection, where NaN means not yet computed; the DimStyle
        /// setter and Dirty reset it.
        /// </summary>
        private double _dimStyleCorrection = double.NaN;
        /// <summary>
        /// Setback for the bend on Prev, written only while Ain is computed; PullbackA returns
        /// whatever the last such computation stored, zero before the first.
        /// </summary>
        private double _pullbackA;

        /// <summary>
        /// Setback for this segment's own bend, written only while Bin is computed; PullbackB, and
        /// through it EndFlat dimensioning, depends on Bin having been read.
        /// </summary>
        private double _pullbackB;

        [AuDefault(1)]
        private int mBumpSteps = 1;
        private double mAngle, mChordalDeviation;
        /// <summary>
        /// The tens digit is the start style and the units digit the end style, each an EDimStyle
        /// value; 31 means OuterCorner at the start and InnerWall at the end.
        /// </summary>
        private int mDimStyle;
        private double mFlatLength = double.NaN;
        private double mLength;

        [AuDefault(double.NaN)]
        private double mRadius = double.NaN;

        [AuDefault(-1)]
        private int mUID = -1;
        private Profile mOwner;
        private double mFlatDevelopedLength;

        /// <summary>
        /// A NaN angle defaults to 90 degrees. A radius equal to the owner's is stored as NaN so
        /// the segment keeps following the owner's radius through the Radius getter.
        /// </summary>
        public PrSeg(Profile owner, double len, double angle = double.NaN, double radius = double.NaN, int dimStyle = 0,
                     int bumpSteps = 1, double chorDev = 0)
        {
            mOwner = owner;
            if(angle.IsNaN())
                angle = D90;
            if(radius.EQ(mOwner.Radius))
                radius = double.NaN;
            mLength = len;
            mRadius = radius;
            mBumpSteps = bumpSteps;
            mDimStyle = dimStyle;
            mChordalDeviation = chorDev;
            mAngle = angle;
        }

        private PrSeg()
        {
        }

        public Point2 A
        {
            get
            {
                // A nil end means the ends have not been laid out since the last Dirty; the
                // owner's ComputeSegEnds is expected to assign them before this returns.
                if(_A.IsNil)
                    mOwner.ComputeSegEnds();
                return _A;
            }
            set
            {
                _A = value;
                // Moving the end invalidates the offset point derived from it.
                _Ain = Point2.Nil;
            }
        }

        /// <summary>
        /// Start of the leg's mid-thickness straight part: A moved along the segment past the
        /// previous bend's setback, then a quarter turn sideways by half the thickness.
        /// </summary>
        public Point2 Ain
        {
            get
            {
                if(_Ain.IsNil)
                {
                    var a = A;
                    var prev = Prev;
                    var slope = Slope.D2R();
                    if(prev != null)
                    {
                        // A hem's setback is its radius plus the thickness, since the tangent
                        // formula below would divide by tan of nearly zero.
                        if(prev.Hem)
                            _pullbackA = prev.Radius + mOwner.Thickness;
                        else
                        {
                            // For a 90 degree positive previous bend with radius 2 and thickness
                            // 1, r = 3 and a1 = 90 degrees, so the pullback is 3 / tan(45) = 3.
                            var r = prev.Radius;
                            if(prev.Angle > 0)
                                r += mOwner.Thickness;
                            var a1 = System.Math.PI - Math.Abs(prev.Angle.D2R());
                            _pullbackA = r / System.Math.Tan(a1 / 2);
                        }

                        // A flat previous segment replaces the bend setback with half its
                        // developed length.
                        if(prev.IsFlat)
                            _pullbackA = prev.FlatDevelopedLength / 2;
                        a = a.RadialMove(_pullbackA, slope);
                    }
                    a = a.RadialMove(mOwner.Thickness / 2, slope + System.Math.PI / 2);
                    _Ain = a;
                }
                return _Ain;
            }
        }

        public double PullbackA => _pullbackA;

        public Point2 B
        {
            get
            {
                if(_B.IsNil)
                    mOwner.ComputeSegEnds();
                return _B;
            }
            set
            {
                _B = value;
                _Bin = Point2.Nil;
            }
        }

        /// <summary>
        /// Mirror of Ain at the far end: it uses this segment's own bend and moves back from B
        /// toward A (slope plus pi) before the same sideways half-thickness shift.
        /// </summary>
        public Point2 Bin
        {
            get
            {
                if(_Bin.IsNil)
                {
                    var b = B;
                    var next = Next;
                    var slope = Slope.D2R();
                    if(next != null)
                    {
                        if(Hem)
                            _pullbackB = Radius + mOwner.Thickness;
                        else
                        {
                            var r = Radius;
                            if(Angle > 0)
                                r += mOwner.Thickness;
                            var a1 = System.Math.PI - Math.Abs(Angle.D2R());
                            _pullbackB = r / System.Math.Tan(a1 / 2);
                        }
                        if(IsFlat)
                            _pullbackB = FlatDevelopedLength / 2;
                        b = b.RadialMove(_pullbackB, slope + System.Math.PI);
                    }
                    b = b.RadialMove(mOwner.Thickness / 2, slope + System.Math.PI / 2);
                    _Bin = b;
                }
                return _Bin;
            }
        }

        public double PullbackB => _pullbackB;

        public double Angle
        {
            get
            {
                return mAngle;
            }
            set
            {
                // Equal values return early so the owner is not marked dirty.
                if (mAngle.EQ(value))
                    return;
                mAngle = value;
                mOwner.Dirty();
            }
        }

        /// <summary>
        /// Arc length of the bend at the neutral line: (radius + KFactor * thickness) * |angle|.
        /// For radius 2, thickness 1, KFactor 0.5 and 90 degrees this is 2.5 * pi/2, about 3.93.
        /// </summary>
        public double BendDevelopedLength
        {
            get
            {
                return (Radius + (mOwner.KFactor * mOwner.Thickness)) * System.Math.Abs(Angle.D2R());
            }
        }

        public int BumpSteps
        {
            get
            {
                // Values below 1 are repaired on read, so callers see at least one step.
                if(mBumpSteps < 1)
                {
                    mBumpSteps = 1;
                }
                return mBumpSteps;
            }
            set
            {
                if(mBumpSteps != value)
                {
                    mBumpSteps = value;
                    mBumpSteps = mBumpSteps.Clamp(1, MaxBumpStep);
                    // Zeroing makes the ChordalDeviation getter derive the deviation again from
                    // the new step count.
                    mChordalDeviation = 0; // Recompute chordaldev;
                }
            }
        }

        public double ChordalDeviation
        {
            get
            {
                // Zero marks the deviation unset. It is then the sag of a chord over half an
                // angular slot: one or two steps give n = 2, a 90 degree IntAngle gives 45
                // degrees, and the deviation is Radius * (1 - cos 45), about 0.293 Radius.
                if(mChordalDeviation.IsZero())
                {

                    int n = System.Math.Max(BumpSteps, 2);
                    double ang = System.Math.Abs(IntAngle) / (2 * (n - 1));
                    mChordalDeviation = Radius * (1 - System.Math.Cos(ang.D2R()));
                }
                return mChordalDeviation;
            }
            set
            {
                var newDev = value;
                // Clamping to 1%..99% of the radius keeps the arccosine in GetBumpStep defined and
                // nonzero.
                newDev = newDev.Clamp(Radius * 0.01, Radius * 0.99);
                BumpSteps = GetBumpStep(IntAngle, Radius, newDev) + 1;
                // Stored after BumpSteps because a changed step count resets this field to zero.
                mChordalDeviation = newDev;
            }
        }

        /// <summary>
        /// Centre of the bend arc at B: Bin moved a quarter turn toward the inside of the bend, one
        /// side for positive angles and the other for negative ones. The distance is radius plus
        /// half thickness, or half of thickness plus HemGap for a hem.
        /// </summary>
        public Point2 Cen
        {
            get
            {
                var slope = Slope.D2R();
                if(Angle > 0)
                    slope += System.Math.PI / 2;
                else
                    slope -= System.Math.PI / 2;
                if(Hem)
                    return Bin.RadialMove((mOwner.Thickness + HemGap) / 2, slope);
                return Bin.RadialMove(Radius + mOwner.Thickness / 2, slope);
            }
        }

        public int DimStyle
        {
            get
            {
                return mDimStyle;
            }
            set
            {
                mDimStyle = value;
                _dimStyleCorrection = double.NaN;
            }
        }

        private const double D180 = 180;
        private const double D90 = 90;
        private const double MaxRadiusLimit = 9999;
        private const int MaxBumpStep = 100;
        /// <summary>
        /// Straight length left after removing tan(half bend) * (radius + thickness) at each end
        /// that has a neighbour, with bend angles capped at 90 degrees. A 50 long segment with 90
        /// degree bends of radius 2 at both ends and thickness 1 gives 50 - 3 - 3 = 44.
        /// </summary>
        public double FlatLength
        {
            get
            {
                if(double.IsNaN(mFlatLength))
                {
                    mFlatLength = mLength;
                    var prev = Prev;
                    var next = Next;
                    if(prev != null)
                    {
                        double a0 = Math.Abs(prev.Angle).Clamp(0, D90).D2R();
                        mFlatLength -= System.Math.Tan(a0 / 2) * (prev.Radius + mOwner.Thickness);
                    }
                    if(next != null)
                    {
                        double a1 = Math.Abs(Angle).Clamp(0, D90).D2R();
                        mFlatLength -= System.Math.Tan(a1 / 2) * (Radius + mOwner.Thickness);
                    }
                }
                return mFlatLength;
            }
        }

        /// <summary>
        /// Inner corner point for a positive bend: B moved a thickness sideways, then back by
        /// thickness / tan((180 - Angle)/2), which equals the thickness at 90 degrees. Negative
        /// bends and hems use B itself.
        /// </summary>
        public Point2 ICP
        {
            get
            {
                if((Angle < 0) || Hem)
                {
                    return B;
                }

                var slope = Slope.D2R();
                double a1 = (System.Math.PI - Angle.D2R()) / 2;
                var dp = B.RadialMove(mOwner.Thickness, slope + System.Math.PI / 2);
                dp = dp.RadialMove(mOwner.Thickness / System.Math.Tan(a1), slope + System.Math.PI);
                return dp;
            }
        }

        /// <summary>
        /// Counterpart of ICP for negative bends: B moved a thickness sideways, then forward by
        /// thickness / tan((180 + Angle)/2). Positive bends and hems return B.
        /// </summary>
        public Point2 OCP
        {
            get
            {
                if((Angle > 0) || Hem)
                {
                    return B;
                }

                double absoluteBendLineShiftDistance = mOwner.Thickness;
                double slope = Slope.D2R();
                Point2 dp = B.RadialMove(absoluteBendLineShiftDistance, slope + (System.Math.PI / 2.0));

                dp = dp.RadialMove(absoluteBendLineShiftDistance / System.Math.Tan((System.Math.PI + Angle.D2R()) / 2.0), slope);
                return dp;
            }
        }

        public double Length
        {
            get
            {
                return mLength;
            }
            set
            {
                if (mLength.EQ(value)) return;
                mLength = value;
                mOwner.Dirty();
            }
        }
        /// <summary>
        /// Direction from A to B in degrees; reading it can trigger the owner's end computation
        /// through A and B.
        /// </summary>
        public double Slope => A.AngleTo(B).R2D();
        public Profile Owner => mOwner;
        /// <summary>
        /// True within 0.2 degrees of a full 180 degree fold.
        /// </summary>
        public bool Hem => D180 - Math.Abs(Angle) < 0.2;
        public double HemGap => 2 * Radius;
        /// <summary>
        /// Included angle between the legs, carrying the bend's sign: 90 gives 90, 30 gives 150 and
        /// -45 gives -135.
        /// </summary>
        public double IntAngle => (D180 - Math.Abs(Angle)) * Math.Sign(Angle);

        /// <summary>
        /// Found by a linear search of the owner's list; null for the first segment or one not in
        /// the list.
        /// </summary>
        public PrSeg Prev
        {
            get
            {
                int iMe = mOwner.Segments.IndexOf(this);
                if(iMe <= 0)
                    return null;
                return mOwner.Segments[iMe - 1];
            }
        }

        /// <summary>
        /// Null for the last segment or one not in the list.
        /// </summary>
        public PrSeg Next
        {
            get
            {
                int iMe = mOwner.Segments.IndexOf(this);
                if(iMe < 0 || iMe >= mOwner.Segments.Count - 1)
                    return null;
                return mOwner.Segments[iMe + 1];
            }
        }

        /// <summary>
        /// For 90 degrees, radius 2, thickness 1 and one step: the width is 3 * pi/2 ≈ 4.71 with
        /// two steps and a slot of pi/2, giving 4.71 * cos 45 ≈ 3.33.
        /// </summary>
        public double MaxDieVWidth
        {
            get
            {
                double dbWidth = (Radius + mOwner.Thickness) * System.Math.Abs(System.Math.PI - Math.Abs(Angle.D2R()));
                int Steps = System.Math.Max(BumpSteps, 2);
                double dbBendAngleSlot = (System.Math.PI - Math.Abs(Angle.D2R())) / (Steps - 1);
                var newDieVWidth = 2 * dbWidth / Steps * (System.Math.Cos(dbBendAngleSlot / 2));
                return newDieVWidth;
            }
        }

        /// <summary>
        /// Largest radius that fits the straight parts beside this bend. It takes the shorter
        /// remaining length, widens it by tan(IntAngle/2) for included angles above about 90
        /// degrees, rounds it, subtracts the thickness and caps it at 9999. The pullbacks are those
        /// last stored by Ain and Bin.
        /// </summary>
        public double MaxRadius
        {
            get
            {
                if(Next == null)
                    return Radius;
                var d = Math.Min(Length - PullbackA, Next.Length - Next.PullbackB);
                var ang = IntAngle.D2R();
                if(ang > System.Math.PI / 2 + 0.001)
                    d *= System.Math.Tan(ang / 2);
                return System.Math.Min(MaxRadiusLimit, System.Math.Round(d - mOwner.Thickness));
            }
        }

        /// <summary>
        /// With a = 180 - |Angle|, only 90 and 180 (square and flat) count as standard, and hems
        /// below 0.2 are excluded; Angle 45 gives 135, which is non-standard.
        /// </summary>
        public bool NonStdAngle
        {
            get
            {
                var a = D180 - System.Math.Abs(Angle);
                return !a.EQ(D90) && !a.EQ(D180) && a >= 0.2;
            }
        }

        /// <summary>
        /// Compared against the resolved radius, so an unset field never counts as non-standard.
        /// </summary>
        public bool NonStdRadius => !Radius.EQ(mOwner.Radius);

        public double Radius
        {
            get
            {
                if(!double.IsNaN(mRadius)) return mRadius;
                return mOwner.Radius;
            }
            set
            {
                if (mRadius.EQ(value)) return;
                // Setting the owner's radius or NaN reverts to following the owner and to a single
                // bump step.
                if(value.EQ(mOwner.Radius) || value.IsNaN())
                {
                    mRadius = double.NaN;
                    BumpSteps = 1;
                }
                else
                {
                    mRadius = value;
                    // Re-applies the stored deviation through its setter so it is clamped to the
                    // new radius and BumpSteps is recalculated; a stored zero becomes 1% of the
                    // radius.
                    ChordalDeviation = mChordalDeviation;
                }
                mOwner.Dirty();
            }
        }

        public bool IsFlat => Angle.IsZero();

        public int UID
        {
            get { return mUID; }
            set { mUID = value; }
        }

        public double FlatDevelopedLength
        {
            get => mFlatDevelopedLength;
            set
            {
                mFlatDevelopedLength = value;
                mFlatLength = double.NaN;
            }
        }

        /// <summary>
        /// Number of chord slots whose sag stays within chordaldev. For radius 10, deviation 1 and
        /// 90 degrees: acos(0.9) ≈ 0.451, and 1.571 / 0.902 ≈ 1.74 rounds up to 2, so the
        /// ChordalDeviation setter sets 3 steps.
        /// </summary>
        public static int GetBumpStep(double ang, double rad, double chordaldev)
        {
            //angle,radins,chordal dev
            double a = System.Math.Acos((rad - chordaldev) / rad);
            return (int)System.Math.Ceiling(Math.Abs(ang.D2R()) / (2 * a));
        }

        /// <summary>
        /// Clears the end-point, flat-length and dimension caches; the pullbacks,
        /// FlatDevelopedLength and chordal deviation are kept.
        /// </summary>
        public void Dirty()
        {
            mFlatLength = double.NaN;
            _A = _B = _Ain = _Bin = Point2.Nil;
            _dimStyleCorrection = double.NaN;
        }

        /// <summary>
        /// Change in along-segment distance between the start and end dimension points caused by
        /// the chosen DimStyle, compared with Default. Rotating by minus the slope makes X run
        /// along the segment.
        /// </summary>
        public double DimStyleCorrection
        {
            get
            {
                if(double.IsNaN(_dimStyleCorrection))
                {
                    _dimStyleCorrection = 0;
                    if(DimStyle != 0)
                    {
                        var st = DimStyle;
                        // The DimStyle setter also resets the cache to NaN, so the field is
                        // assigned only at the end, after the style is restored.
                        DimStyle = 0;
                        var slope = Slope.D2R();

                        // sTmp is shared scratch for aux points that are discarded here.
                        var a1 = GetDimPoint(true, sTmp).Rotate(-slope);
                        var a2 = GetDimPoint(false, sTmp).Rotate(-slope);
                        var d1 = Math.Abs(a1.X - a2.X);
                        DimStyle = st;

                        // Second calc with expected dimstyle
                        a1 = GetDimPoint(true, sTmp).Rotate(-slope);
                        a2 = GetDimPoint(false, sTmp).Rotate(-slope);
                        var d2 = Math.Abs(a1.X - a2.X);
                        _dimStyleCorrection = d2 - d1;
                    }
                }
                return _dimStyleCorrection;
            }
        }

        /// <summary>
        /// Advances the start (tens) or end (units) digit to the next code allowed at that bend,
        /// wrapping after 4, and reports whether DimStyle changed. The loop ends because every list
        /// holds 0. An end digit of 1 with {0, 1, 3} allowed becomes 3, and the next call wraps it
        /// to 0.
        /// </summary>
        public bool BumpDimStyle(bool iStart)
        {
            var dimStyle = DimStyle;
            var ls = new List<int> { 0 };
            if(iStart)
            {
                var prev = Prev;
                if(prev != null)
                    ls = prev.PossibleStyles;
            }
            else
            {
                var next = Next;
                if(next != null)
                    ls = PossibleStyles;
            }

            var i = iStart ? DimStyle / 10 : DimStyle % 10;
            do
            {
                i = (i + 1) % 5;
            } while (!ls.Contains(i));

            if(iStart)
                DimStyle = i * 10 + DimStyle % 10;
            else
                DimStyle = 10 * (DimStyle / 10) + i;

            return DimStyle != dimStyle;
        }

        private static List<Point2> sTmp = new List<Point2>();

        /// <summary>
        /// Reference point for dimensioning one end under that end's DimStyle digit; aux is cleared
        /// and may receive three arc points for drawing. Ends without a neighbour return A or B.
        /// </summary>
        public Point2 GetDimPoint(bool iStart, List<Point2> aux)
        {
            aux.Clear();
            var prev = Prev;
            var next = Next;
            var ds = (EDimStyle)(iStart ? DimStyle / 10 : DimStyle % 10);

            // At a hem or odd-angle bend, a stored style that the bend does not allow falls back
            // to Default.
            if(iStart && prev != null && (prev.Hem || prev.NonStdAngle))
                if(!prev.PossibleStyles.Contains((int)ds))
                    ds = EDimStyle.Default;
            if(!iStart && (Hem || NonStdAngle))
                if(!PossibleStyles.Contains((int)ds))
                    ds = EDimStyle.Default;

            bool prevInner = prev != null && prev.Angle < 0;
            bool nextInner = next != null && Angle < 0;
            var thickness = mOwner.Thickness;
            const double _0p5PI = System.Math.PI / 2;
            var slope = Slope.D2R();
            var slope1 = slope + _0p5PI;
            var angle = Angle.D2R();

            // Tolerance so bends within 0.001 rad of 90 degrees count as 90 or more.
            const double rad_epsilon = .001;
            double fendadj;
            Point2 ret;
            switch(ds)
            {
            case EDimStyle.Default:
                if(iStart)
                {
                    if(prev == null)
                        return A;
                    fendadj = mOwner.GetEndCorrection(prev, double.NaN);
                    ret = A.RadialMove(fendadj, slope);
                    if(!prev.Hem)
                    {
                        if(prevInner)
                            ret = ret.RadialMove(thickness, slope1); // push in
                        // At about 90 degrees or more, the point lies on the outer arc, radius
                        // plus thickness from the centre; smaller bends keep the corrected point
                        // and record the arc's tangent points.
                        if((Math.Abs(prev.Angle.D2R())) > (_0p5PI - rad_epsilon))
                            ret = prev.Cen.RadialMove(thickness + prev.Radius, slope + System.Math.PI); // New max rad extension
                        else
                            AddAuxPoints(aux, prev.Cen, prev.Slope.D2R(), slope, Math.Sign(prev.Angle),
                                         thickness + prev.Radius, ret);
                    }
                }
                else
                {
                    if(next == null)
                        return B;
                    fendadj = mOwner.GetEndCorrection(this, double.NaN);
                    ret = B.RadialMove(fendadj, slope + System.Math.PI);
                    if(!Hem)
                    {
                        if(nextInner)
                            ret = ret.RadialMove(thickness, slope1); // push in
                        if((Math.Abs(angle)) > (_0p5PI - rad_epsilon))
                            ret = Cen.RadialMove(thickness + Radius, slope);
                        else
                            AddAuxPoints(aux, Cen, slope, next.Slope.D2R(), Math.Sign(Angle), thickness + Radius, ret);
                    }
                }
                return ret;

            // Measures from where the straight part ends, using PullbackB of the previous segment
            // or of this one.
            case EDimStyle.EndFlat:
                if(iStart)
                {
                    if(prev == null)
                        return A;
                    ret = A.RadialMove(prev.PullbackB, slope);
                    if(prevInner)
                        return ret.RadialMove(thickness, slope1); // push in
                }
                else
                {
                    if(next == null)
                        return B;
                    ret = B.RadialMove(PullbackB, slope + System.Math.PI);
                    if(nextInner)
                        return ret.RadialMove(thickness, slope1); // push in
                }
                return ret;
            // Both start from the inner corner point: InnerWall moves back by the bend radius
            // along the leg, while InnerCorner keeps the corner and records arc points at the
            // inner radius.
            case EDimStyle.InnerWall:
            case EDimStyle.InnerCorner:
                if(iStart)
                {
                    if(prev == null)
                        return A;
                    ret = prev.ICP;
                    if(ds == EDimStyle.InnerWall)
                        ret = ret.RadialMove(prev.Radius, prev.Slope.D2R() + System.Math.PI);
                    else
                        AddAuxPoints(aux, prev.Cen, prev.Slope.D2R(), slope, Math.Sign(prev.Angle), prev.Radius, ret);
                }
                else
                {
                    if(next == null)
                        return B;
                    ret = ICP;
                    if(ds == EDimStyle.InnerWall)
                        ret = ret.RadialMove(Radius, next.Slope.D2R());
                    else
                        AddAuxPoints(aux, Cen, slope, next.Slope.D2R(), Math.Sign(Angle), Radius, ret);
                }
                return ret;
            // Handles OuterCorner and any other digit.
            default: // EDimStyle.OuterCorner:
                if(iStart)
                {
                    if(prev == null)
                        return A;
                    ret = A;
                    // After a negative previous bend, the start corner is shifted as OCP does at
                    // an end, pulled back by thickness / tan((180 + angle)/2).
                    if(prevInner)
                    {
                        ret = ret.RadialMove(thickness, slope1); // push in
                        ret = ret.RadialMove(thickness / System.Math.Tan((System.Math.PI + prev.Angle.D2R()) / 2),
                                             slope + System.Math.PI); // pull back
                    }
                    AddAuxPoints(aux, prev.Cen, prev.Slope.D2R(), slope, Math.Sign(prev.Angle), thickness + prev.Radius,
                                 ret);
                }
                else
                {
                    if(next == null)
                        return B;
                    ret = OCP;
                    AddAuxPoints(aux, Cen, slope, next.Slope.D2R(), Math.Sign(Angle), thickness + Radius, ret);
                }
                return ret;
            }
        }

        /// <summary>
        /// Codes allowed for the bend at B: Default always, EndFlat for a non-standard radius or a
        /// hem, and, except on hems, InnerCorner or InnerWall plus OuterCorner above about 90
        /// degrees. A plain 90 degree bend at the owner's radius allows {0, 1}.
        /// </summary>
        public List<int> PossibleStyles
        {
            get
            {
                var ls = new List<EDimStyle> { EDimStyle.Default };
                if(NonStdRadius || Hem)
                    ls.Add(EDimStyle.EndFlat);
                if(!Hem)
                {
                    if(NonStdAngle)
                        ls.Add(EDimStyle.InnerCorner);
                    else
                        ls.Add(EDimStyle.InnerWall);
                    if(Math.Abs(Angle).D2R() > System.Math.PI / 2 + 0.001)
                        ls.Add(EDimStyle.OuterCorner);
                }
                return ls.Select(a => (int)a).ToList();
            }
        }

        /// <summary>
        /// Adds, in order: the arc point square to the incoming slope, the reference point, and the
        /// arc point square to the outgoing slope, each fRad from the centre; sign picks the side.
        /// </summary>
        private void AddAuxPoints(List<Point2> aux, Point2 cen, double fSlope1, double fSlope2, int sign, double fRad,
                                  Point2 ret)
        {
            aux.Add(cen.RadialMove(fRad, fSlope1 - (System.Math.PI / 2 * sign)));
            aux.Add(ret);
            aux.Add(cen.RadialMove(fRad, fSlope2 - (System.Math.PI / 2 * sign)));
        }
    }
}
