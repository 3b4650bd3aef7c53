/*
 * Plans how the part turns from angle a0 to a1 while its rotation center moves between two center
 * shifts. The Make overloads gather angles, shifts and rotor-hold flags from unloading info, an
 * op, a load stage or a section. The constructor then chooses one, two or three rotations about
 * centers lying on the Y axis, and stores their angles and spacings. The part's convex hull, taken
 * at the pose that the lie value selects, is swept along these arcs into a bound. That bound
 * drives the overflow check and the rotor Y, from which the hub's start and end points follow;
 * Dump draws the whole sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    public class FoldRotatePlan
    {
        public static FoldRotatePlan Make(FUnloadInfo info)
        {
            FoldTech    tech = info.Tech;
            bool        hold = tech.LastSection.HoldWithRotor;  // no need to lower the rotor.
            // When there are fewer than 999 unskipped ops, the constructor clamps 999 to just
            // under the op count, so the hull comes from the last op at its end pose. Both hold
            // flags copy the last section's HoldWithRotor.
            return new FoldRotatePlan(tech, 999, 
                    tech.LastSection.Centering.Theta, info.Theta, 
                    info.InitialCenterShift, info.FinalCenterShift, 
                    hold, hold, Vector2.Nil);
        }
        
        public static FoldRotatePlan Make(FoldOp op, double a0, double a1)
        {
            FoldTech    tech = op.Tech;
            bool        hold0 = false, hold1 = false;
            Vector2     sh0 = Vector2.Zero, sh1 = Vector2.Zero;
            // An angle that matches no section keeps a zero shift and no rotor hold.
            FoldSection  sect0 = tech.FindSection(a0), sect1 = tech.FindSection(a1);

            if (sect0 != null)
            {
                Vector2  sh = sect0.CenterShift;
                
                hold0 = sect0.HoldWithRotor;
                sh0 = sh;                
            }
            if (sect1 != null)
            {
                Vector2  sh = sect1.CenterShift;
                
                hold1 = sect1.HoldWithRotor;
                sh1 = sh;
            }
            // The op's sequence number is used as the lie, so the hull comes from the op at that
            // index in the unskipped list, at pose zero.
            return new FoldRotatePlan(tech, op.SeqNo, a0, a1, sh0, sh1, hold0, hold1, Vector2.Nil);
        }

        public static FoldRotatePlan Make(FLoadStage load)
        {
            double          a0, a1;
            double          theta = load.AtFront ? load.FrontGauge.Theta : load.BackGauge.Theta;

            // Rotating before centering turns from the KB40 stack angle to the gauge angle;
            // otherwise it turns from the gauge angle to the first side's angle.
            if (load.RotTiming == FLoadStage.ERotTiming.BeforeCenter)
            {
                a0 = load.KB40StackTheta;
                a1 = theta;
            }
            else
            {
                a0 = theta;
                a1 = load.FirstSideTheta; 
            }
            FoldTech          tech = load.Tech;
            FoldSection        sect0 = tech.FindSection(a0), sect1 = tech.FindSection(a1);
            Vector2             sh0, sh1;
            bool                hold0, hold1;

            if (sect1 != null)
            {
                Vector2  sh = sect1.CenterShift;
                
                hold1 = sect1.HoldWithRotor;
                sh1 = sh;
            }
            else 
            {
                sh1 = Vector2.Zero;
                hold1 = false;
            }
            if (sect0 != null)
            {
                Vector2  sh = sect0.CenterShift;
                
                hold0 = sect0.HoldWithRotor;
                sh0 = sh;
            }
            else 
            {
                sh0 = Vector2.Zero;
                hold0 = false;
            }
            // These overrides replace the start section's shift. When a front load also has the
            // KB40Back style, the KB40 offset wins because it is assigned last.
            if (load.AtFront)
            {
                // this is the same as the rotating servo's offset!
                sh0 = (Vector2)tech.Centering.ROffset;
            }
            if (load.Style == FLoadStage.EStyle.KB40Back)
            {
                sh0 = (Vector2)tech.Centering.KB40Offset;
            }
            // With lie 0 the hull comes from the first unskipped op at its start pose; setting
            // mLoad switches RotorY and RotorFraction to their load-specific rules.
            return new FoldRotatePlan(tech, 0, a0, a1, sh0, sh1, hold0, hold1, Vector2.Nil) { mLoad = load };
        }
        
        public static FoldRotatePlan Make(FoldSection s0)
        {
            FoldTech    tech = s0.FTech;
            FoldSection s1 = s0.NextSide;
            double      a0 = s0.Centering.Theta, a1 = s1.Centering.Theta;
            Vector2     intCen = Vector2.Nil;
            
            // An intermediate center on the next side is turned by a1 − a0 and, because it is no
            // longer Nil, makes the constructor plan a triple rotation.
            if (s1.UseInterCenter)
            {
                intCen = s1.Centering.InterCenter.Rotated(a1 - a0);
            }

            return new FoldRotatePlan(tech, s0.Ops[^1].SeqNo, a0, a1, s0.CenterShift, s1.CenterShift, 
                s0.HoldWithRotor, s1.HoldWithRotor,
                intCen);
        }
        
        public const double 
            ROTORWEAK = 0.8, 
            ROTORSLIP = 0.6;

        FoldRotatePlan(FoldTech tech, double lie,
                double a0, double a1, Vector2 cen0, Vector2 cen1,
                bool rotor0, bool rotor1, Vector2  intCen)
        {
            mTech = tech;
            List<FoldOp>    ops =mTech.Ops.Where(a=>!a.IsSkipped).ToList();

            // The whole part of the lie picks the op and the fraction picks the pose. Clamping
            // just below the count keeps the index valid: with 4 ops, lie 2.5 gives op 2 at pose
            // 0.5, and 999 gives op 3 at pose near 1.
            lie = lie.Clamp(0, ops.Count - 0.000000000001);
            mOp = ops[(int)lie];
            mLie = lie - (int)lie;
            mA0 = a0;
            mA1 = a1;
            mRotor0 = rotor0;
            mRotor1 = rotor1;
            mInterCenter = intCen;
            
            // The end shift is turned back by a1 − a0, so both centers are expressed in the start
            // orientation.
            Vector2 c0 = cen0, c1 = cen1.Rotated(mA0 - mA1);
            
            (mCen0, mCen1) = (c0, c1);

            // mHull is readonly, so it has to be built here; Bound and GetArcs later sweep its
            // vertices.
            mHull = ComputeHull();
            if (mInterCenter.IsNil)
            {
                // With the rotor holding, both coordinates of the two centers must agree within
                // 0.01 for a single rotation; without it only X must, and Y is then made equal.
                bool    equal = rotor0 ? mCen0.EQ(mCen1, 0.01) : mCen0.X.EQ(mCen1.X, 0.01);
                
                if (equal)
                {
                    mCen0.Y = mCen1.Y;  // no need to distinguish.
                    ComputeSingleRotation();
                }
                else
                {
                    mKind = ERotate.Double;
                    ComputeDoubleRotation();
                    // A double plan whose second angle comes out zero is downgraded to single, and
                    // its center spacing is zeroed.
                    if (mRotAngle2.IsZero())
                    {
                        mKind = ERotate.Single;
                        mCen2Cen = 0;
                    }
                }
            }
            else
            {
                mKind = ERotate.Triple;
                ComputeTripleRotation();
            }
        }
        
        /// <summary>
        /// The order matters, because Bound and Dump test mKind &gt;= Double to include the second
        /// rotation.
        /// </summary>
        enum ERotate
        {
            Single,
            Double,
            Triple
        };

        FLoadStage              mLoad;
        readonly Vector2        mInterCenter;
        readonly bool mRotor0;
        readonly bool mRotor1;
        readonly FoldTech   mTech;
        Bound2      mBound = Bound2.Empty;
        ERotate     mKind;
        readonly double         mA0, mA1;
        Point2      mHubInitial = Point2.Nil, mHubFinal = Point2.Nil;
        double      mCen2Cen;
        double mRotAngle1;
        double mRotAngle2;
        double mRotAngle3;
        double  mRotorY = double.NaN;
        double mCen2Cen2;
        readonly FoldOp mOp;
        readonly double mLie;
        Vector2     mCen0, mCen1;
        readonly Pline mHull;
        
        public bool Single => mKind == ERotate.Single;
        public bool Double => mKind == ERotate.Double;
        public bool Triple => mKind == ERotate.Triple;
        
        /// <summary>
        /// Union of the bounds of every hull vertex's arc over each rotation the plan uses, cached
        /// after the first read.
        /// </summary>
        Bound2 Bound => FX.Cached(ref mBound, () => {
            Bound2      b = new Bound2(GetArcs(0));

            if (mKind >= ERotate.Double)
            {
                b.Union(new Bound2(GetArcs(1)));
            }
            if (mKind == ERotate.Triple)
            {
                b.Union(new Bound2(GetArcs(2)));
            }
            return b;
        });
        
        public double Cen2Cen => mCen2Cen;
        public double Cen2Cen2 => mCen2Cen2;

        
        /// <summary>
        /// The hub sits at minus the start shift, offset by RotorY: a shift of (30, −50) with
        /// RotorY −900 gives (−30, −850).
        /// </summary>
        public Point2 HubInitial => FX.Cached(ref mHubInitial, () => Geo.P2(-mCen0.X, RotorY - mCen0.Y));

        /// <summary>
        /// The end shift is turned into the final orientation, and both center spacings are added,
        /// so the hub ends where the last rotation leaves it.
        /// </summary>
        public Point2 HubFinal => FX.Cached(ref mHubFinal, () => {
            Vector2 cen1r = mCen1.Rotated(mA1 - mA0);
            
            return Geo.P2(-cen1r.X, RotorY + Cen2Cen + Cen2Cen2 - cen1r.Y);
        });
            
        public Vector2 InterCenter => mInterCenter;
        
        /// <summary>
        /// Half widths are 1725 with KB40 and 1761 without; the swept bound must stay inside ±that
        /// in X. T7020 machines also reject a bound reaching below −1320 in Y.
        /// </summary>
        public bool Overflow
        {
            get
            {
                double  wlimit = (mTech.UsingKB40 ? 3450 : 3522)/2;
                Bound2  b = Bound;
                
                if (b.XMin < -wlimit || b.XMax > wlimit) {
                    return true;
                }
                if (mTech.FMachine.Kind == FoldMachine.EKind.T7020 && b.YMin < -1320)
                {
                    return true;
                }
                return false;
            }
        }

        public double RotAngle1 => mRotAngle1;
        public double RotAngle2 => mRotAngle2;
        public double RotAngle3 => mRotAngle3;
        public bool Rotor0 => mRotor0;
        public bool Rotor1 => mRotor1;
        
        public double RotorY => FX.Cached(ref mRotorY, ComputeRotorY);
        
        /// <summary>
        /// Rotor Y after all rotations: each signed center spacing is added to the start rotor Y.
        /// </summary>
        public double RotorFinal => RotorY + mCen2Cen + mCen2Cen2;
        /// <summary>
        /// The share of the part length the rotor has to go through at the section start this plan
        /// rotates into (the first op itself for a load plan); 1 without a rotor.
        /// </summary>
        public double RotorFraction => (mLoad != null ? mOp : mTech.Ops.Skip(mOp.SeqNo + 1).FirstOrDefault(a => !a.IsSkipped) ?? mOp).GetRotorFraction();


        /// <summary>
        /// One rotation about a single center by the normalized a1 − a0.
        /// </summary>
        void ComputeSingleRotation()
        {
            mRotAngle1 = Geo.NormalizeAngle(mA1 - mA0);
        }
        /// <summary>
        /// The first rotation is about the start center and lasts until the end center lies on the
        /// Y axis, above or below it at distance mCen2Cen. The second rotation is about the end
        /// center and completes the turn to a1.
        /// </summary>
        void ComputeDoubleRotation()
        {
            Point2  org = Point2.Zero;
            Point2  c0r = org - mCen0;
            Point2  c1r2o = c0r + mCen1;   // center 1 realtive to the hub.
            double  a0 = mA0, c2c;
            
            c2c = mCen2Cen = org.DistTo(c1r2o);
            
            double  dtheta1 = Geo.NormalizeAngle(Geo.Deg90 - org.AngleTo(c1r2o));
            double  dtheta2 = Geo.NormalizeAngle(mA1 - (a0 + dtheta1));
            double  diff1 = Math.Abs(dtheta1) + Math.Abs(dtheta2);
            double  dtheta1r = Geo.NormalizeAngle(-Geo.Deg90 - org.AngleTo(c1r2o));
            double  dtheta2r = Geo.NormalizeAngle(mA1 - (a0 + dtheta1r));
            double  diff1r = Math.Abs(dtheta1r) + Math.Abs(dtheta2r);
            // The +Y variant is preferred unless its total turn exceeds that of the −Y variant by
            // 0.1 or more.
            bool  bFlag = diff1 < diff1r + 0.1;
            
            // When one shift is over 500 and over 1.5 times the other, the side that shift's Y
            // lies on decides the variant instead. The end shift is checked in the final
            // orientation.
            if (mCen0.Length > 500 && mCen0.Length > mCen1.Length * 1.5)
            {
                if (mCen0.Y > 500)
                {
                    bFlag = false;
                }
                else if (mCen0.Y < -500)
                {
                    bFlag = true;
                }
            }
            else if (mCen1.Length > 500 && mCen1.Length > mCen0.Length * 1.5)
            {
                Vector2     c1rr = mCen1.Rotated(mA1 - mA0);
                
                if (c1rr.Y > 500)
                {
                    bFlag = true;
                }
                else if (c1rr.Y < -500)
                {
                    bFlag = false;
                }
            }
            
            if (bFlag)
            {
                mRotAngle1 = dtheta1;
                mRotAngle2 = dtheta2;
            }
            else
            {
                // The −Y variant stores a negative spacing, so the second center lies below the
                // first.
                c2c = mCen2Cen = -c2c;
                mRotAngle1 = dtheta1r;
                mRotAngle2 = dtheta2r;
            }
            // A first turn of −180° is stored as +180°.
            if (mRotAngle1.EQ(-Geo.Deg180, 0.001))
            {
                mRotAngle1 += Geo.Deg360;
            }
        }

        /// <summary>
        /// The first rotation brings the intermediate center onto the Y axis. The second rotation,
        /// about that intermediate center, brings the end center onto the Y axis, with a spacing
        /// whose sign is opposite to the first. The third rotation finishes the turn to a1 about
        /// the end center.
        /// </summary>
        void ComputeTripleRotation()
        {
            Point2  org = Point2.Zero;
            Point2  c0r = org - mCen0;
            Point2  iois = c0r + mInterCenter; // intermediate center offset in space.
            Point2  c1r2o = c0r + mCen1;   // center 1 realtive to the hub.
            
            mCen2Cen = org.DistTo(iois);
            if (iois.Y > org.Y)
            {
                mRotAngle1 = Geo.NormalizeAngle(Geo.Deg90 - org.AngleTo(iois));
            }
            else
            {
                mRotAngle1 = Geo.NormalizeAngle(-Geo.Deg90 - org.AngleTo(iois));
                mCen2Cen = -mCen2Cen;
            }
            
            Point2  org2 = org.MoveY(mCen2Cen);
            
            // The end center is carried through the first rotation before its distance from the
            // intermediate center is measured.
            c1r2o = c1r2o.Rotate(mRotAngle1);
            
            mCen2Cen2 = org2.DistTo(c1r2o);
            if (iois.Y > org.Y)
            {
                mRotAngle2 = Geo.NormalizeAngle(-Geo.Deg90 - org2.AngleTo(c1r2o));
                mCen2Cen2 = - mCen2Cen2;
            }
            else
            {
                mRotAngle2 = Geo.NormalizeAngle(Geo.Deg90 - org2.AngleTo(c1r2o));
            }
            mRotAngle3 = Geo.NormalizeAngle(mA1 - (mA0 + mRotAngle1 + mRotAngle2));
        }

        /// <summary>
        /// Maps the outer points of every plane in the pose into machine coordinates. It moves the
        /// centering center's base-plane position to the origin and turns the points by minus the
        /// section's centering angle, then returns their closed convex hull.
        /// </summary>
        Pline ComputeHull()
        {
            PoseSheet   ps = mOp.GetPoseSheet(mLie);
            FPartCentering centering = mTech.Centering;
            E3Plane       baseplane = mTech.Model.Baseplane;
            Point2      baseOrg = (Point2)(centering.Center.Org * ps[baseplane].XfmToMC);
            List<Point2>  pts = new List<Point2>();

            foreach (var e in ps.Entries)
            {
                if (e.Ent is E3Plane)
                {
                    Matrix3     xfm = e.XfmToMC * Matrix3.Translation(-baseOrg.X, -baseOrg.Y, 0)
                                        * Matrix3.ZRotation(-mOp.Section.Centering.Theta);

                    foreach (var p in e.Ent.OuterPoints)
                    {
                        pts.Add((Point2)(p*xfm));
                    }
                }
            }
            return new Pline(Geo.GetConvexHull(pts)).Close();
        }


        /// <summary>
        /// Opens an editable drawing with one panel per rotation, each showing the center, the hull
        /// before and after the turn, and the vertex arcs. Panels two and three are appended to the
        /// right, 100 apart.
        /// </summary>
        public void Dump()
        {
            DwgBuilder        w = new DwgBuilder();
            DwgBuilder  w2 = null;
            DwgBuilder  w3 = null;
            Color32             okcol = Color32.Gray(0xa0);

            AddCenter(w, Point2.Zero);
            
            Pline   hull0 = mHull.Open(), hull0r = hull0.Clone().Rotate(mA0).Move(-mCen0.X, -mCen0.Y);
            
            w.Add(hull0r, Color32.Black);

            foreach (var e in GetArcs(0))
            {
                w.Add(e, okcol);
            }

            Pline   hull1 = hull0r.Clone().Rotate(mRotAngle1);
            
            w.Add(hull1, okcol);
            
            if (mKind >= ERotate.Double)
            {
                AddArc(w, ((Point2)(mKind == ERotate.Triple ? mInterCenter : mCen1)).Move(-mCen0.X, -mCen0.Y), Point2.Zero, mRotAngle1);
                w2 = new DwgBuilder();
                
                Point2  p = Geo.P2(0, mCen2Cen);

                AddCenter(w2, p);
                
                w2.Add(hull1, Color32.Black);
                
                Pline   hull2 = hull1.Clone().Rotate(p, mRotAngle2);

                w2.Add(hull2, okcol);
                
                foreach (var e in GetArcs(1))
                {
                    w2.Add(e, okcol);
                }
                if (mKind == ERotate.Triple)
                {
                    Point2  p0 = ((Point2)mCen1).Move(-mCen0.X, -mCen0.Y).Rotate(Point2.Zero, mRotAngle1);
                
                    AddArc(w2, p0, p, mRotAngle2);
                    w3 = new DwgBuilder();
                    
                    p = Geo.P2(0, mCen2Cen + mCen2Cen2);
                    AddCenter(w3, p);
                    
                    w3.Add(hull2, Color32.Black);
                    
                    Pline   hull3 = hull2.Clone().Rotate(p, mRotAngle3);
                    
                    w3.Add(hull3, okcol);
                    
                    foreach (var e in GetArcs(2))
                    {
                        w3.Add(e, okcol);
                    }
                }
            }
            if (w2 != null)
            {
                w.AddRight(w2, 100);
            }
            if (w3 != null)
            {
                w.AddRight(w3, 100);
            }
            w.Edit();
            
            void AddCenter(DwgBuilder w, Point2 pt)
            {
                w.AddCross(pt, 20, Color32.Blue, Geo.Deg45);
                w.AddCircle(pt, 20, Color32.Blue);
            }
            
            void AddArc(DwgBuilder w, Point2 start, Point2 center, double angle)
            {
                w.AddCross(start, 20, Color32.Black, Geo.Deg45);
                Point2  end = start.Rotate(center, angle);
                w.AddCross(end, 20, okcol, Geo.Deg45);
                w.Add(Pline.MakeArc(start, center, end, angle > 0), okcol);
            }
        }
        
        
        /// <summary>
        /// Yields one arc per hull vertex for rotation stage 0, 1 or 2. For each stage, every
        /// earlier rotation is replayed from the start placement, which turns by a0 and moves by
        /// minus the start shift, so the arcs chain end to end.
        /// </summary>
        IEnumerable<Pline>  GetArcs(int stage)
        {
            foreach (Point2 ptI in mHull.Nodes)
            {
                Point2 c = Point2.Zero;
                double theta = mRotAngle1;
                Point2 st = ptI.Rotate(mA0).Move(-mCen0.X, -mCen0.Y);
                Point2 end = st.Rotate(c, theta);
                
                if (stage == 0)
                {
                    Point2 mid = st.Rotate(c, theta/2);

                    yield return Pline.MakeArc(st, mid, end);
                }
                else
                {
                    c = Geo.P2(0, mCen2Cen);
                    theta = mRotAngle2;
                    st = end.Rotate(c, theta);
                    if (stage == 1)
                    {
                        Point2 mid = end.Rotate(c, theta/2);

                        yield return Pline.MakeArc(end, mid, st);
                    }
                    else
                    {
                        c = Geo.P2(0, mCen2Cen + mCen2Cen2);
                        theta = mRotAngle3;
                        end = st.Rotate(c, theta);
                        Point2 mid = st.Rotate(c, theta/2);
                        
                        yield return Pline.MakeArc(st, mid, end);
                    }
                }
            }
        }
        
        /// <summary>
        /// Rotor Y is chosen so that the top of the swept bound ends at minus the rotate margin.
        /// The result is then clamped into the rotor stroke and rounded. Machines other than 7K use
        /// a margin of 159 and a stroke of −1860 to −710.
        /// </summary>
        double ComputeRotorY()
        {
            double  rotate = 159;
            DRange  rotorStroke = new DRange(-1860, -710);

            if (mTech.FMachine is FoldMachine7K f7k)
            {
                rotate = f7k.RotateMargin;
                rotorStroke = mTech.RotorYStroke;
            }
            
            // The stroke end on the side of the spacing is pulled in, so the second center stays
            // inside the stroke as well; for example, a spacing of 200 turns the max −710 into
            // −910.
            if (mCen2Cen > 0)
            {
                rotorStroke.Max -= (float)mCen2Cen;
            }
            else
            {
                rotorStroke.Min -= (float)mCen2Cen;
            }
            
            double  rotorMin = -rotate - Bound.YMax;
            
            if (mLoad != null)
            {
                var      centering = mLoad.Tech.Centering;
                
                // When loading with rear pliers, the rotor may go lower: 1000 below the gauging
                // outline's top, plus ROffset.Y when that is set. Otherwise the start section's
                // shift is added, but only when the first rotation is zero.
                if (centering.UseRearPliers)
                {
                    double   gaugeMin = -centering.GaugingOutline.Bound.YMax - 1000;

                    if (centering.ROffset.Y.IsZero())
                    {
                        if (mRotAngle1.IsZero())
                        {
                            FoldSection  s0 = mTech.FindSection(mA0);
                            if (s0 != null)
                            {
                                gaugeMin += s0.CenterShift.Y;
                            }
                        }
                    }
                    else
                    {
                        gaugeMin += centering.ROffset.Y;
                    }
                    rotorMin = Math.Min(rotorMin, gaugeMin);
                }
            }
            return rotorMin.Clamp(rotorStroke).Round(0);
        }
    }

    /// <summary>
    /// Extension helpers that find hub X and Y for sections, ops and releases, by transforming the
    /// centering center with a pose's base-plane transform.
    /// </summary>
    public static class FoldUtil7K
    {
        public static double GripperYRelativeToHub(this FoldSection sect)
        {
            return sect.Ops[0].GripperPos.Y - sect.HubYAtFirstBend();
        }
        
        public static CoordSystem HubAtPose(this FoldTech tech, PoseSheet sheet)
        {
            return tech.Center * sheet[tech.Model.Baseplane].XfmToMC;
        }

        public static double HubYForCentering(this FoldTech tech)
        {
            var         cen = tech.Centering;
            var  fg = ((FoldMachine7K)tech.FMachine).FrontG;
                    
            // With a fixed Y2 stroke, the hub is placed so that the outline's minimum Y plus the
            // right gauge Y lands at the front gauge. Otherwise the hub starts from the table
            // front and is lowered by any excess of the larger gauge Y plus margin over the Y1
            // stroke.
            if (fg.Y2Stroke.Min.EQ(fg.Y2Stroke.Max)) {
                return fg.PosY - (cen.GaugingOutline.Bound.YMin + cen.Right.Y);
            }
            else
            {
                double  hy = tech.FMachine.TableFrontY - cen.GaugingOutline.Bound.YMin;
                double  maxDown = Math.Max(cen.Left.Y, cen.Right.Y) + fg.Margin.Y - fg.Y1Stroke.Max;
                
                if (maxDown > 0)
                {
                    hy -= maxDown;
                }
                return hy;
            }
        }
        
        public static double HubX(this FoldSection sect)
        {
            return sect.FTech.HubAtPose(sect.Ops[0].ZeroPoseSheet).Org.X;
        }

        public static double HubYAtFirstBend(this FoldSection sect)
        {
            return sect.Ops[0].HubYAtLie(0);
        }

        public static double HubYAtLastBend(this FoldSection sect)
        {
            // Picks the op whose first flex has the smallest Y min in the section's first zero
            // pose, and takes that op's hub Y at its end pose.
            return sect.Ops.OrderBy(a=>sect.Ops[0].ZeroPoseSheet[a.Flexes[0]].Bound.YMin).First().HubYAtLie(1);
        }
        
        public static double HubYAtLie(this FoldOp op, double lie)
        {
            return op.Tech.HubAtPose(op.GetPoseSheet(lie)).Org.Y;
        }
        
        public static double HubYForRelease(this FoldTech tech)
        {
            E3Plane     baseplane = tech.Model.Baseplane;
            FoldOp      lastOp = tech.Ops.Last(a => !a.IsSkipped);
            PoseSheet   pose1 = lastOp.OnePoseSheet;
            FoldMachine7K filter8080 = (FoldMachine7K)tech.FMachine;
            // This shift moves the last pose's minimum Y to the front gauge Y plus the release
            // margin.
            double      downCenter = filter8080.FrontG.PosY + filter8080.ReleaseMargin - pose1.Bound.YMin;
            double      baseY1 = (tech.Centering.Center.Org * pose1[baseplane].XfmToMC).Y + downCenter;
            
            // When the rotor holds the part, the hub Y is clamped into the rotor stroke as
            // adjusted by InflatedL(-1) and moved by minus the last section's center shift Y.
            if (lastOp.HoldWithRotor)
            {
                DRange  rstroke = tech.RotorYStroke.InflatedL(-1);
                DRange  rotorOff = rstroke.Translated(-lastOp.Section.Centering.CenterShift.Y);
                
                baseY1 = baseY1.Clamp(rotorOff);
            }
            return baseY1;
        }
    }
}
