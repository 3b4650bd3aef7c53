using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using static System.Math;

namespace Flux
{
   public abstract class TraceCut : LaserPathCut
   {
      #region Types

      /// <summary>The order of the cuts matter. The trace data encapsulates the ordering
      /// in itself (inside of an Entity, you always point to a TraceData in an array of TDs,
      /// but you must cycle through the TraceDatas in order if you are doing a multimode cut</summary>
      public class TraceData
      {
         public readonly Pline Profile;                // Full (kerf offset) profile that is travelled
         public readonly Pline AppProfile;             // Approach polyline
         public readonly Pline EscProfile;             // Escape polyline
         public readonly float StartLie, EndLie;
         public readonly float EscLie;
         public readonly CornerData[] CDs;
         public readonly BevelNode[] BevelNodes;
         public readonly bool IsAppConstrained;        // When AppType is a corner, this holds true/false
         public readonly Sheaf.EAppType AppType;       // to indicate constrained/unconstrained
         public readonly bool PieSlugout = false;      // Circle cut with a pie-shaped slug-out
         public readonly float CutAngle;               // Angle off of cut axis (Zero for Normal TraceData)
         public TraceData(Pline profile,
            List<CornerData> cds, IEnumerable<BevelNode> bns, float cutAngle = 0)
         {
            Profile = profile;
            Profile.Freeze();
            StartLie = 0;
            // With no approach the whole profile is cut: the end and escape lies sit at the
            // profile's last node index.
            EndLie = EscLie = profile.Count;
            AppType = Sheaf.EAppType.Zero;
            CDs = [.. cds];
            BevelNodes = bns != null ? bns.ToArray() : null;
            CutAngle = cutAngle;
         }
         public TraceData(Pline fullProfile, float startLie, Pline app, Sheaf.EAppType appT,
                          List<CornerData> cds, float cutAngle = 0)
         {
            Profile = fullProfile.Freeze();
            AppProfile = app?.Freeze();
            // No escape: end, escape and start coincide, so the cut closes where it began.
            StartLie = EndLie = EscLie = startLie;
            AppType = appT;
            CDs = [.. cds];
            CutAngle = cutAngle;
         }
         public TraceData(Pline fullProfile, float startLie, Pline app, Sheaf.EAppType appT,
                 float endLie, float escLie, Pline esc,
                 IEnumerable<CornerData> cds,
                 IEnumerable<BevelNode> bns, bool isAppConstrained, float cutAngle = 0)
         {
            Profile = fullProfile.Freeze();
            AppProfile = app?.Freeze();
            EscProfile = esc?.Freeze();
            StartLie = startLie;
            EndLie = endLie;
            EscLie = escLie;
            IsAppConstrained = isAppConstrained;
            AppType = appT;
            CDs = cds != null ? cds.ToArray() : null;
            BevelNodes = bns != null ? bns.ToArray() : null;
            CutAngle = cutAngle;
         }

         /// <summary>Special case for a circle cut with PieSlugout=true: the profile runs from the
         /// center to the circle, around it and through a pie-shaped slug-out.</summary>
         public TraceData(Segment circle, float startLie, float pieAngleInDeg, bool clockwise, float kerfWidth)
         {
            StartLie = EscLie = EndLie = startLie;
            AppType = Sheaf.EAppType.Normal;
            PieSlugout = true;
            CDs = [];

            // The pie path runs center, arc to the start anchor, around to the pie angle, then a
            // small notch (1.25 along the arc, with a 2.5 step out) back to the anchor, so the
            // slug can fall out.
            var sign = clockwise ? 1 : -1;
            var ptStartAnchor = circle.GetPointAt(startLie);
            var ptPie = ptStartAnchor.Rotate(circle.Center, sign * pieAngleInDeg.D2R());
            var ptPie2 = ptPie.Rotate(circle.Center, sign * 1.25 / circle.Radius);
            var ptA = circle.Center.Rotate(ptPie, sign * kerfWidth * 0.5 / circle.Radius);
            var ptb = ptPie2.RadialMove(2.5, circle.Center.AngleTo(ptPie2) + sign * Consts._PiBy2);
            AppProfile = Pline.MakeLine(circle.Center, ptStartAnchor).Freeze();
            Profile = new Pline();
            Profile.Add(circle.Center).Add(ptStartAnchor, circle.Center, !clockwise).Add(ptPie).Add(ptA).Add(ptb).Add(ptPie2, circle.Center, !clockwise).Add(ptStartAnchor);
            Profile.Freeze();
         }
         private TraceData(TraceData o) : this(o.Profile, o.StartLie, o.AppProfile, o.AppType,
                                               o.EndLie, o.EscLie, o.EscProfile, o.CDs, o.BevelNodes, o.IsAppConstrained, o.CutAngle)
         {
            PieSlugout = o.PieSlugout;
         }
         /// <summary>Default constructor. Don't remove. This is used by serialization (Postload)</summary>
         private TraceData() { }     // don't remove!!
         public TraceData Clone() => new TraceData(this);
         /// <summary>
         /// Passing null CDs marks the trace for RecomputeProfile on the next TD call.
         /// </summary>
         public TraceData DropCornerData() => new TraceData(Profile, StartLie, AppProfile, AppType,
                                               EndLie, EscLie, EscProfile, null, BevelNodes?.ToArray(), IsAppConstrained, CutAngle);
         public TraceData UpdateProfile(Pline profile, List<CornerData> cds, List<BevelNode> bns)
                  => new TraceData(profile, StartLie, AppProfile, AppType,
                                   EndLie, EscLie, EscProfile,
                                   cds, bns, IsAppConstrained, CutAngle);
      }

      /// <summary>A check to see if the profile section at the node would fit the bevel, or if it would crash through
      /// the kerf section of the inset profile. The calculator will use the angle to limit the bevel distance from the corner,
      /// and will record the new bevel distance. If this distance is greater than the precalculated BevelInLine distance,
      /// the "corner-ness" of the node is overlooked. Note that "node radius" inside pline becomes obsolete with this scheme.</summary>
      public readonly struct BevelNode
      {
         public readonly short TraceNode;
         public readonly float NewBevelAngle;
         public BevelNode(short traceNode, float bevelAngle)
         {
            TraceNode = traceNode;
            NewBevelAngle = bevelAngle;
         }
      }
      #endregion

      private const double sine50 = 0.766044443118978;
      private const double cosine50 = 0.6427876096865394;
      private const double tan50 = 1.19175359259421;

      public TraceCut(E2Pline ep, CutConfig config) : base(ep, config)
      {
      }

      protected TraceCut()
      {
      }

      protected void OnPostload(Dictionary<string, object> data)
      {
         if (data != null && data.TryGetValue("Trace", out var obj) && obj is TraceData td)
            mTraces = [td];
      }

      private LaserCondition _PC;

      protected TraceData[] mTraces;

      /// <summary>Every LaserCut should implement the MakeTrace function.</summary>
      protected abstract TraceData[] MakeTrace();
      protected virtual void RecomputeProfile()
      {
      }

      public override void AccumulateEst(EstAccumulator eacc)
      {
         if (!eacc.Atom.CutOnly && PierceCondition != null)
         {
            eacc.Est[PierceCondition.IsMarking ? EST.MarkPierces : EST.Pierces]++;
            eacc.Est.AccumulateTime(PierceCondition.IsMarking ? EST.MarkPierceTime : EST.PierceTime, PierceCondition.PierceTime);
         }
         if (!eacc.Atom.PierceOnly && CC != null)
         {
            foreach (var td in TDsReal)
               eacc.Est.AccumulateTime(EST.CutTime, eacc.Dyn.ComputeCuttingTime(td.Profile.Clone().Xform(eacc.Atom.Xfm), CC));
            // Perimeter is scaled by 1000 and truncated to an int, so lengths add up in
            // thousandths. Only closed contours add to the outer or inner totals.
            int length = (int)(TracesReal.Sum(a => a.Perimeter) * 1000);
            eacc.Est[CC.IsMarking ? EST.MarkLength : CC.IsVaporize ? EST.VaporizeLength : EST.CutLength] += length;
            if (EntityPline.Pline.IsClosed)
               eacc.Est[EntityPline.Pline.IsOuter ? EST.OuterCutLength : EST.InnerCutLength] += length;
         }
      }

      public override double CutLength => TracesReal.Sum(a => a.Perimeter);

      public override void Dirty()
      {
         mTraces = null;
         mFlags &= ~ESFlags.AlongOwnerComputed;
         PFire(EProp.Traces);
         PFire(EProp.Bound);
      }

      public override IEnumerable<(Pline, NestContour.EType)> GetNestingPlines()
      {
         float dwgPartGap = Entity.Dwg.Owner.Info.PartGap;
         // The drawing's part gap overrides the nest setting only under the experimental flag and
         // when positive, less 1. If the gap is wider than approach plus no-pierce zone, leads
         // never reach a neighbor and none are reported.
         double partGap = (Experimental.DiffPartGap && dwgPartGap > 0 ? dwgPartGap : Config.Settings.Layout.Nest.PartGap) - 1;
         double noPierceZone = Settings.NoPierceZone;
         double appLen = Settings.AppLength;
         if (partGap > appLen + noPierceZone - 1e-6)
            yield break;
         foreach (var td in TDsReal)
         {
            if (td.AppProfile != null)
               yield return (td.AppProfile, NestContour.EType.Approach);
            if (td.EscProfile != null)
               yield return (td.EscProfile, NestContour.EType.Approach);
         }
      }

      public override IEnumerable<(Pline, EContourType)> GetToolingPlines()
      {
         foreach (var td in TDsReal)
         {
            var profile = td.Profile;
            if (td.AppProfile != null)
            {
               // Approach and escape make up the first and last nodes of the full profile; they
               // are sliced off so only the kerf trace is reported as tooling.
               profile = profile.Slice(td.AppProfile.Count, profile.Count, false, true);
               yield return (td.AppProfile, EContourType.Approach);
            }
            if (td.EscProfile != null)
            {
               profile = profile.Slice(0, profile.Count - td.EscProfile.Count, false, true);
               yield return (td.EscProfile, EContourType.Escape);
            }
            yield return (profile, EContourType.LaserTooling);
         }
      }

      /// <summary>
      /// Labels just past the approach: 0.75 into the first node after it, or at 0 when there is no
      /// approach.
      /// </summary>
      public override Point2 LabelPoint => TD0.Profile.GetPointAt(TD0.AppProfile?.Count + 0.75 ?? 0);

      public override void OnSheafModified(SH name)
      {
         base.OnSheafModified(name);
         switch (name)
         {
            case SH.InnerCCW:
            case SH.OuterCCW:
               // The cut direction only affects closed contours. Open ones use BackCutOpenPlines
               // instead.
               if (EntityPline.Pline.IsClosed)
                  Dirty();
               break;
            case SH.AppLength:
            case SH.AppRadius:
            case SH.AppAngle:
            case SH.EscLength:
            case SH.EscRadius:
            case SH.EscAngle:
            case SH.WirejointWidth:
            case SH.ApproachTypes:
            case SH.NoPierceZone:
            case SH.MinDistFromAppBaseToCorner:
            case SH.ApproachOverCenter:
            case SH.EscapeOn:
            case SH.MicrojointType:
               Dirty();
               break;
            case SH.Pierce:
               if (EntityPline.Pline.IsClosed)
               {
                  // The cached pierce condition is cleared so PierceCondition looks it up again
                  // with the new setting.
                  _PC = null;
                  Dirty();
               }
               break;
            case SH.OpenContourPierce:
               if (EntityPline.Pline.IsOpen)
               {
                  _PC = null;
                  Dirty();
               }
               break;
            case SH.ChooseCCBy:
               // Only the condition choice is reset; the geometry stays valid.
               CCId = -1;
               break;
            case SH.BackCutOpenPlines:
               if (EntityPline.Pline.IsOpen)
                  Dirty();
               break;
            // Moves only the start measurement point, so properties are refreshed without
            // rebuilding traces.
            case SH.SliceMeasureDist:
               if (StartsOnSheetEdge)
               {
                  PFire(EProp.Settings);
                  PFire(EProp.Bound);
               }
               break;
            case SH.SliceOvertravel:
               if (EndsOnSheetEdge)
                  Dirty();
               break;
            case SH.ReducedApp:
            case SH.DwellAfterApproach:
            case SH.PreCutLength:
               PFire(EProp.Settings);
               break;
         }
      }

      /// <summary>
      /// Reversing direction also swaps which end lies on the sheet edge. Reports true even when
      /// really is false.
      /// </summary>
      public override bool Flip(bool really)
      {
         if (really)
         {
            if (EntityPline.Pline.IsClosed)
            {
               if (EntityPline.Pline.IsOuter)
                  Settings.OuterCCW = !Settings.OuterCCW;
               else
                  Settings.InnerCCW = !Settings.InnerCCW;
            }
            else
               Settings.BackCutOpenPlines = !Settings.BackCutOpenPlines;

            // The swap is collected first so that clearing both flags does not lose either value.
            ESFlags swapped = 0;
            if (Flags.HasFlag(ESFlags.StartOnSheetEdge))
               swapped |= ESFlags.EndOnSheetEdge;
            if (Flags.HasFlag(ESFlags.EndOnSheetEdge))
               swapped |= ESFlags.StartOnSheetEdge;
            if (swapped != 0)
            {
               Flags &= ~(ESFlags.StartOnSheetEdge | ESFlags.EndOnSheetEdge);
               Flags |= swapped;
            }
         }
         return true;
      }

      /// <summary>Interpret the given Worldspace app/esc point. Return null
      /// if it cannot generate an explicit approach. The implicit approach
      /// consists of n=0 at the start lie. The interpreted approach must
      /// deliver the StartLie in AppPt[0] ***and*** the start of the fullProfile
      /// is exactly at that point.</summary>
      protected static Pline MakeApproach(double fLie, Pline pline, Sheaf.EAppType appType,
                                          bool clockwise, double appLength, double appRadius,
                                          double appAngle, bool iProvideForEscape)
      {
         // fLie is split into a segment index n and a local parameter in [0,1). A remainder that
         // equals 1 within tolerance rolls over to the next node, for example 2.9999999 becomes
         // segment 3 at 0. An index past the end wraps, so on a 4-segment pline n = 4 becomes 0.
         Pline app = null;
         int n = (int)fLie;
         fLie -= n; // local parameter
         if (fLie.EQ(1))
         {
            fLie = 0;
            ++n;     // the fractional portion is too small: make the local seg n 0
         }
         if (n >= pline.Count)
         {
            n %= pline.Count;
         }

         Segment seg = pline[n];   // the local Segment of the Profile with the applied StartLie

         switch (appType)
         {
            // A corner approach needs the start exactly on a node; a fractional lie gives null.
            case Sheaf.EAppType.Corner:
               if (!fLie.IsZero()) return null;
               if (IsConstrainedCorner(pline, n))
               {
                  // The approach line bisects the outside of the corner. With a 90 degree turn,
                  // (PI - PI/2)/2 = 45 degrees. When an escape also has to fit, the approach takes
                  // 2/3 of the gap instead of 1/2, and MakeEscape takes 1/3, so the two leave the
                  // corner at different angles.
                  double dSign = clockwise ? -1 : 1;
                  double fSlopeOff = clockwise ? pline[n].GetSlopeAt(0) + Consts._Pi
                                              : pline[(n - 1 + pline.Count) % pline.Count].GetSlopeAt(1);
                  double theR = pline.GetTurnAngle(n) * dSign;
                  double theSlope = iProvideForEscape ? fSlopeOff + theR + Sign(theR) * (Consts._Pi - Abs(theR)) * 2.0 / 3.0
                                                      : fSlopeOff + theR + (Sign(theR) * (Consts._Pi - Abs(theR)) / 2.0);
                  app = Pline.MakeLine(seg.A.RadialMove(appLength, theSlope), seg.A);
               }
               else
               {     // This corner approach is unconstrained. Degenerate to a Normal approach.
                  if (clockwise)
                     app = MakeNormalApp(pline[(n - 1 + pline.Count) % pline.Count], 1, pline, clockwise, appLength, appRadius, appAngle);
                  else
                     app = MakeNormalApp(seg, 0, pline, clockwise, appLength, appRadius, appAngle);
               }
               break;
            case Sheaf.EAppType.Normal:
            case Sheaf.EAppType.NormalRadius:
            // A normal approach at an exact node of a non-circle is refused (null); only a circle
            // may start at lie 0.
            case Sheaf.EAppType.Dimple:     // must pass rad=0
               if (fLie.IsZero() && !pline.IsCircle) return null;
               // NormalRadius with a zero radius yields no approach rather than falling back to a
               // straight line.
               if (appType == Sheaf.EAppType.NormalRadius && appRadius.IsZero()) return null;
               app = MakeNormalApp(seg, fLie, pline, clockwise, appLength,
                                          appType == Sheaf.EAppType.NormalRadius ? appRadius : 0, appAngle); // Only NormalRadius uses an arc approach
               break;
            case Sheaf.EAppType.Tangent:
               // A tangent approach must start on a node and is never used on a circle.
               if (!fLie.IsZero() || pline.IsCircle)
                  return null;
               {
                  double dTurnAngle = pline.GetTurnAngle(n);
                  // 0.7853971633974483 is PI/4. Outer corners turning less than that, and inner
                  // corners turning more than -PI/4, are refused, as is a full reversal of PI.
                  if (pline.IsOuter && dTurnAngle < 0.7853971633974483)      // If outer test for concavity is: < PI/4, if inner test for convexity is > -PI/4
                     return null;
                  else if (!pline.IsOuter && dTurnAngle > -0.7853971633974483)
                     return null;
                  if (Abs(dTurnAngle).EQ(Consts._Pi))
                     return null;
                  // The approach runs backwards along the incoming tangent, that is the previous
                  // segment for clockwise cuts and the node's own segment otherwise, so the
                  // lead-in is collinear with the path.
                  double dSignFix = clockwise ? pline[(n - 1 + pline.Count) % pline.Count].GetSlopeAt(1) + Consts._Pi : pline[n].GetSlopeAt(0);
                  var ptStart = seg.A.RadialMove(appLength * -1, dSignFix); // Go the length along the previous slope
                  app = Pline.MakeLine(ptStart, seg.A);
               }
               break;
            case Sheaf.EAppType.Zero:              // Most simple possible approach - a point. Has uses in general algorithm.
               app = new Pline().Add(seg.GetPointAt(fLie));
               // A Zero approach is a single point at the start lie. The doc comment relies on
               // this as the implicit approach.
               break;
         }
         return app;
      }

      /// <summary>Pass the StartLie as fLie. Returns a straight or arc approach ending at the start point,
      /// or null if the arc center falls on the wrong side of the profile.</summary>
      internal static Pline MakeNormalApp(Segment seg, double fLie, Pline pline,
                                               bool clockwise, double appLength, double appRadius, double appAngle)
      {
         double dSlope = seg.GetSlopeAt(fLie);
         // dSignB picks the scrap side: the arc center goes outward from an outer profile and
         // inward from an inner one.
         double dSignB = pline.IsOuter ? -1 : 1;
         double dSign = clockwise ? -1 : 1;
         var ptStart = seg.GetPointAt(fLie);
         if (!appRadius.IsZero())
         {
            // Steps appRadius off the profile perpendicular to the slope, then pivots by appAngle
            // to find the arc center. With appAngle 90 the arc spans a quarter turn from the
            // radial point.
            double dTheSlopeAngle = dSlope + dSignB * Consts._PiBy2;
            Point2 ptR = ptStart.RadialMove(appRadius, dTheSlopeAngle);
            dTheSlopeAngle += Consts._Pi - dSignB * dSign * DoubleExtensions.D2R(appAngle);
            Point2 ptCenter = ptR.RadialMove(appRadius, dTheSlopeAngle);
            // Rejects any arc center on the part side. An inner circle only needs the radius below
            // half its width (within 1e-6), so the arc fits inside the hole.
            if (!pline.IsOuter)
            {
               if (pline.IsCircle)
               {
                  if (appRadius > (pline.Bound.Width * 0.5 - 1E-06))
                  {
                     return null;
                  }
               }
               else if (pline.Contains(ptCenter) != 1)
               {
                  return null;
               }
            }
            else if (pline.Contains(ptCenter) == 1)
            {
               return null;
            }
            dTheSlopeAngle -= dSignB * dSign * Consts._PiBy2;
            Point2 approach1 = Point2.Nil;
            // The straight run before the arc is added only when appLength exceeds the radius by
            // more than 0.001. Otherwise the approach is the arc alone, starting at ptCenter.
            if (appLength > appRadius + 0.001)
               approach1 = ptCenter.RadialMove(appLength - appRadius, dTheSlopeAngle);
            var app = new Pline();
            if (!approach1.IsNil)
               app.Add(approach1);
            app.Add(ptCenter, ptR, pline.IsOuter == clockwise);
            app.Add(ptStart);
            return app;
         }
         else
         {
            // Straight approach: points backwards along the cut direction (PI is added for CCW),
            // tilted toward the scrap side by appAngle.
            double dSlopeAdj = dSlope + (clockwise ? 0 : Consts._Pi) - DoubleExtensions.D2R(appAngle) * dSignB * dSign;
            var ptApproach = ptStart.RadialMove(appLength, dSlopeAdj);
            return Pline.MakeLine(ptApproach, ptStart);
         }
      }
      /// <summary>
      /// The value is the length of the tangent from a circle of radius appRadius+wjw+halfKerf to
      /// one of radius appRadius-halfKerf: sqrt((r+w+k)^2 - (r-k)^2). For example r=2, w=1, k=0.1
      /// gives sqrt(9.61-3.61), about 2.45.
      /// </summary>
      protected static double GetWirejointProjection(double wjw, double appRadius, double halfKerfWidth)
      {
         if (wjw < 1E-6)   // OK, 1E-6  is STILL a rough estimate as to whether 
            return 0;      // the tangent point offsets "overwhelm" the double's mantissa.
                           // but it's pretty close...
         return Sqrt(((appRadius + wjw) + halfKerfWidth) * ((appRadius + wjw) + halfKerfWidth) - (appRadius - halfKerfWidth) * (appRadius - halfKerfWidth));
      }
      /// <summary>
      /// Takes the smaller of two estimates of how far along the profile the dimple reaches; the
      /// angles 25, 40 and 50 degrees match the 50-degree mouth used in MakeDimpleEsc.
      /// </summary>
      protected static double GetDimpleWirejointProjection(double wjw, double appRadius, double halfKerfWidth)
      {
         double firstMethod = (appRadius + wjw) * Tan(25.D2R())
                              + (halfKerfWidth * 2) / Sin(50.D2R())
                              + wjw * Tan(40.D2R());
         double secondMethod = Sqrt(Pow(halfKerfWidth + wjw + appRadius, 2) - Pow(appRadius - halfKerfWidth * Sin(40.D2R()), 2))
                              + halfKerfWidth * Cos(40.D2R());
         return Min(firstMethod, secondMethod);
      }

      /// <summary>
      /// Piecewise dimple depth by thickness band. Up to 1: 0.06*wjw+0.58, so wjw=1 gives 0.64. Up
      /// to 3: clamped to the range 0.6 to 1.7. Above 3: 1.2, then 0.82*wjw+0.04, then 2.4. The
      /// 0.000001 offsets make the boundary values count as the lower band.
      /// </summary>
      internal static double GetDimpleDepth(double matThickness, double wjw)
      {
         if (matThickness < 1.000001)
            return 0.06 * wjw + 0.58;
         else if (matThickness < 3.000001)
         {
            if (wjw < 0.700001)
               return 0.6;
            else if (wjw < 2.7000010000000003)
               return 0.06 * wjw + 0.58;
            return 1.7;
         }
         else
         {
            if (wjw < 1.500001)
               return 1.2;
            else if (wjw < 2.7000010000000003)
               return 0.82 * wjw + 0.04;
            return 2.4;
         }
      }

      #region MakeDimpleApp

      internal static Pline MakeDimpleApp(double fLie, Pline pline, bool clockwise, double appLength,
                                          double transitionR, double depth, double mjWidth)
      {
         var seg = pline[(int)fLie];
         fLie -= (int)fLie; // local parameter
         // A dimple must sit strictly inside a segment; at a node (lie 0 or 1) no dimple is made.
         if (fLie.IsZero() || fLie.EQ(1)) return null;

         if (seg.IsCurved)                            // Make the arc dimple
         {
            // The arc must be at least as large as both the depth and the transition radius, or
            // the dimple would cross the arc center.
            if (seg.Radius < Max(depth, transitionR)) return null;
            // The local direction is flipped for clockwise arcs so that both branches below work
            // in the arc's own CCW sense.
            var lclClock = clockwise ^ !seg.IsCCW;
            // INSIDE means the arc bulges toward the scrap side, so the dimple is offset at Radius
            // - transitionR. OUTSIDE offsets at Radius + transitionR.
            if (pline.IsOuter ^ !seg.IsCCW)
            {                   // INSIDE
               var ptStart = seg.GetPointAt(fLie);
               var fAngle = ptStart.AngleTo(seg.Center);
               var fDeg = 60.D2R() * (lclClock ? +1 : -1);                  // scale changes based on direction
               var ptR = ptStart.RadialMove(depth, fAngle);                 // The tool inside ptR
               var ptToParallel = ptR.RadialMove(transitionR, fAngle + Consts._Pi);
               var ptStartParallel = ptR.Rotate(ptToParallel, fDeg);        // The right transition point
               var fAngleOfParallel = ptToParallel.AngleTo(ptStartParallel);
               var fAngle2 = fAngleOfParallel + Consts._PiBy2 * Sign(fDeg);         // ninety degrees off angle of parallel (arc would start here)
               var ptOnFirstParallel = ptStartParallel.RadialMove(1, fAngle2);
               var ptI = ptToParallel.AngleTo(ptStartParallel);                    // angle of the parallel curve
               var ptOnParallel = ptStartParallel.RadialMove(transitionR, ptI);
               if (!Geo.CircleXLine(seg.Center, seg.Radius - transitionR,
                                   ptOnParallel,
                                   ptOnFirstParallel.RadialMove(transitionR, ptI), out Point2[] pts)) // Find where the parallel line touches the offset radius of our target
                  return null;
               // A line-circle intersection has up to two hits; the hit nearer the parallel line's
               // start is the mouth side.
               var ptStartArc = pts.MinBy(a => a.DistToSq(ptOnParallel));
               var ptEndArc = ptStartArc.RadialMove(transitionR, ptI + Consts._Pi);                      // The side lower start of the side parallel transition
               var ptEndParallel = ptStartArc.RadialMove(transitionR, seg.Center.AngleTo(ptStartArc));   // The end that creates the side mouth
               var ptStartAngle = ptR.Rotate(ptToParallel, lclClock ? -Consts._PiBy2 : Consts._PiBy2);
               var ptAppStart = ptStartAngle.RadialMove(appLength - transitionR, seg.Center.AngleTo(ptStartAngle));          // Starting point
               // On a partial arc the dimple footprint, taken as 2.6 times its angular half-width
               // plus the microjoint, must fit within the arc's span from fLie. A full circle
               // always fits.
               if (!seg.IsCircle)
               {
                  var deg = Abs(Geo.NormalizeAngle(seg.Center.AngleTo(ptEndParallel) - seg.Center.AngleTo(ptStart)) * 2.6 + mjWidth / (seg.Radius - depth)) / seg.AngularSpan;

                  if (lclClock)
                  {
                     if (fLie + deg > 1)
                        return null;
                  }
                  else
                  {
                     if (fLie - deg < 0)
                        return null;
                  }
               }

               // The dimple is built at the start point and then rotated about the arc center, so
               // its side mouth, not its start, lands on the requested lie.
               return (new Pline().Add(ptAppStart).Add(ptStartAngle, ptToParallel, lclClock).Add(ptStartParallel).Add(
                  ptEndArc, ptStartArc, !lclClock).Add(ptEndParallel))
                  .Cleanup().Rotate(seg.Center, seg.Center.AngleTo(ptStart) - seg.Center.AngleTo(ptEndParallel));
            }
            else                                // OUTSIDE
            {
               var ptStart = seg.GetPointAt(fLie);
               var fAngle = seg.Center.AngleTo(ptStart);
               var fDeg = 60.D2R() * (lclClock ? -1 : +1);                  // scale changes based on direction
               var ptR = ptStart.RadialMove(depth, fAngle);                 // The tool inside ptR
               var ptToParallel = ptR.RadialMove(transitionR, fAngle + Consts._Pi);
               var ptStartParallel = ptR.Rotate(ptToParallel, fDeg);        // The right transition point
               var fAngleOfParallel = ptToParallel.AngleTo(ptStartParallel);
               var fAngle2 = fAngleOfParallel + Consts._PiBy2 * Sign(fDeg);         // ninety degrees off angle of parallel (arc would start here)
               var ptOnFirstParallel = ptStartParallel.RadialMove(1, fAngle2);

               var ptI = ptToParallel.AngleTo(ptStartParallel);                    // angle of the parallel curve
               var ptOnParallel = ptStartParallel.RadialMove(transitionR, ptI);
               if (!Geo.CircleXLine(seg.Center, seg.Radius + transitionR,
                                   ptOnParallel,
                                   ptOnFirstParallel.RadialMove(transitionR, ptI), out Point2[] pts)) // Find where the parallel line touches the offset radius of our target
                  return null;

               var ptStartArc = pts.MinBy(a => a.DistToSq(ptOnParallel));
               var ptEndArc = ptStartArc.RadialMove(transitionR, ptI + Consts._Pi);                      // The side lower start of the side parallel transition
               var ptEndParallel = ptStartArc.RadialMove(transitionR, ptStartArc.AngleTo(seg.Center));   // The end that creates the side mouth
               var ptStartAngle = ptR.Rotate(ptToParallel, lclClock ? Consts._PiBy2 : -Consts._PiBy2);
               var ptAppStart = ptStartAngle.RadialMove(appLength - transitionR, ptStartAngle.AngleTo(seg.Center));          // Starting point
               if (!seg.IsCircle)
               {
                  var deg = Abs(Geo.NormalizeAngle(seg.Center.AngleTo(ptEndParallel) - seg.Center.AngleTo(ptStart)) * 2.6 + mjWidth / (seg.Radius + depth)) / seg.AngularSpan;

                  if (!lclClock)
                  {
                     if (fLie + deg > 1)
                        return null;
                  }
                  else
                  {
                     if (fLie - deg < 0)
                        return null;
                  }
               }

               return (new Pline().Add(ptAppStart).Add(ptStartAngle, ptToParallel, !lclClock).Add(ptStartParallel).Add(
                  ptEndArc, ptStartArc, lclClock).Add(ptEndParallel))
                  .Cleanup().Rotate(seg.Center, seg.Center.AngleTo(ptStart) - seg.Center.AngleTo(ptEndParallel));
            }
         }
         else                                         // Make the line app
         {
            // Half-width of the straight dimple, using a 60-degree flank with the transition arc.
            // The footprint 2.6*halfH+mjWidth has to fit on the segment in the cut direction, or
            // no dimple is made.
            var halfH = (depth - transitionR) / Sqrt(3) + transitionR * Sqrt(3); // d/2, where hyp is r
            var fAngle = clockwise ? seg.Slope : seg.Slope + Consts._Pi;         // Slope of the line pointing to the rotation center
            var fAngle2 = pline.IsOuter ? seg.Slope + Consts._PiBy2 : seg.Slope - Consts._PiBy2;        // The angle that the transition goes down (inside the part)
            var iBig = (pline.IsOuter ^ !clockwise) ? +1 : -1;
            var fForwardDistance = (2.6 * halfH + mjWidth);
            var fMove = fForwardDistance / seg.Length;
            if (clockwise)
            {
               if (fLie + fMove > 1)
               {
                  return null;
               }
            }
            else
            {
               if (fLie - fMove < 0)
               {
                  return null;
               }
            }
            var ptStart = seg.GetPointAt(fLie);
            var ptStartAngle = ptStart.RadialMove(transitionR, fAngle2);
            var ptStartAngle2 = ptStart.Rotate(ptStartAngle, iBig * 60.D2R());               // On Arc of first transition
            var ptRMove = ptStart.RadialMove(halfH, fAngle);
            var ptRDivide = ptRMove.RadialMove(depth - transitionR, fAngle2);    //            This is a hack - centerR is the point of rotation
            var ptCenterR = ptRMove.RadialMove(depth, fAngle2);                  //
            var ptLineEndAngle2 = ptCenterR.Rotate(ptRDivide, iBig * 60.D2R());  // On the LINE
            var ptEndAngle2 = ptCenterR.Rotate(ptRDivide, 90.D2R() * Sign(iBig) * -1); // On the arc
            var ptFinalStart = ptEndAngle2.RadialMove(appLength - transitionR, fAngle2 + Consts._Pi);
            var app = new Pline();
            app.Add(ptFinalStart).Add(ptEndAngle2, ptRDivide, iBig > 0)
                 .Add(ptLineEndAngle2).Add(ptStartAngle2, ptStartAngle, (iBig < 0)).Add(ptStart);
            return app.Cleanup();
         }
      }
      #endregion
      #region MakeDimpleEsc
      internal static Pline MakeDimpleEsc(double fAppLie, Pline pline, bool clockwise,
                                          double transitionR, double depth, double mjwidth)
      {
         int n = (int)fAppLie;
         var seg = pline[n];
         fAppLie -= n; // local parameter
         if (seg.IsCurved)                            // Make the arc dimple
         {
            // A throwaway approach of length 10 with no microjoint is built only to locate the
            // dimple tool center, which is app[1].Center.
            var app = MakeDimpleApp(n + fAppLie, pline, clockwise, 10, transitionR, depth, 0); // Used to locate the dimple tool center
            if (app == null) return null;
            var ptRStart = app[1].Center;
            var fAngleR = seg.Center.AngleTo(ptRStart);
            var lclClock = clockwise ^ !seg.IsCCW;
            if (pline.IsOuter ^ !seg.IsCCW) // INSIDE
            {
               var ptR = seg.Center.RadialMove(seg.Radius - depth, fAngleR);
               // The escape starts mjwidth further around the arc, measured at the tool-center
               // radius, which leaves an uncut microjoint.
               var ptR2 = (mjwidth > 0) ? ptR.Rotate(seg.Center, mjwidth / (seg.Radius - depth) * (lclClock ? +1 : -1)) : ptR;
               fAngleR = seg.Center.AngleTo(ptR2);               // Radial angle
               var fAngle2 = fAngleR + 40.D2R() * (lclClock ? +1 : -1); // Parallel angle
               var fAngle3 = fAngle2 + (lclClock ? +Consts._PiBy2 : -Consts._PiBy2);     // Angle up the line CW, down the line CCW
               var ptParallelStart = ptR2.RadialMove(1, fAngle2);
               var ptParallelEnd = ptR2.RadialMove(transitionR, fAngle3);
               if (Geo.CircleXLine(seg.Center, seg.Radius - transitionR, ptParallelEnd,
                                     ptParallelStart.RadialMove(transitionR, fAngle3), out Point2[] pts1))
               {
                  var ptEnd = pts1.MinBy(a => a.DistToSq(ptParallelEnd));
                  var ptEnd2 = seg.Center.RadialMove(seg.Radius, seg.Center.AngleTo(ptEnd));
                  var ptEnd3 = ptEnd.RadialMove(transitionR, fAngle3 + Consts._Pi);
                  return (new Pline().Add(ptEnd2, ptEnd, !lclClock).Add(ptEnd3).Add(ptR2)).Cleanup();
               }
               return null;
            }
            else                                // OUTSIDE
            {
               var ptR = seg.Center.RadialMove(seg.Radius + depth, fAngleR);
               var ptR2 = (mjwidth > 0) ? ptR.Rotate(seg.Center, mjwidth / (seg.Radius + depth) * (lclClock ? +1 : -1)) : ptR;
               fAngleR = seg.Center.AngleTo(ptR2);               // Radial angle
               var fAngle2 = fAngleR + 140.D2R() * (lclClock ? +1 : -1); // Parallel angle
               var fAngle3 = fAngle2 + (lclClock ? -Consts._PiBy2 : +Consts._PiBy2);     // Angle up the line CW, down the line CCW
               var ptParallelStart = ptR2.RadialMove(1, fAngle2);
               var ptParallelEnd = ptR2.RadialMove(transitionR, fAngle3);
               if (Geo.CircleXLine(seg.Center, seg.Radius + transitionR, ptParallelEnd,
                                     ptParallelStart.RadialMove(transitionR, fAngle3), out Point2[] pts1))
               {
                  var ptEnd = pts1.MinBy(a => a.DistToSq(ptParallelEnd));
                  var ptEnd2 = seg.Center.RadialMove(seg.Radius, seg.Center.AngleTo(ptEnd));
                  var ptEnd3 = ptEnd.RadialMove(transitionR, fAngle3 + Consts._Pi);
                  return (new Pline().Add(ptEnd2, ptEnd, lclClock).Add(ptEnd3).Add(ptR2)).Cleanup();
               }
               // If the outside escape line misses the offset circle, it falls back to a line
               // tangent to the arc from the tool center.
               var fAngleOfTangent = Acos(seg.Radius / seg.Center.DistTo(ptR2));
               var ptOnSeg = seg.GetClosestPoint(ptR2);
               var ptAt = ptOnSeg.Rotate(seg.Center, fAngleOfTangent * (lclClock ? +1 : -1));
               return (new Pline().Add(ptAt).Add(ptR2));
            }
         }
         else                                         // Make the line end
         {
            // farOut reuses the halfH formula from MakeDimpleApp plus the microjoint width, so the
            // escape starts where the approach dimple left off, past the joint.
            var farOut = (depth - transitionR) / Sqrt(3) + transitionR * Sqrt(3) + mjwidth; // d/2, where hyp is r
            // The 50-degree constants set where the mouth arc starts, measured back along the line
            // from the tool position.
            var fromMouthHyp = (depth - transitionR + transitionR * cosine50) / tan50 + transitionR * sine50; // Distance from mouth
            var fAngle = clockwise ? seg.Slope : seg.Slope + Consts._Pi;         // Slope of the line pointing to the rotation center
            var fAngle2 = pline.IsOuter ? seg.Slope + Consts._PiBy2 : seg.Slope - Consts._PiBy2;        // The angle that the transition goes down (inside the part)
            var bInside = (pline.IsOuter ^ !clockwise);
            var ptStart = seg.GetPointAt(fAppLie);

            var ptRMove = ptStart.RadialMove(farOut, fAngle);            // Where the tool is when its parallel to the target line
            var ptRDown = ptRMove.RadialMove(depth, fAngle2);           // Create the parallel, go down
            var ptMouth = ptRMove.RadialMove(fromMouthHyp, fAngle);
            var ptArcCenter = ptMouth.RadialMove(transitionR, fAngle2);
            var ptEnd = ptMouth.Rotate(ptArcCenter, 50.D2R() * (bInside ? -1 : 1));
            var pline1 = new Pline();
            pline1.Add(ptMouth, ptArcCenter, !bInside).Add(ptEnd).Add(ptRDown);
            return pline1;
         }
      }
      #endregion
      /// <summary>Given the primary approach parameters detailed below,
      /// construct a secondary approach with either radial curve set back, or
      /// constrained corner radial extrapolation, or just a line on every thing else</summary>
      protected static Pline MakeEscape(Pline pline, double fLie, bool clockwise, double escLength, double escRadius, double escAngle)
      {
         int n = (int)fLie;
         fLie -= n; // local parameter
         if (fLie.EQ(1))
         {
            fLie = 0;
            ++n;     // the fractional portion is too small: make the n (pline node) index 0
         }
         if (n >= pline.Count)
         {
            n %= pline.Count;
         }
         var sSign = pline.IsOuter ? -1 : 1;
         var seSign = clockwise ? -1 : 1;
         // At a node the escape leaves the corner. A constrained corner splits it at 1/3 of the
         // outside gap, away from the approach's 1/2 or 2/3.
         if (fLie.IsZero())
         {
            var ptEnd = pline.GetNode(n);
            Segment seg;
            double fStartAngle;
            if (!clockwise)
            {
               seg = pline[(n - 1 + pline.Count) % pline.Count];
               fStartAngle = seg.GetSlopeAt(1);
            }
            else
            {
               seg = pline[n];
               fStartAngle = seg.GetSlopeAt(0) + Consts._Pi;
            }
            if (IsConstrainedCorner(pline, n))
            {
               var fDeg = pline.GetTurnAngle(n) * (seSign);
               var fDegAdj = fStartAngle + fDeg + Sign(fDeg) * (Consts._Pi - Abs(fDeg)) / 3;
               var ptEscape = ptEnd.RadialMove(escLength, fDegAdj);
               return Pline.MakeLine(ptEnd, ptEscape);
            }
            else if (escRadius.IsZero() || escAngle.IsZero())
            {     // Even if unconstrained, a corner can possess an angle in relation to its "body"
               var fTanAngle = fStartAngle + DoubleExtensions.D2R(escAngle) * sSign * seSign;
               var ptEscape = ptEnd.RadialMove(escLength, fTanAngle);
               return Pline.MakeLine(ptEnd, ptEscape);
            }
            else
            {     // Both radius and angle are set: arc escape
               var fRadialAngle = fStartAngle + Consts._PiBy2 * sSign * seSign;
               var ptRadial = ptEnd.RadialMove(escRadius, fRadialAngle);
               var ptCenter = ptEnd.Rotate(ptRadial, DoubleExtensions.D2R(escAngle) * sSign * seSign);
               var app = new Pline();
               app.Add(ptEnd, ptRadial, clockwise == pline.IsOuter);
               app.Add(ptCenter).Add(ptCenter.RadialMove(escLength, fStartAngle + DoubleExtensions.D2R(escAngle) * sSign * seSign));
               return app;
            }
         }
         else
         {                                 // a slice
            var seg = pline[n];
            var ptStart = seg.GetPointAt(fLie);
            var fStartAngle = seg.GetSlopeAt(fLie);
            if (escRadius > 0.001)
            {
               // On an arc whose curve faces inward the escape radius is capped at half the arc
               // radius so the escape arc fits.
               if (seg.IsCurved && seg.IsCCW ^ pline.IsOuter) // if the arc is on the inside of the perimeter, limit the esc radius to half the arc radius
               {
                  if (escRadius > seg.Radius / 2)
                     escRadius = seg.Radius / 2;
               }

               var fRadialAngle = fStartAngle + sSign * Consts._PiBy2;
               var ptRadial = ptStart.RadialMove(escRadius, fRadialAngle);
               var fFinAngle = fRadialAngle + Consts._Pi + DoubleExtensions.D2R(escAngle) * sSign * seSign;
               var ptFin = ptRadial.RadialMove(escRadius, fFinAngle);
               var ptAppx = Point2.Nil;
               var fAppxAngle = fFinAngle + Consts._PiBy2 * sSign * seSign;
               // As in MakeNormalApp, the straight tail is added only when escLength exceeds the
               // radius by more than 0.001.
               if (escLength > escRadius + 0.001) ptAppx = ptFin.RadialMove(escLength - escRadius, fAppxAngle);
               var app = new Pline();
               app.Add(ptStart, ptRadial, clockwise == pline.IsOuter).Add(ptFin);
               if (!ptAppx.IsNil)
                  app.Add(ptAppx);
               return app;
            }
            else
            {     // straight escape
               var fRadialAngle = fStartAngle + (clockwise ? Consts._Pi : 0) + DoubleExtensions.D2R(escAngle) * sSign * seSign;
               var ptAppx = ptStart.RadialMove(escLength, fRadialAngle);
               return Pline.MakeLine(ptStart, ptAppx);
            }
         }
      }
      /// <summary>
      /// A corner is constrained when it turns against the loop's sense (negative for outer,
      /// positive for inner) by more than 1e-6; a straight-through node is never constrained.
      /// </summary>
      private static bool IsConstrainedCorner(Pline pline, int nNode)
      {
         if (pline.IsOuter)
            if (pline.GetTurnAngle(nNode) >= -1e-6) return false;
               else return true;
         else
            if (pline.GetTurnAngle(nNode) <= 1e-6) return false;
         return true;
      }

      public Point2 ApproachBase => EntityPline.Pline.GetPointAt(TD0.StartLie);

      /// <summary>
      /// Before the traces are built, a full cut uses the entity bound; otherwise Traces builds
      /// them.
      /// </summary>
      public override Bound2 Bound => mTraces != null ? mTraces.Select(a => a.Profile).GetBound() :
                                      IsFullCut ? EntityPline.Bound : Traces.GetBound();
      public bool ClockwiseCut
      {
         get
         {
            var s = Settings;
            var pline = EntityPline.Pline;
            return !(pline.IsOuter ? s.OuterCCW : s.InnerCCW);
         }
      }
      public bool EndJoint
      {
         get => Flags.HasFlag(ESFlags.EndJoint);
         set
         {
            if (value != Flags.HasFlag(ESFlags.EndJoint))
            {
               if (value)
                  Flags |= ESFlags.EndJoint;
               else
                  Flags &= ~ESFlags.EndJoint;
               // Setting a joint by hand turns off automatic jointing on layout.
               AutoJointOnLayout = false;

               Dirty();
            }
         }
      }

      public bool AutoJointOnLayout
      {
         get => Flags.HasFlag(ESFlags.AutoJointOnLayout);
         set
         {
            if (value != Flags.HasFlag(ESFlags.AutoJointOnLayout))
            {
               if (value)
                  Flags |= ESFlags.AutoJointOnLayout;
               else
                  Flags &= ~ESFlags.AutoJointOnLayout;
               Dirty();
            }
         }
      }

      public short EscapeDwell
      {
         get => Decal.Get<short>(mDecalStore, DE.EscapeDwell);
         set => Decal.Set(ref mDecalStore, DE.EscapeDwell, value);
      }
      public override Point2 End => TracesReal.Last().P2;
      public float EndLie => TD(0).EndLie;
      public bool EndsOnSheetEdge
      {
         get => mFlags.HasFlag(ESFlags.EndOnSheetEdge);
         set
         {
            if (value)
               mFlags |= ESFlags.EndOnSheetEdge;
            else
               mFlags &= ~ESFlags.EndOnSheetEdge;
         }
      }
      public Point2 EscapeBase => EntityPline.Pline.GetPointAt(TD0.EscLie);
      public float EscLie => TD(0).EscLie;

      public bool IsApproachConstrained => TDs.Any(a => a.IsAppConstrained);

      /// <summary>Like svcuts, hcuts are always created from macro orientation - so they are never flipped</summary>
      public bool IsMacroShape => (Flags & ESFlags.MacroShape) != 0;

      public bool IsToolingWithinPartGap
      {
         get
         {
            // Uses the nest part gap, not the drawing's. Leads fit when the gap exceeds the longer
            // lead plus the no-pierce zone plus 1.
            var partGap = Config.Settings.Layout.Nest.PartGap;  // Use the billet setting, not the geometry of the parts
            var noPierceZone = Settings.NoPierceZone;
            var appLen = Settings.AppLength;
            var escLen = Settings.EscLength;

            return partGap - Max(appLen, escLen) - noPierceZone - 1 > -1e-6;
         }
      }
      public bool HasMultipleTraces => mTraces != null ? mTraces.Length > 1 : TDs.Skip(1).Any();

      /// <summary>When a trace is a microjoint, the entity polyline path is broken up by
      /// the escapes. To use as a path culling function, return the profile piece between
      /// the trace points</summary>
      public virtual (Point2 P1, Point2 P2) MicrojointPiece
         => (EntityPline.Pline.GetPointAt(TD(0).EscLie), EntityPline.Pline.GetPointAt(TD(0).EndLie));

      public EPierce Pierce
      {
         // A sheet-edge start needs no pierce; open contours read their own pierce setting.
         get => StartsOnSheetEdge ? EPierce.None :                          // If the profile begins on the edge => none
                 (EntityPline.Pline.IsOpen ? Settings.OpenContourPierce : Settings.Pierce);   // If Open use other Settings variable
         set => Settings.Set(EntityPline.Pline.IsOpen ? SH.OpenContourPierce : SH.Pierce, value); // If Open use other Settings variable
      }
      public LaserCondition PierceCondition
      {
         get
         {
            // A null result from Pierce None is not cached, so later calls look it up again.
            if (_PC == null)
            {
               var ep = Pierce;
               if (ep == EPierce.None)
                  return null;
               _PC = Config.LaserPage.GetPC(ep);
            }
            return _PC;
         }
      }

      public short PierceDwell
      {
         get => Decal.Get<short>(mDecalStore, DE.PierceDwell);
         set => Decal.Set(ref mDecalStore, DE.PierceDwell, value);
      }

      public bool PieSlugout => TD(0).PieSlugout;

      public override Point2 Start => StartsOnSheetEdge ? GetSheetEdgeMeasurementPt() : TracesReal.First().P1;

      public float StartLie => TD(0).StartLie;

      public bool StartsOnSheetEdge
      {
         get => mFlags.HasFlag(ESFlags.StartOnSheetEdge);
         set
         {
            if (value)
               mFlags |= ESFlags.StartOnSheetEdge;
            else
               mFlags &= ~ESFlags.StartOnSheetEdge;
         }
      }

      /// <summary>The first real trace (usually the primary cut)</summary>
      public TraceData TD0 => TDsReal.First();

      /// <summary>
      /// Throws if no trace has a zero cut angle.
      /// </summary>
      public TraceData TDNeutral => TDs.First(a => a.CutAngle == 0);

      public IEnumerable<Pline> Traces => TDs.Select(a => a.Profile);
      public IEnumerable<Pline> TracesReal => TDsReal.Select(a => a.Profile);

      /// <summary>"TD0.Profile"</summary>
      public Pline Trace0 => TD0.Profile;

      public Pline TraceOnHost
      {
         // Construct the outline trace on the host, without approach and escape,
         // oriented along the host's direction.
         get
         {
            var td = TD(0);
            var tr = td.Profile.Clone();

            var nApp = td.AppProfile?.Count ?? 0;
            var nEsc = td.EscProfile?.Count ?? 0;

            // Removes approach and escape nodes, then closes up to EndLie for a single trace, and
            // puts the result in the host's direction.
            if (nApp > 0 || nEsc > 0)
               tr = tr.Slice(nApp, tr.Count - nEsc, true, false);

            if (!HasMultipleTraces)
            {        // Add the missing piece up to the end lie if need be
               var app = EntityPline.Pline.GetPointAt(td.EndLie);
               if (!tr.P2.EQ(app))
                  tr.Add(app);
            }

            if (ClockwiseCut)
               tr.Reverse();

            return tr;
         }
      }

      /// <summary>
      /// Enumerates until TD(n) returns null, so every step goes through TD and may trigger
      /// MakeTrace on the first call.
      /// </summary>
      public IEnumerable<TraceData> TDs { get { for (int n = 0; TD(n) is TraceData td; ++n) yield return td; } }
      public IEnumerable<TraceData> TDsReal
      {
         // Without bevel data every trace is real. With bevel data the neutral (CutAngle zero)
         // trace is kept only when a vertical cut is forced, the cut is straight, or HTop plus
         // HBottom is not 1.
         get
         {
            return TDs.Where(a => BD == null || BD.ForceVerticalCut ||
                                  ((a.CutAngle != 0) || BD.IsStraightCut || !(BD.HTop + BD.HBottom).EQ(1f)));
         }
      }

      public float WirejointWidth => new CutCAMSettings(this).WirejointWidth;

      #region Overrides
      public override bool Crossing(Bound2 b, Matrix2 xfm = null)
         => mTraces != null ? mTraces.Any(a => a.Profile.Crossing(b, xfm)) :
            IsFullCut ? EntityPline.Pline.Crossing(b, xfm) : Traces.Any(a => a.Crossing(b, xfm));

      public override double DistTo(Point2 pt)
      => mTraces != null ? mTraces.Select(a => a.Profile.DistTo(pt)).Min() :
         IsFullCut ? EntityPline.DistTo(pt) : Traces.Select(a => a.DistTo(pt)).Min();

      public override void Dump(TextWriter tw, int flags)
      {
         base.Dump(tw, flags);
         _ = Settings;
         tw.Write("  CC:{0} - {1}", CC.Id, CC.Name);
      }

      public override Bound2 GetBound(Matrix2 xfm)
         => mTraces != null ? mTraces.Select(a => a.Profile).GetBound(xfm) :
            IsFullCut ? EntityPline.Pline.GetBound(xfm) : Traces.GetBound(xfm);

      /// <summary>The side to which the controller moves the beam by half a kerf; none where the profile is offset.</summary>
      protected virtual ICodeGenerator.EKerfCorrection KerfCorrection => ICodeGenerator.EKerfCorrection.None;

      /// <summary>Each real trace in turn: the laser goes on with the pierce and cut conditions and the head travels
      /// the profile, its approach nodes first and its escape nodes last; between traces the laser goes off and the
      /// head moves to the next one. The generator turns the laser off after the last.</summary>
      public override void GenCode(ICodeGenerator cg)
      {
         var first = true;
         foreach (var td in TDsReal)
         {
            if (!first)
            {
               cg.TurnLaserOff(ICodeGenerator.ELaserOffType.HeadUp, 0);
               cg.LinearMoveTo(td.Profile.P1, ICodeGenerator.ESegmentPurpose.Traverse);
            }
            first = false;
            cg.TurnLaserOn(PierceCondition, CC, KerfCorrection);
            int nApp = td.AppProfile?.Count ?? 0, nCut = td.Profile.Count - (td.EscProfile?.Count ?? 0);
            for (int i = 0; i < td.Profile.Count; i++)
               cg.MoveAlong(td.Profile[i], i < nApp ? ICodeGenerator.ESegmentPurpose.Approach :
                  i < nCut ? ICodeGenerator.ESegmentPurpose.PartContour : ICodeGenerator.ESegmentPurpose.Escape);
         }
      }
      #endregion

      /// <summary>Could two traceCuts be rearranged or mirrored to look similar. This checks some
      /// common properties: they should both be FULL or a TRACE object, their CCW or CW state should
      /// be the same (TraceCuts are not flippable)</summary>
      public bool SimilarTo(TraceCut other, out Matrix2 xfm)
      {
         xfm = null;
         if (other == null)
            return false;

         if (this == other)
         {       // A cut compared against itself is trivially similar
            xfm = Matrix2.Identity;
            return true;
         }

         // Cuts differing in direction or in full versus partial cut are never similar.
         if (other.ClockwiseCut != ClockwiseCut || other.IsFullCut != IsFullCut)
            return false;

         var pline1 = EntityPline.Pline;
         var pline2 = other.EntityPline.Pline;
         if (IsFullCut)
         {     // Pre-checks are over, now we need a common solution
            var mm = pline1.SimilarToPossibilities(pline2, 0.001).ToList();
            if (mm.Count > 0)
            {
               // Among the possible matches, the one with the smallest rotation is chosen.
               var bestMove = mm.MinBy(a => Math.Abs(a.Item1));
               xfm = Matrix2.Rotation(bestMove.Item1) * Matrix2.Translation(bestMove.Item2);
               return true;
            }
         }
         else
         {
            var pline = pline1;
            // For partial cuts, a transform counts only if it maps both the start and the end lie
            // points onto the other cut's.
            foreach (var ts in pline1.SimilarToPossibilities(pline2, 0.001))
            {
               var tsc = ts;
               var t1 = TD(0);
               var t2 = other.TD(0);
               var pt1 = pline.GetPointAt(t1.StartLie);
               pt1 = pt1.Rotate(tsc.Item1);
               pt1 = pt1.Move(tsc.Item2.X, tsc.Item2.Y);
               var pt2 = pline2.GetPointAt(t2.StartLie);
               if (pt1.EQ(pt2))
               {
                  pt1 = pline.GetPointAt(t1.EndLie);
                  pt1 = pt1.Rotate(tsc.Item1);
                  pt1 = pt1.Move(tsc.Item2.X, tsc.Item2.Y);
                  pt2 = pline2.GetPointAt(t2.EndLie);
                  if (pt1.EQ(pt2))
                  {
                     xfm = Matrix2.Rotation(tsc.Item1) * Matrix2.Translation(tsc.Item2);
                     return true;
                  }
               }
            }
         }
         return false;
      }

      /// <summary>
      /// Lazily builds the traces on first access and returns trace n, or null past the end; TDs
      /// relies on that null to stop its enumeration. The tiny-contour flag is re-evaluated only
      /// when the traces are rebuilt, and is set only for cut operations.
      /// </summary>
      public TraceData TD(int n)
      {
         if (mTraces == null)
         {
            mTraces = MakeTrace();
            mFlags &= ~ESFlags.TinyContour;
            if (CC != null && CC.LaserOp == (short)ECut.Cut && IsTinyContour)
               mFlags |= ESFlags.TinyContour;
         }
         else if (mTraces.Any(a => a.CDs == null))
         {
            RecomputeProfile();
         }
         // Check once whether the kerf offset causes geometry issues
         if (!mFlags.HasFlag(ESFlags.OffsetIssuesChecked) && CC != null)
         {
            if (CheckHasBeamOffsetIssues())
               mFlags |= ESFlags.OffsetIssues;
            else
               mFlags &= ~ESFlags.OffsetIssues;
            mFlags |= ESFlags.OffsetIssuesChecked;
         }
         return n < mTraces.Length ? mTraces[n] : null;
      }

      public bool IsAlongOwner                   // Make cut along the host profile?
      {
         get
         {
            // Only an open contour or a counter-clockwise closed contour is computed here, and the
            // result is written to AlongOwner along with AlongOwnerComputed.
            if ((mFlags & ESFlags.AlongOwnerComputed) == 0)
            {
               mFlags |= ESFlags.AlongOwnerComputed;
               if (EntityPline.Pline.IsOpen)
               {     // Open: AlongOwner equals (not BackCutOpenPlines)
                  return IsAlongOwner = !Settings.BackCutOpenPlines;
               }
               else
               {     // Closed: set AlongOwner unless cutting clockwise
                  if (ClockwiseCut)
                  {
                     mFlags &= ~ESFlags.AlongOwner;
                     return false;
                  }
                  mFlags |= ESFlags.AlongOwner;
                  return true;
               }
            }
            return (Flags & ESFlags.AlongOwner) != 0;
         }
         set
         {
            mFlags |= ESFlags.AlongOwnerComputed;
            if (value)
               mFlags |= ESFlags.AlongOwner;
            else
               mFlags &= ~ESFlags.AlongOwner;
         }
      }

      protected virtual bool CheckHasBeamOffsetIssues()
      {         // This checks to see if the offset will cause geometry issues. May be called after profiling
         var pline = EntityPline.Pline;
         // Open contours, circles and convex outer loops are skipped. Otherwise a change in node
         // count, truncation or self-intersection after the half-kerf offset flags an issue.
         if (!pline.IsClosed || pline.IsCircle || (pline.IsOuter && pline.IsConvex))
            return false;

         var pline2 = pline.OffsetLoopy(CC.KerfWidth * (pline.IsOuter ? -0.5 : +0.5), out bool bTruncation);
         if (pline2.Count != pline.Count || bTruncation || pline2.IsSelfIntersecting)
            return true;

         return false;
      }

      protected Point2 GetSheetEdgeMeasurementPt()
      {     // Use to determine if a TraceCut profile starts on the sheet edge.
         var fSliceDist = new SkeletonSettings(this).SliceMeasureDist;
         var pline = EntityPline.Pline;
         var td = TD0;
         if (pline.IsOpen)
         {
            // An open contour starting at either end steps SliceMeasureDist inward along the end
            // tangent.
            if (td.StartLie.IsZero())
            {
               var ptE = pline.P1;
               return ptE.RadialMove(fSliceDist, pline[0].GetSlopeAt(0));
            }
            else if (td.StartLie.EQ((float)EntityPline.Pline.Count))
            {
               var ptE = pline.P2;
               return ptE.RadialMove(fSliceDist, pline[pline.Count - 1].GetSlopeAt(1) + Consts._Pi);
            }
         }
         // Otherwise the start is tested against the margined bound to within 0.001 and moved
         // inward on each axis it touches.
         var bnd = pline.ExactBound.AddMargin(Config.Settings.ShearedSheetMargins);
         var pt = pline.GetPointAt(td.StartLie);
         if (pt.X.EQ(bnd.XMin, 0.001))
            pt = pt.WithX(pt.X + fSliceDist);
         else if (pt.X.EQ(bnd.XMax, 0.001))
            pt = pt.WithX(pt.X - fSliceDist);

         if (pt.Y.EQ(bnd.YMin, 0.001))
            pt = pt.WithY(pt.Y + fSliceDist);
         else if (pt.Y.EQ(bnd.YMax, 0.001))
            pt = pt.WithY(pt.Y - fSliceDist);

         return pt;
      }
   }
}
