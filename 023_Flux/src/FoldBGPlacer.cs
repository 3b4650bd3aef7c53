/*
 * Picks back-gauge contact points for a fold section, or for the loading stage, from a 2D top view
 * of the posed part. Prepare clears and refills the shared field lists in a fixed order.
 * GatherTopView must run first, since every later step reads the outline (mEdge), the extra edges
 * (mCEdge), the foul points (mFoul), the walls, the floors, mBound and mYLastBend. The Gather
 * methods then add candidate sites, RemoveOutOfStrokeSites drops those beyond the gauge travel,
 * and GatherSitePairs pairs left with right sites, sorted best first. Place walks that ranked
 * list, writes each pair into the section, keeps the index-th pair that passes the crash checks,
 * and finally pulls the grip back under the no-lift Y limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
   public partial class FoldBGPlacer
   {
      /// <summary>
      /// Machine that supplies the back-gauge data, the grip limits and the gauge offsets used
      /// throughout.
      /// </summary>
      FoldMachine mMC;
      FoldTech mTech;

      /// <summary>
      /// Back-gauge configuration: the Z heights for each site kind, and the X stroke ranges that
      /// Prepare copies on every call.
      /// </summary>
      FoldMachine.BGConfig mBG;

      /// <summary>
      /// Edges that the stitched outline leaves out: sloped or curved plane edges and the top lines
      /// of upward flexes. Only GatherFingerSites reads them, alongside mEdge.
      /// </summary>
      List<Segment> mCEdge = new ();
      /// <summary>
      /// Straight segments of the stitched top-view outline. Corner, edge, notch and finger sites
      /// are all derived from these.
      /// </summary>
      List<Segment> mEdge;
      /// <summary>
      /// Points that block a gauge from reaching a site: outline nodes plus midpoints of edges that
      /// face away from the gauge.
      /// </summary>
      List<Point2> mFoul = new ();
      List<BGSite> mSites = new ();
      /// <summary>
      /// Candidate left/right pairs, sorted by BGSitePair.CompareTo so that the preferred pair
      /// comes first. Place picks from this list in order.
      /// </summary>
      List<BGSitePair> mPairs = new ();
      /// <summary>
      /// Bound of the stitched outline, with YMax replaced by the op state's flat-bound YMax. Place
      /// flips site Y against this YMax, and depth limits are measured from it.
      /// </summary>
      Bound2 mBound;
      Bound3 mFullBound;
      /// <summary>
      /// Top-view Y of the last bend. A pair with a site lower than 5 above this is marked TooDeep.
      /// </summary>
      double mYLastBend;
      /// <summary>
      /// X travel of the left and right gauge. RemoveOutOfStrokeSites compares site X against
      /// these.
      /// </summary>
      DRange mBG1Stroke, mBG2Stroke;
      double mShort = 4.9;  // Site is considered Short if either found edge is shorter than this

      public FoldBGPlacer (FoldTech tech)
      {
         // Chained assignment that stores the tech and then reads its machine from it.
         mMC = (mTech = tech).FMachine;
         mBG = mMC.BGData;
         tech.Owner.Model.MarkFlexShared();
         // Rotary machines use a larger threshold, so more corner, notch and wall sites count as
         // Short and rank lower.
         if (mMC.Rotary)
            mShort = 9.9;
      }

      /// <summary>
      /// Rebuilds the ranked pairs and then tries them in order. Each pair is written into the
      /// section and checked for crashes; the pair kept is the one whose number among passing pairs
      /// equals index. If fewer than index+1 pairs pass, the result is false and the section keeps
      /// the values of the last pair tried. forLoad checks the loading stage instead of the
      /// section's first op.
      /// </summary>
      public bool Place (FoldSection sec, int index, bool forLoad = false)
      {
         // The sites are always found with the section posed as its own first op.
         Prepare (sec, sec.Ops[0]);
         // Starts at -1 so that the first passing pair makes count 0. With index 2 and passing
         // pairs at list positions 1, 3 and 4, the pair at position 4 is kept.
         int count = -1;
         bool ok = false;
         if (mPairs.Count > 0)
         {
            // Built from the last unskipped op the first time a pair needs a grip shift, then
            // reused for the later pairs.
            Matrix3 xfm = null;
            for (int i = 0; i < mPairs.Count; i++)
            {
               BGSitePair site = mPairs[i];
               sec.BGCorner = site.LKind == EKind.Corner;
               sec.BGFinger = site.LKind == EKind.Finger;
               // Gauge Z height depends on the left site's kind: finger, corner, or the notch
               // height for everything else (notch and edge).
               double zoff = sec.BGFinger ? mBG.ZFinger : sec.BGCorner ? mBG.ZCorner : mBG.ZNotch;
               // Top-view Y is flipped against mBound.YMax. A site at the top of the outline
               // therefore gets Y 0, and lower sites get larger Y.
               sec.BGLeft = Geo.P3 (site.PtL.X, mBound.YMax - site.PtL.Y, zoff);
               sec.BGRight = Geo.P3 (site.PtR.X, mBound.YMax - site.PtR.Y, zoff);
               sec.BGReverseRetract = mMC.Kind == FoldMachine.EKind.T7020 && site.CollisionInY;
               // Grip position saved so that a pair which fails the checks can restore it.
               var def = sec.GripPosition;
               sec.GripperOutAfterGauging = (float)site.YRetract.Round (0);
               // For later indices the grip starts from the default position, which is captured
               // the first time, so shifts made while trying earlier pairs are not carried over.
               if (index > 0)
               {
                  if (sec.DefaultGripPosition.IsNil)
                     sec.DefaultGripPosition = sec.GripPosition;
                  sec.GripPosition = sec.DefaultGripPosition;
               }
               // A too-deep pair moves the grip by the pair's shortfall in machine Y, turned into
               // the grip plane's frame through the inverse pose transform. Only standard and
               // bottom grips are moved.
               if (site.TooDeep && site.AdjustGripYForGauging > 0)
               {
                  var last = sec.Ops.LastOrDefault (a => !a.IsSkipped);
                  if (last != null && sec.GripType is FZCode.EGrip.Std or FZCode.EGrip.Bottom)
                  {
                     if (xfm == null)
                        xfm = last.OnePoseSheet[sec.GripPlane].XfmToMC.GetInverse();
                     sec.GripPosition += Geo.V3 (0, -site.AdjustGripYForGauging, 0) * xfm;
                  }
               }
               var set = sec.Ops[0].Settings;
               // Tangent and same-arc finger pairs gauge with zero X slack; any other pair clears
               // the setting back to its default.
               if (site.NoSlack)
                  set.BGXSlack = 0f;
               else
                  set.Clear (SH.BGXSlack);
               bool good;
               if (forLoad)
               {
                  // For loading, a new gauge position is placed on the loading stage, and the
                  // stage's crash flags decide whether the pair passes.
                  var stg = mTech.Loading;
                  stg.BackGauge = new FoldGaugePos (stg, stg.BackGauge.Theta, false, sec.BGLeft, sec.BGRight,
                                                    sec.BGFinger ? FoldGaugePos.EKind.Finger : sec.BGCorner ? FoldGaugePos.EKind.Corner : FoldGaugePos.EKind.Notch, 0f, mTech.Settings.OpDefault.BGXSlack);
                  good = !stg.ErrBGPartCrash && !stg.ErrZBWGaugingCrash;
               }
               else
               {
                  var op = sec.Ops[0];
                  good = (!op.ErrBGPartCrash) && (!op.ErrZBWGaugingCrash);
                  // Notch and finger pairs also fail when the gauge ends up disengaged; corner and
                  // edge pairs do not.
                  if (site.LKind is EKind.Notch or EKind.Finger && op.ErrBGDisengaged)
                     good = false;
               }
               if (good)
               {
                  sec.IsBGMIssing = false;
                  // A passing pair still does not end the search until count reaches the requested
                  // index.
                  if (++count != index)
                     continue;
                  ok = true;
                  break;
               }
               else
               {
                  sec.GripPosition = def;
               }
            }

         }
         else
         {
            // With no pairs at all, placeholder points 2000 apart are set and the section is
            // flagged as missing a back gauge.
            sec.BGLeft = Geo.P3 (-1000, 0, 0);
            sec.BGRight = Geo.P3 (1000, 0, 0);
            sec.IsBGMIssing = true;
         }

         // Y travel from the grip to gauging: the deeper of the two gauge points, minus the
         // section's start depth, plus the air gap and the gauge Y offset. Corner pairs add the
         // notch depth for corners; other pairs add the notch Y from the gauge data.
         double gdy = Math.Max (sec.BGLeft.Y, sec.BGRight.Y) - sec.StartYDepth + sec.FTech.StdAirGap + mMC.GaugeYOffset;
         if (sec.BGCorner)
            gdy += mMC.BGNotchDepthY;
         else
            gdy += mMC.BGData.YNotch;
         if (sec.GripType.NonStd())
            gdy -= sec.GripRetractBeforeLift;

         // The no-lift limit below runs on every call, whether or not a pair was accepted,
         // including the case with no pairs.
         var op0 = sec.Ops[0];
         double gy = op0.GripperPos.Y + gdy;
         if (sec.GripType == FZCode.EGrip.Std)
         {
            float ymax = mMC.Grip.YMaxNoLift;
            // Keeps one unit of margin. If ymax is 500 and gy is 503, the grip moves 4 back in
            // machine Y, so gy becomes 499.
            if (gy > ymax - 1)
            {
               var xfm = op0.OnePoseSheet[sec.GripPlane].XfmToMC;
               var pt = sec.GripPosition * xfm;
               pt.Y -= (gy - ymax + 1);
               sec.GripPosition = pt * xfm.GetInverse();
            }
         }
         return ok;
      }

      public bool Place (FLoadStage load, int index)
      {
         // Uses the section whose theta matches the loading gauge, or the first side when none
         // matches.
         FoldSection side = mTech.FindSection (load.BackGauge.Theta) ?? mTech.FirstSide;
         return Place (side, index, forLoad: true);
      }

      /// <summary>
      /// Collects the gauging sites of the section as posed at opState and ranks their pairs,
      /// starting afresh each time.
      /// </summary>
      void Prepare (FoldSection sec, FoldOp opState)
      {
         mCEdge.Clear();
         mFoul.Clear();
         mSites.Clear();
         mPairs.Clear();
         mWalls.Clear();
         mFloors.Clear();
         // Strokes are reloaded from the configuration on every call, so any narrowing is not kept
         // between calls.
         mBG1Stroke = mBG.XStrokeL;
         mBG2Stroke = mBG.XStrokeR;
         // The order matters. Every later Gather step reads the outline, foul points, walls and
         // floors built here, and the stroke filter must run before pairing.
         GatherTopView (sec, opState);
         GatherCornerSites();
         GatherEdgeSites();
         GatherFaceSites (sec);
         GatherFingerSites();
         GatherNotchSites();
         GatherWallSites();
         RemoveOutOfStrokeSites();
         GatherSitePairs (sec);
      }

      public bool AutoPlace (FoldSection sec)
      {
         // Index 0 means the first pair that passes the crash checks.
         return Place (sec, 0);
      }

      public void AutoPlace (FLoadStage load)
      {
         // The result is discarded; the stage keeps whichever pair was written last.
         Place (load, 0);
      }

      /// <summary>
      /// Kinds of gauging site. Tangent sites exist only until pairing, where they are relabelled
      /// Finger.
      /// </summary>
      enum EKind
      {
         Notch, Corner, Edge, Finger, Tangent
      }

      /// <summary>
      /// One candidate contact point in top-view coordinates. Left marks which gauge uses it: only
      /// Left sites become PtL, and only the others become PtR.
      /// </summary>
      struct BGSite
      {
         public readonly bool Left;
         public readonly Point2 Pt;
         public readonly EKind Kind;
         /// <summary>
         /// Extra Y the gauge must retract past blocking material, or 0 when none.
         /// </summary>
         public float YRetract;
         /// <summary>
         /// Set for finger sites when the probe line beside the finger meets the part. On a T7020
         /// it makes Place set reverse retract.
         /// </summary>
         public bool CollisionInY;
         public bool Short;
         /// <summary>
         /// Finger site found from one curved segment against itself. It makes the pair NoSlack.
         /// </summary>
         public bool SameArc;
         public bool NoSlack;

         public BGSite (bool left, Point2 pt, EKind kind)
         {
            Left = left;
            Pt = pt;
            Kind = kind;
            YRetract = 0f;
            Short = SameArc = NoSlack = CollisionInY = false;
         }
      }

      /// <summary>
      /// A left and right site combined. The flags are ORed from both sites, and YRetract is the
      /// larger of the two.
      /// </summary>
      struct BGSitePair : System.IComparable<BGSitePair>
      {
         public EKind LKind, RKind;
         public Point2 PtL, PtR;
         public float YRetract;
         public bool CollisionInY;
         public bool ZBWCrash;
         public bool TooDeep;
         public bool Short;
         public bool NoSlack;
         public bool GripSpaceLimited;
         public bool Extruded;
         public float AdjustGripYForGauging;

         /// <summary>
         /// Short label of the kinds and the main ranking flags, such as "Notch.Finger Short".
         /// </summary>
         public override string ToString()
         {
            string s = $"{LKind}";
            if (RKind != LKind)
               s += $".{RKind}";
            if (Short)
               s += " Short";
            if (TooDeep)
               s += " TooDeep";
            if (GripSpaceLimited)
               s += " GripSpaceLimited";
            return s;
         }

         /// <summary>
         /// Negative means this pair ranks ahead, so List.Sort puts the best first. Keys, in order:
         /// not TooDeep when grip space is limited; non-finger when extruded; no Edge site; not
         /// Short; not TooDeep; level pairs (equal Y to 1e-12); larger width plus smaller Y (ties
         /// within 1); larger smaller-Y; and finally the enum order of the kinds.
         /// </summary>
         public int CompareTo (BGSitePair other)
         {
            // GripSpaceLimited comes from the section, so it is the same for both pairs within one
            // call and the ordering stays consistent.
            if (GripSpaceLimited && TooDeep != other.TooDeep)
               return TooDeep ? 1 : -1;
            if (Extruded)
            {
               bool b1 = LKind == EKind.Finger;
               bool b2 = other.LKind == EKind.Finger;
               if (b1 != b2)
                  return b1 ? 1 : -1;
            }
            bool b1a = LKind == EKind.Edge || RKind == EKind.Edge;
            bool b2a = other.LKind == EKind.Edge || other.RKind == EKind.Edge;
            if (b1a != b2a)
               return b1a ? 1 : -1;
            if (Short != other.Short)
               return Short ? 1 : -1;
            if (TooDeep != other.TooDeep)
               return TooDeep ? 1 : -1;
            double d1 = PtL.Y - PtR.Y;
            double d2 = other.PtL.Y - other.PtR.Y;
            if (d1.IsZero (12) != d2.IsZero (12))
               return !d1.IsZero (12) ? 1 : -1;
            // Score is the gap plus the nearer depth. For PtL (0,10) and PtR (200,12) it is 210; a
            // pair (20,5),(170,5) scores 155, so the first pair sorts ahead.
            double x1 = PtR.X - PtL.X + Math.Min (PtL.Y, PtR.Y);
            double x2 = other.PtR.X - other.PtL.X + Math.Min (other.PtL.Y, other.PtR.Y);
            if (!x1.EQ (x2, 1))
               return x1 < x2 ? 1 : -1;
            double y1 = Math.Min (PtL.Y, PtR.Y);
            double y2 = Math.Min (other.PtL.Y, other.PtR.Y);
            if (!y1.EQ (y2))
               return y1 < y2 ? 1 : -1;
            // Enum order decides last: Notch before Corner before Edge before Finger.
            int c = LKind - other.LKind; if (c != 0) return c;
            return RKind - other.RKind;
         }
      }

      /// <summary>
      /// Builds the top view from the first op's pose with the op state's lies. It yields the
      /// stitched outline (mEdge), the foul points, the extra edges for finger sites, 1-unit wall
      /// stubs, vertical floor lines, both bounds and mYLastBend.
      /// </summary>
      void GatherTopView (FoldSection thetaSide, FoldOp opState)
      {
         var poseSheet = thetaSide.Ops[0].ZeroPoseSheet.WithLies (opState.ZeroPoseSheet.Lies);
         // NoReverse, so each segment is added in the direction needed for the outline to chain.
         var stch = new SegStitcher() { Tolerance = 0.01, NoReverse = true };
         mFullBound = poseSheet.Bound;
         double zMaxPlane = double.MinValue;
         foreach (var entry in poseSheet.Entries)
         {
            var bound = entry.Bound;
            switch (entry.Ent)
            {
               case E3Plane p:
               {
                  var xfmPtoMC = p.Xfm * entry.XfmToMC;
                  Vector3 v = Vector3.ZAxis * xfmPtoMC;
                  // Plane whose normal runs along machine X, a side wall standing on the sheet.
                  if (v.AlignedTo (Vector3.XAxis))
                  {
                     Bound3 pb = entry.Bound;
                     // If the wall reaches the part's top (within 6) and its bottom sits between Z
                     // 0 and 6, its outer face becomes a vertical outline line. The direction is
                     // reversed on one side to keep the outline's winding.
                     if (pb.YMax.EQ (mFullBound.YMax, 6) && (pb.ZMin > -0.01) && (pb.ZMin < 6))
                     {
                        bool left = pb.XSpan.Mid > mFullBound.XSpan.Mid;
                        double x = left ? pb.XMax : pb.XMin;
                        var pt = new Segment (Geo.P2 (x, pb.YMin), Geo.P2 (x, pb.YMax));
                        stch.Add (left ? pt : -pt);
                     }
                     // Straight edges of the wall that run along Y and overlap Z 4 to 8 become
                     // stubs at their top Y, pointing 1 unit along the wall normal.
                     // GatherWallSites pairs these with floors.
                     foreach (var seg in p.TrueShape[0].Segs)
                     {
                        if (seg.IsOverlap || seg.IsCurved)
                           continue;
                        var mpt1 = seg.A * xfmPtoMC;
                        var mpt2 = seg.B * xfmPtoMC;
                        if (!mpt1.X.EQ (mpt2.X, 0.001))
                           continue;
                        double z1 = mpt1.Z, z2 = mpt2.Z;
                        BA.Sort (ref z1, ref z2);
                        if ((z2 < 4) || (z1 > 8))
                           continue;
                        double y = Math.Max (mpt1.Y, mpt2.Y);
                        var pt1 = new Point2 (mpt1.X, y);
                        var pt2 = pt1.MoveX (v.X);
                        mWalls.Add (new Segment (pt1, pt2));
                     }
                  }
                  else if (v.AlignedTo (Vector3.ZAxis))
                  {
                     var mpt1 = Point3.Zero * xfmPtoMC;
                     if ((mpt1.Z < -0.1) || (mpt1.Z > p.Thickness + 0.1))
                        continue;
                     bool op = v.Z < 0;
                     zMaxPlane = Math.Max (zMaxPlane, p.OuterPoints.MaxOrDefault (a => (a * entry.XfmToMC).Y));
                     foreach (var s in p.TrueShape[0].Segs)
                     {
                        if (s.IsOverlap)
                           continue;
                        var seg = s * xfmPtoMC;
                        // Outward normal of the edge in top view; the side is flipped for planes
                        // facing down.
                        var vs = Vector2.UnitVec (seg.GetSlopeAt (0.5) + Math.PI / 2 * (op ? -1 : 1));
                        if (vs.Y > 0.1)  // Exclude down-face portions based on segment normal facing down (vs.Y <= 0.1)
                        {
                           // Edges facing +Y add foul points. Those sloping more than about 45
                           // degrees from +Y are also kept for finger sites.
                           mFoul.Add (seg.Midpoint);
                           if (vs.Y < 0.7)
                              mCEdge.Add (op ? -seg : seg);
                        }
                        else if (s.IsCurved)
                        {
                           mFoul.Add (seg.Midpoint);
                           mCEdge.Add (op ? -seg : seg);
                        }
                        else
                        {
                           // An edge whose normal is along X and that is longer than 1 becomes a
                           // floor. Its Y runs from high to low when the normal is +X, which
                           // GatherWallSites reads as "down".
                           if (Math.Abs (vs.X).EQ (1) && (seg.Length > 1))
                           {
                              double x = seg.A.X;
                              double y1 = seg.A.Y;
                              double y2 = seg.B.Y;
                              BA.Sort (ref y1, ref y2);
                              if (vs.X > 0)
                                 BA.Swap (ref y1, ref y2);
                              mFloors.Add (new Segment (Geo.P2 (x, y1), Geo.P2 (x, y2)));
                           }
                           // Only straight edges longer than 2.9 join the outline, so short
                           // chamfers and the like are left out.
                           if (seg.Length > 2.9)
                              stch.Add (op ? -seg : seg);
                        }
                     }
                  }
                  break;
               }
               case E3Flex flex:
               {
                  double lie = poseSheet.GetLie (flex);
                  var csXfm = flex.Socket * entry.XfmToMC;
                  // Flex whose socket lies flat at sheet height.
                  if (csXfm.VecZ.AlignedTo (Vector3.ZAxis) && (csXfm.Org.Z > -0.1) && (csXfm.Org.Z < flex.Thickness + 0.1))
                  {
                     // A fully laid flex of 90 degrees or more whose Y axis points up the view
                     // contributes its top line, offset by radius plus thickness, with pt1 at the
                     // larger X.
                     if (lie.EQ (1) && (flex.Spine.Angle >= Geo.HalfPI) && (csXfm.VecY.Y > 0.7))
                     {
                        var org = (Point2)csXfm.Org;
                        var vecX = (Vector2)csXfm.VecX;
                        var vecY = (Vector2)csXfm.VecY;
                        var bd = new Bound2 (flex.OuterTrims);
                        org = org + vecY * (flex.Spine.Radius + flex.Spine.Thickness);    //  Move from spine to top of sheet
                        var pt1 = org + vecX * bd.XMin;
                        var pt2 = org + vecX * bd.XMax;
                        if (pt1.X < pt2.X) BA.Swap (ref pt1, ref pt2);
                        mCEdge.Add (new Segment (pt1, pt2));
                     }
                     var socket = flex.Socket;
                     var csToMC = Matrix3.To (ref socket) * poseSheet[flex].XfmToMC;
                     foreach (var p in flex.OuterTrims)
                     {
                        var pline = p.Clone();
                        // Trims are shifted so their lowest Y is 0, and Y 0 is then read as the
                        // flex base line.
                        pline.Move (0, -pline.Bound.YMin);
                        foreach (var s in pline.Segs)
                        {
                           var seg = s; if (seg.IsCurved) continue;
                           if (lie.IsZero())
                           {
                              // Unbent flex: every non-horizontal trim edge is added. Horizontal
                              // edges are added only off the base line, and only when the flex has
                              // no windward parts.
                              if (!seg.A.Y.EQ (seg.B.Y) || (!seg.A.Y.EQ (0) && !flex.Windward.Any ()))
                                 stch.Add (seg * csToMC);
                           }
                           else if (lie.EQ (1) && seg.A.X.EQ (seg.B.X))
                           {
                              var ptA = (Point2)(seg.A * csToMC);
                              var ptB = (Point2)(seg.B * csToMC);
                              // Bent flex: vertical trim edges are clamped into the entry's X
                              // bound and capped at its top Y before joining the outline.
                              ptA = ptA.WithX (ptA.X.Clamp (bound.XMin, bound.XMax)).WithY (Math.Min (ptA.Y, bound.YMax));
                              ptB = ptB.WithX (ptB.X.Clamp (bound.XMin, bound.XMax)).WithY (Math.Min (ptB.Y, bound.YMax));
                              stch.Add (new Segment (ptA, ptB));
                           }
                        }
                     }
                  }
                  break;
               }
            }
         }

         var plines = stch.Output.ToList();
         plines.ForEach (a => { a.RemoveSlits(); a.Cleanup(); });
         // Every outline node also counts as a foul point.
         mFoul.AddRange (plines.SelectMany (a => a.Nodes));
         mBound = new Bound2 (plines) { YMax = opState.FlatBoundNearMC.YMax };
         mEdge = plines.SelectMany (a => a.Segs).ToList();

         // The last bend is found only when the section is the op's own section; otherwise a value
         // 100 below the part's top is used.
         if (thetaSide == opState.Section)
         {
            var lastFlex = thetaSide.Ops.Final().Flexes[0];
            // The tail or the socket of the final op's first flex is taken, depending on whether
            // the grip plane lies windward of it.
            if (lastFlex.WindwardDescendants.Contains ((E3Thick)thetaSide.GripPlane))
               mYLastBend = (lastFlex.GetTailCS (0).Org * poseSheet[lastFlex].XfmToMC).Y;
            else
               mYLastBend = (lastFlex.Socket.Org * poseSheet[lastFlex].XfmToMC).Y;
         }
         else
         {
            mYLastBend = mFullBound.YMax - 100;
         }
      }

      List<Segment> mWalls = new List<Segment>();
      List<Segment> mFloors = new List<Segment>();

      /// <summary>
      /// Corner sites: a horizontal edge and a vertical edge whose lines meet at pt. The vertical
      /// edge hangs below pt with its top at most 9 below it. The horizontal edge lies on one side,
      /// with its near end at most 9 away. The site is dropped if any foul point lies within 10 on
      /// the open side.
      /// </summary>
      void GatherCornerSites()
      {
         double minA = 3;           // min length of a
         double minB = 2;           // min length of b
         double maxX = 9;           // max horiz distance between lines, corners must be between here and edge
         double minDist = 10;       // distance from the corner to any foul point

         for (int i = mEdge.Count - 1; i >= 0; i--)
         {
            var a = mEdge[i];
            if (a.A.Y.EQ (a.B.Y, 0.1) && (a.Length >= minA))
            {
               for (int j = mEdge.Count - 1; j >= 0; j--)
               {
                  var b = mEdge[j];
                  if (b.A.X.EQ (b.B.X, 0.1) && (b.Length >= minB) && Geo.LineXLine (b.A, b.B, a.A, a.B, out Point2 pt))
                  {
                     double bty1 = b.A.Y - pt.Y, bty2 = b.B.Y - pt.Y;
                     BA.Sort (ref bty1, ref bty2);
                     // The vertical edge's upper end must be at pt (within 0.001) or no more than
                     // maxX below it.
                     if ((bty2 <= 0.001) && !(bty2 < -maxX))
                     {
                        double x1 = a.A.X - pt.X, x2 = a.B.X - pt.X;
                        if (x1.IsZero (0.01)) x1 = 0;  // if x1 is 0.001 and x2 0.00001, then the edge segment can appear to intersect
                        if (x2.IsZero (0.01)) x2 = 0;  //  a.b in x=0
                        // Both ends on the same side of pt, so the horizontal edge does not cross
                        // the vertical line.
                        if (x1 * x2 >= -0.001)
                        {
                           // swap is true when the horizontal edge runs toward +X from pt; such
                           // corners go to the left gauge.
                           bool swap = x1 + x2 > 0;
                           if (!swap) {  x1 = -x1;  x2 = -x2;  }
                           BA.Sort (ref x1, ref x2);
                           if (!(x1 > maxX))
                           {
                              bool foul = false;
                              if (swap)
                              {
                                 foreach (var p in mFoul)
                                 {
                                    if ((p.Y < pt.Y - minDist + 0.001) || (p.X > pt.X + minDist - 0.001))
                                       continue;
                                    if ((p.X > pt.X - 0.01) && (p.Y < pt.Y + 0.01))   // points on line do not foul
                                       continue;
                                    foul = true; break;
                                 }
                              }
                              else
                              {
                                 foreach (var p in mFoul)
                                 {
                                    if ((p.Y < pt.Y - minDist + 0.001) || (p.X < pt.X - minDist + 0.001))
                                       continue;
                                    if ((p.X < pt.X + 0.01) && (p.Y < pt.Y + 0.01))
                                       continue;
                                    foul = true;  break;
                                 }
                              }
                              // With mShort 4.9, a 4-long horizontal edge marks the corner Short,
                              // which ranks it lower.
                              bool isShort = (a.Length < mShort) || (b.Length < mShort);
                              if (!foul)
                                 mSites.Add (new BGSite (swap, pt, EKind.Corner) { Short = isShort });
                           }
                        }
                     }
                  }
               }
            }
         }
      }

      /// <summary>
      /// Edge sites on horizontal outline edges at least the gauge's edge offset long, skipping
      /// edges deeper than the maximum depth. Long edges get sites near both ends; short edges get
      /// one site, on the side facing the outline's middle.
      /// </summary>
      void GatherEdgeSites()
      {
         float dist = mMC.BGEdgeGaugeOffsetX;
         double midX = mBound.Midpoint.X;
         int start = mSites.Count;
         foreach (var ln in mEdge)
         {
            if (ln.A.Y.EQ (ln.B.Y, 0.001) && (ln.Length >= dist))
            {
               var x1 = ln.A.X; var x2 = ln.B.X;
               var y = ln.A.Y;
               BA.Sort (ref x1, ref x2);
               if (mBound.YMax - y > mMC.BGMaxDepthY - 1) // Will top bend if a BG is placed at this point
                  continue;
               // With offset 10 and an edge from 0 to 25: left 10, right 2.5, left 2.5, right 15,
               // left 22.5, right 22.5. For an edge from 0 to 40, only left 10, right 2.5, right
               // 30 and left 37.5 are added.
               if (ln.Length > 2 * dist)
               {
                  mSites.Add (new BGSite (true, Geo.P2 (x1 + dist, y), EKind.Edge));
                  mSites.Add (new BGSite (false, Geo.P2 (x1 + 2.5, y), EKind.Edge));
                  if (ln.Length < 3 * dist)
                  {
                     mSites.Add (new BGSite (true, Geo.P2 (x1 + 2.5, y), EKind.Edge));
                  }
                  mSites.Add (new BGSite (false, Geo.P2 (x2 - dist, y), EKind.Edge));
                  mSites.Add (new BGSite (true, Geo.P2 (x2 - 2.5, y), EKind.Edge));
                  if (ln.Length < 3 * dist)
                  {
                     mSites.Add (new BGSite (false, Geo.P2 (x2 - 2.5, y), EKind.Edge));
                  }
               }
               else
               {
                  double mid = (x1 + x2) / 2;
                  if (mid < midX)
                     mSites.Add (new BGSite (true, Geo.P2 (x1 + dist, y), EKind.Edge));
                  else
                     mSites.Add (new BGSite (false, Geo.P2 (x2 - dist, y), EKind.Edge));
               }
            }
         }

         // Retract applies only to the edge sites just added. It is the highest foul point on the
         // site's gauge side, and at least the part's top.
         for (int i = mSites.Count - 1; i >= start; i--)
         {
            var site = mSites[i];
            double retractY = site.Pt.Y;
            foreach (var p in mFoul)
            {
               if (p.X < site.Pt.X == site.Left)  // Node on correct side
                  retractY = Math.Max (p.Y, retractY);
            }
            retractY = Math.Max (retractY, mFullBound.YMax);
            // Example: site Y 50 and part top 80 give YRetract 35, which is the 30 difference plus
            // a 5 margin.
            if (retractY > site.Pt.Y + 0.25)
            {
               site.YRetract = (float)(retractY - site.Pt.Y + 5);
               mSites[i] = site;
            }
         }
      }

      /// <summary>
      /// Large faces whose normal is along Y, near the outline's top, give an edge site 30 in from
      /// each end.
      /// </summary>
      void GatherFaceSites (FoldSection section)
      {
         var poseSheet = section.Ops[0].ZeroPoseSheet;
         foreach (var entry in poseSheet.Entries)
         {
            if (entry.Ent is not E3Plane p)
               continue;
            var vec = p.ThickVector * entry.XfmToMC;
            if (!vec.X.IsZero (0.0001) || !vec.Z.IsZero (0.0001))
               continue;
            var bd = entry.Bound;
            float y = bd.YMax;
            if ((y < 5) || (y > 180))                          // ignore top and bottom
               continue;
            if (bd.XMax - bd.XMin < 300)                        // ignore smaller faces
               continue;
            if (bd.ZMin > 5)                                    // ignore high, separate faces
               continue;
            if (bd.YMax < mBound.YMax - 10)                     // ignore low details
               continue;
            mSites.Add (new BGSite (true, new Point2 (bd.XMin + 30, bd.YMax), EKind.Edge));
            mSites.Add (new BGSite (false, new Point2 (bd.XMax - 30, bd.YMax), EKind.Edge));
         }
      }

      void GatherFingerSites()
      {
         bool GetCollisionInY (Point2 gaugePt, bool left, Segment top, Segment edge)
         {
            List<Point2> tmp = new ();
            if (left)
            {
               top.GetIntersections (new Point2 (gaugePt.X - 16, top.Bound.YMax + 0.5), new Point2 (gaugePt.X - 16, top.Bound.YMax - 5.3), tmp, false, false);
               if (tmp.Any())
                  return true;
               edge.GetIntersections (new Point2 (gaugePt.X - 16, top.Bound.YMax + 0.5), new Point2 (gaugePt.X - 16, top.Bound.YMax - 5.3), tmp, false, false);
               if (tmp.Any())
                  return true;
            }
            else
            {
               top.GetIntersections (new Point2 (gaugePt.X + 16, top.Bound.YMax + 0.5), new Point2 (gaugePt.X + 16, top.Bound.YMax - 5.3), tmp, false, false);
               if (tmp.Any())
                  return true;
               edge.GetIntersections (new Point2 (gaugePt.X + 16, top.Bound.YMax + 0.5), new Point2 (gaugePt.X + 16, top.Bound.YMax - 5.3), tmp, false, false);
               if (tmp.Any())
                  return true;
            }
            return false;
         }
   
         // Retract is the largest of three values, each rounded to one decimal. The first is the
         // height of the highest foul point more than 22.1 outward, plus 3. The second is 6 when
         // the top segment rises toward the outer side. The third is the height above gpt.Y+13 of
         // foul points in a 10 by 8.9 box 8 to 18 outward, plus 3. Example: a foul point 4 higher
         // and 30 to the left gives 7.
         float GetRetract (Point2 gpt, bool left, Segment top)
         {
            double retract = 0;
            foreach (var pt in mFoul)
            {
               if (left)
               {
                  if (pt.X > gpt.X - 22.1)
                     continue;
               }
               else
               {
                  if (pt.X < gpt.X + 22.1)
                     continue;
               }
               retract = Math.Max (retract, pt.Y - gpt.Y);
            }
            double wid = 0;
            var rect = left ? new Bound2 (gpt.X - 18, gpt.Y + 13.1, gpt.X - 8, gpt.Y + 22) : new Bound2 (gpt.X + 8, gpt.Y + 13.1, gpt.X + 18, gpt.Y + 22);
            foreach (var pt in mFoul)
            {
               if (!rect.Contains (pt))
                  continue;
               wid = Math.Max (wid, pt.Y - (gpt.Y + 13));
            }
            double ted = 0;
            if (left && (top.B.Y > top.A.Y + 0.1))
               ted = 6;
            if (!left && (top.A.Y > top.B.Y + 0.1))
               ted = 6;
            // No obstruction returns exactly 0, rather than 3.
            if (retract.IsZero() && ted.IsZero() && wid.IsZero())
               return 0;
            return (float)Math.Max (Math.Max ((retract + 3).Round (1), ted), (wid + 3).Round (1));
         }

         var data = mMC.FingerBG;
         if (data == null)
            return;

         // Finger sites are searched on the outline plus the extra sloped and curved edges.
         var allCurves = mEdge.Concat (mCEdge).ToList();

         // Allowed contact directions in radians: ranges 1 and 2 are for the left finger's two
         // arcs, and ranges 3 and 4 for the right one.
         var range1 = new DRange (-85.D2R(), 60.D2R());  // left BG
         var range2 = new DRange (-175.D2R(), -5.D2R());
         var range3 = new DRange (-240.D2R(), -95.D2R());
         var range4 = new DRange (-175.D2R(), -5.D2R());

         var ptP1 = data.Cen1;
         var ptP2 = data.Cen2;
         // The right finger is the left one mirrored in X, and so is its shift.
         var ptS1 = Geo.P2 (-ptP1.X, ptP1.Y);
         var ptS2 = Geo.P2 (-ptP2.X, ptP2.Y);

         var movP = Geo.V2 (-data.Shift.X, data.Shift.Y);
         var movS = Geo.V2 (data.Shift.X, data.Shift.Y);
         double arcP = data.Rad1;
         double arcS = data.Rad2;

         for (int i = 0; i < allCurves.Count; i++)
         {
            var segI = allCurves[i];
            for (int j = 0; j < allCurves.Count; j++)
            {
               var segJ = allCurves[j];
               // Every ordered pair of segments is tried; one segment against itself only if it is
               // curved.
               if ((i != j) || segI.IsCurved)
               {
                  var bg = GetFingerBGClamp (segI, segJ, ptP1, ptP2, arcP, arcS, range1, range2) + movP;
                  if (!bg.IsNil)
                     mSites.Add (new BGSite (true, bg, EKind.Finger) { SameArc = (i == j), YRetract = GetRetract (bg, true, segJ), CollisionInY = GetCollisionInY (bg, true, segJ, segI) });
               }

               if ((i != j) || segI.IsCurved)
               {
                  var bg = GetFingerBGClamp (segI, segJ, ptS1, ptS2, arcP, arcS, range3, range4) + movS;
                  if (!bg.IsNil)
                     mSites.Add (new BGSite (false, bg, EKind.Finger) { SameArc = (i == j), YRetract = GetRetract (bg, false, segJ), CollisionInY = GetCollisionInY (bg, false, segJ, segI) });
               }
            }
         }

         // Straight edges 50 to 125 long that slope 105 to 145 degrees, or -145 to -105, give a
         // right or left tangent site. It is the edge midpoint pushed out by the second arc's
         // radius and shifted into gauge coordinates. Such sites have no slack.
         for (int i = 0; i < allCurves.Count; i++)
         {
            var seg = allCurves[i];
            if (!seg.IsCurved && seg.Length.Between (50, 125))
            {
               var s = seg.GetSlopeAt (0); Point2 pt;

               if ((s.R2D()).Between (105, 145))
               {
                  pt = seg.Midpoint;
                  pt = pt.RadialMove (arcS, s - Math.PI/2);
                  pt = pt.Move (-ptS2.X, -ptS2.Y) + movS;
                  mSites.Add (new BGSite (false, pt, EKind.Tangent) { YRetract = GetRetract (pt, false, seg), NoSlack=true });
               }

               if ((s.R2D()).Between (-145, -105))
               {
                  pt = seg.Midpoint;
                  pt = pt.RadialMove (arcS, s - Math.PI/2);
                  pt = pt.Move (-ptP2.X, -ptP2.Y) + movP;
                  mSites.Add (new BGSite (true, pt, EKind.Tangent) { YRetract = GetRetract (pt, true, seg), NoSlack=true });
               }
            }
         }

      }

      /// <summary>
      /// Finds where the finger touches both segments: its first arc on s1 and its second arc on
      /// s2. Each segment is offset by the arc radius and shifted by that arc's centre, so the
      /// intersection of the two is the finger reference point. It returns Nil unless both contact
      /// directions fall inside their ranges.
      /// </summary>
      static Point2 GetFingerBGClamp (Segment s1, Segment s2, Point2 cen1, Point2 cen2, double rad1, double rad2, DRange span1, DRange span2)
      {
         var a = s1.Offset (-rad1).Translated (-cen1.X, -cen1.Y);
         var b = s2.Offset (-rad2).Translated (-cen2.X, -cen2.Y);
         var apts = a.GetIntersections (b, true);
         if (apts.IsBlank())
            return Point2.Nil;
         var pt = apts[0];
         var ptA = pt.Move (cen1.X, cen1.Y);
         var ptW = s1.GetClosestPoint (ptA);
         double ang = ptA.AngleTo (ptW);
         // Folds the angle into the range -270 to 90 degrees so that spans such as -85 to 60 can
         // be tested directly.
         if (ang > Geo.HalfPI) ang -= 2 * Math.PI;
         if (!span1.Contains (ang))  // check that we should hit the surface
            return Point2.Nil;
         ptA = pt.Move (cen2.X, cen2.Y);
         ptW = s2.GetClosestPoint (ptA);
         ang = ptA.AngleTo (ptW);
         if (!span2.Contains (ang))
            return Point2.Nil;
         return pt;
      }

      /// <summary>
      /// Notch sites: a horizontal edge meeting a vertical edge that rises above it, at least 0.8
      /// and starting within 20. The horizontal edge's near end must be within 20. The site is
      /// dropped if any foul point lies above pt on the open side.
      /// </summary>
      void GatherNotchSites()
      {
         double minTop = 0.8;       // min length of top/bot
         double minVert = 0.8;       // min length of vert
         double maxDistY = 20;       // max vert distance between lines, notches must be between here and edge
         double maxDist = 20;        // max horiz distance between lines, notches must be between here and edge

         for (int i = mEdge.Count - 1; i >= 0; i--)                       //  Top/Bot loop
         {
            var b1 = mEdge[i];
            if (b1.A.Y.EQ (b1.B.Y, 0.01) && (b1.Length >= minTop))
            {
               for (int k = mEdge.Count - 1; k >= 0; k--)                 // Vert loop
               {
                  var v1 = mEdge[k];
                  if (v1.A.X.EQ (v1.B.X, 0.01) && (v1.Length >= minVert))
                  {
                     var pt = new Point2 (v1.A.X, b1.A.Y);
                     double y1 = v1.A.Y - pt.Y, y2 = v1.B.Y - pt.Y;
                     BA.Sort (ref y1, ref y2);
                     if (y1 > maxDistY)                                   // maximum is far from BG point = small vertical line
                        continue;
                     if (y2 < minVert)                                    // minimum is close to BG point = notch or nothing
                        continue;
                     double x1 = b1.A.X - pt.X, x2 = b1.B.X - pt.X;
                     // swap is true when the horizontal edge lies toward -X; such notches go to
                     // the left gauge.
                     bool swap = x1 + x2 < 0;
                     if (swap) {  x1 = -x1;  x2 = -x2;  }
                     BA.Sort (ref x1, ref x2);
                     if (!(x1 > maxDist))
                     {
                        bool foul = false;
                        if (swap)
                        {
                           foreach (var p in mFoul)
                           {
                              if ((p.Y < pt.Y + 0.001) || (p.X > pt.X - 0.001))
                                 continue;
                              foul = true; break;
                           }
                        }
                        else
                        {
                           foreach (var p in mFoul)
                           {
                              if ((p.Y < pt.Y + 0.001) || (p.X < pt.X + 0.001))
                                 continue;
                              foul = true;  break;
                           }
                        }
                        bool isShort = (b1.Length < mShort) || (v1.Length < mShort);
                        if (!foul)
                           mSites.Add (new BGSite (swap, pt, EKind.Notch) { Short = isShort });
                     }
                  }
               }
            }
         }
      }

      /// <summary>
      /// Holds the drawing builder that AddPline writes into.
      /// </summary>
      struct DrawArgs
      {
         public DwgBuilder db;
      }

      /// <summary>
      /// Parses a polyline from text, moves it by shift, and adds it to the drawing in the given
      /// colour.
      /// </summary>
      static void AddPline (string pline, Point2 shift, Color32 color, ref DrawArgs a)
      {
         a.db.Add (new Pline (pline).Move (shift.X, shift.Y), color);
      }

      /// <summary>
      /// Wall-notch sites at a floor's X and a wall stub's Y. The floor must start at most 80 above
      /// the stub and reach at least 2 above it. The stub must lie close to the floor on the
      /// gauging side, and no foul point may sit above pt on the open side.
      /// </summary>
      void GatherWallSites()
      {
         double minWid = 80;     // Floor must start within this height above the wall ...
         double minOvr = 2;      // ... and reach at least this far above it
         double wallDX = 4;      // Max X offset of the wall towards the gauging side
         double wallDY = 20.5;   // Max X offset of the wall away from the gauging side
         for (int i = mFloors.Count - 1; i >= 0; i--)
         {
            var floor1 = mFloors[i];
            for (int j = mWalls.Count - 1; j >= 0; j--)
            {
               var wall1 = mWalls[j];
               var pt = new Point2 (floor1.A.X, wall1.A.Y);
               double min = Math.Min (floor1.A.Y, floor1.B.Y);
               double max = Math.Max (floor1.A.Y, floor1.B.Y);
               if ((min > pt.Y + minWid) || max < pt.Y + minOvr)
                  continue;
               // A floor running from high to low Y has its normal along +X; it becomes a
               // left-gauge site, with the wall allowed up to 20.5 to its left and 4 to its right.
               bool down = floor1.A.Y > floor1.B.Y;
               double x = (wall1.A.X + wall1.B.X) / 2;
               if (down)
               {
                  if (x < pt.X - wallDY)
                     continue;
                  if (x > pt.X + wallDX)
                     continue;
               }
               else
               {
                  if (x < pt.X - wallDX)
                     continue;
                  if (x > pt.X + wallDY)
                     continue;
               }
               
               bool foul = false;
               if (down)
               {
                  foreach (var p in mFoul)
                  {
                     if ((p.Y < pt.Y + 0.001) || (p.X > pt.X - 0.001))
                        continue;
                     foul = true; break;
                  }
               }
               else
               {
                  foreach (var p in mFoul)
                  {
                     if ((p.Y < pt.Y + 0.001) || (p.X < pt.X + 0.001))
                        continue;
                     foul = true;  break;
                  }
               }

               if (!foul)
                  mSites.Add (new BGSite (down, pt, EKind.Notch) { Short = floor1.Length < mShort });
            }
         }
      }

      /// <summary>
      /// Pairs each left site with each right site, both within 200 of the top. They must be of
      /// matching kind, the right site at least the minimum X gap further right, and the two within
      /// the maximum Y offset. The pairs are then sorted, and adjacent pairs with equal points are
      /// dropped.
      /// </summary>
      void GatherSitePairs (FoldSection section)
      {
         double maxY = mMC.BGMaxOffsetY + 0.001;   // max Y diff
         double minX = mMC.BGMinDistX - 0.001;     // min X offset
         bool extruded = mTech.Model.IsExtrudedF;
         var zbwCarriers = mTech.ZBWCarriers;

         var secs = mTech.UnskippedSections;
         // Name prefixes of the first and last unskipped sections and of this section switch on
         // extruded ranking; rotary then switches it off, and T7020 switches it back on.
         if (!mTech.Rotary && secs[0].Name.StartsWith ("C") && secs[secs.Count - 1].Name.StartsWith ("L") && section.Name.StartsWith ("C"))
            extruded = true;

         if (mTech.Rotary)
            extruded = false;

         if (mTech.FMachine.Kind == FoldMachine.EKind.T7020)
            extruded = true;

         for (int i = 0; i < mSites.Count; i++)
         {
            var bg1 = mSites[i];
            if (!bg1.Left || (bg1.Pt.Y < mBound.YMax - 200))
               continue;
            for (int j = 0; j < mSites.Count; j++)
            {
               var bg2 = mSites[j];
               if (bg2.Left || (bg2.Pt.Y < mBound.YMax - 200))
                  continue;
               // Pairs must be of the same kind; a Tangent site pairs only with a Finger site
               bool match = bg1.Kind == bg2.Kind && bg1.Kind != EKind.Tangent;
               if (bg1.Kind == EKind.Tangent && bg2.Kind == EKind.Finger)
                  match = true;
               if (bg2.Kind == EKind.Tangent && bg1.Kind == EKind.Finger)
                  match = true;
               if (!match)
                  continue;
               if (bg2.Pt.X < bg1.Pt.X + minX)    // X offset must be met
                  continue;
               double dY = Math.Abs (bg1.Pt.Y - bg2.Pt.Y);
               if (dY > maxY)     // Y offset exceeded
                  continue;
               BGSitePair site = new BGSitePair() 
               { LKind = bg1.Kind, RKind = bg2.Kind, PtL = bg1.Pt, PtR = bg2.Pt, TooDeep = bg1.Pt.Y < mYLastBend + 5 || bg2.Pt.Y < mYLastBend + 5,  
                 YRetract = Math.Max (bg1.YRetract, bg2.YRetract), Extruded = extruded, Short = bg1.Short | bg2.Short, GripSpaceLimited = section.IsGripperSpaceLimited,
                 NoSlack = bg1.NoSlack | bg2.NoSlack | bg1.SameArc | bg2.SameArc, CollisionInY = bg1.CollisionInY | bg2.CollisionInY
               };
               if (site.LKind == EKind.Tangent)
                  site.LKind = EKind.Finger;
               if (site.RKind == EKind.Tangent)
                  site.RKind = EKind.Finger;
               // A gauge point past a ZBW carrier's position, measured in from that side of the
               // outline, marks the pair as a ZBW crash.
               if (zbwCarriers[0].Installed && (bg1.Pt.X > mBound.XMin + zbwCarriers[0].Position))
                  site.ZBWCrash = true;
               if (zbwCarriers[1].Installed && (bg2.Pt.X < mBound.XMax - zbwCarriers[1].Position))
                  site.ZBWCrash = true;
               if (site.TooDeep)
               {
                  // Example: last bend at 100 and sites at Y 98 and 102 give TooDeep, with a grip
                  // shift of max(2, -2) + 5 = 7.
                  site.AdjustGripYForGauging = (float)Math.Max (mYLastBend - bg1.Pt.Y, mYLastBend - bg2.Pt.Y) + 5;
               }
               mPairs.Add (site);
            }
         }
         mPairs.Sort();

         // Walks backwards, so removing an item does not skip one. Only neighbours after sorting
         // are compared, and the better-ranked copy is kept.
         for (int i = mPairs.Count - 1; i >= 1; i--)
         {
            var pair1 = mPairs[i-1];
            var pair2 = mPairs[i];
            if (pair1.PtL.EQ (pair2.PtL) && pair1.PtR.EQ (pair2.PtR))
               mPairs.RemoveAt (i);
         }
      }

      /// <summary>
      /// Removes sites whose X lies outside their own gauge's stroke. The loop runs backwards so
      /// that RemoveAt does not skip items.
      /// </summary>
      void RemoveOutOfStrokeSites()
      {
         for (int i = mSites.Count - 1; i >= 0; i--)
         {
            var site = mSites[i];
            var span = site.Left ? mBG1Stroke : mBG2Stroke;
            if (!span.Contains (site.Pt.X))
               mSites.RemoveAt (i);
         }
      }

   }
}
