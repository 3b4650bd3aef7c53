/*
 * Computes the geometry and process data for one bend operation: the cached X spans of the bend
 * along the machine, the Y target the punch must reach for each kind of bend, back-gauge placement
 * with a crash check, and the deduction, springback and force values ("staples") cached against a
 * key of material and tooling inputs. GetBendTarget sends flat, form, hem and Z bends to their own
 * helpers and handles air bends itself. TrySetup installs a setup, tries each candidate mapping X
 * in turn, and puts back the old setup and X if none passes. RegenStaples only marks the staples
 * dirty; CalculateStaples later compares a fresh key from GetStaplesKey with the stored one and
 * clears the deduction and force so they are recomputed. ComputeXSpans fills both span arrays in
 * one pass, so reading either span property runs it at most once while the fields stay set.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Flux {
   /// <summary>
   /// An operation during the log replay process, as well as the bend dialog UI.
   /// </summary>
   public sealed partial class BendOp : ISheafSite, IBSimStage, INotifyPropChanged {

      #region -----Properties-----

      #region PropChanged

      /// <summary>
      /// The caller's file and line are filled in at the call site and passed on with the handler,
      /// so each registration records where it was added.
      /// </summary>
      public void PWatch(PropChangedHandler handler, [CallerFilePath] string? file = "", [CallerLineNumber] int line = 0) => BA.PWatch(ref mPCHandler, handler, file, line);

      public void PUnwatch(PropChangedHandler handler) => BA.PUnwatch(ref mPCHandler, handler);

      public void PFire(EProp prop) => mPCHandler.Fire(this, prop);

      #endregion
      #region std::Corners

      /// <summary>
      /// IsEmpty also serves as the "not yet built" marker, so the range is rebuilt from XSpans on
      /// every read for as long as the cached value is empty.
      /// </summary>
      public DRange XFullSpan {
         get {
            if (_XFullSpan.IsEmpty) {
               _XFullSpan = new(XSpans);
            }
            return _XFullSpan;
         }
      }

      /// <summary>
      /// ComputeXSpans sets mXSpans and mUnmergedXSpans together, which is what the null-forgiving
      /// return relies on.
      /// </summary>
      public DRange[] XSpans {
         get {
            if (mXSpans == null) {
               ComputeXSpans();
            }
            return mXSpans!;
         }
      }

      /// <summary>
      /// The same spans as XSpans, but before neighbours closer than 15 are merged.
      /// </summary>
      public DRange[] UnmergedXSpans {
         get {
            if (mUnmergedXSpans == null) {
               ComputeXSpans();
            }
            return mUnmergedXSpans!;
         }
      }
      #endregion

      /// <summary>
      /// Built on first read at step 0 of this op's sequence and reused after that; ComputeXSpans
      /// builds its own sheet with the last argument true.
      /// </summary>
      public PoseSheet ZeroPoseSheet {
         get => _zeroPoseSheet ?? (_zeroPoseSheet = Owner.CreatePoseSheet(SeqNo, 0, false));
      }

      #endregion

      #region -----Methods-----

      /// <summary>
      /// With a nonzero spring or pneumatic hem offset, the fully open and fully closed ends come
      /// straight from the first die's V depth. Otherwise, in order: the machine hem table
      /// interpolates by lie; a swivel hem intersects the flange line with a vertical line at X 22;
      /// a hem punch intersects it at its reference X. Without any of these the result is 0.
      /// </summary>
      private double GetBendTargetForHemming(double bendLie, PoseSheet sheet) {
         if (!SpringHemDZ.IsZero() || !PneumaticHemDZ.IsZero()) {
            var refDie = (BDie)DieMounts[0].Tool;
            // Intermediate lies with a nonzero offset fall through to the geometric path below.
            if (bendLie.IsZero()) {
               return -refDie.VDepth + PneumaticHemDZ;
            }
            if (bendLie.EQ(1)) {
               var splHem = PneumaticHemDZ.IsZero() ? refDie.SplParams[2] : 0;
               // Closed hem: two layers around the radius sit above the die floor, e.g. Radius 1
               // and thickness 2 give 6 above -VDepth, less splHem, which is used only when no
               // pneumatic offset is set.
               return -refDie.VDepth - splHem + 2 * (Radius + Tech.Thickness);
            }
         }

         CoordSystem tailCS;
         // A flipped part uses its socket frame with the X and Y axes reversed, not the tail frame
         // at the current lie.
         if (IsFlipped) {
            tailCS = Flexes[0].Socket;
            tailCS.VecX = -tailCS.VecX;
            tailCS.VecY = -tailCS.VecY;
         }
         else {
            var lie = Flexes[0].GetOverallLie(Phases[0], bendLie);
            tailCS = Flexes[0].GetTailCS(lie);
         }
         // Moves the tail frame into machine coordinates with this flex's transform from the given
         // sheet.
         tailCS.Xform(sheet[Flexes[0]].XfmToMC);

         // Flange inclination taken from the tail frame's Y axis and kept between 0 and 0.9 of a
         // quarter turn (TAU/4 is π/2), so at most about 81 degrees.
         var luv = DoubleExtensions.Clamp(Math.Atan2(tailCS.VecY.Z, -tailCS.VecY.Y), 0.0, Geo.TAU / 4 * 0.9);

         // end of bends profile is the last point of flange touching table
         var flangeEnd = new Point2(-tailCS.Org.Y, tailCS.Org.Z);

         // point at thickness up from flange end
         var b = flangeEnd.RadialMove(Owner.Thickness / 2.0, luv + Geo.TAU / 4.0);

         // angled line roughly perpendicular to beyond flange
         var bullsEye = b.RadialMove(100.0, luv);

         // get H table line from machine
         var hemTable = Owner.BMachine.HemTable;
         // When a hem table exists, the flange geometry above is not used: the target blends from
         // the table opening toward twice (Radius + thickness) as bendLie goes from 0 to 1,
         // measured down from the die's V depth.
         if (hemTable != null) {
            var refDieMount = DieMounts.FirstOrDefault(a => a.Tool is BDie);
            if (refDieMount == null) {
               // With no die mount on this op, thickness is returned as a fallback.
               return Owner.Thickness;
            }

            var opening = hemTable.Opening;
            var flatLen = 2.0 * (Radius + Owner.Thickness);
            var fPos = bendLie.Along(opening, flatLen);

            var yNeeded = fPos - ((BDie)refDieMount.Tool).VDepth;
            return yNeeded;
         }

         Point2 p_intersect = default;

         var ySpan = 100.0;

         // LineXLine writes p_intersect only on success; the swivel result then adjusts for die
         // and punch heights with a fixed offset.
         if (UsingSwivelHem && Geo.LineXLine(b, bullsEye, Geo.P2(22.0, 0), Geo.P2(22.0, ySpan), out p_intersect)) {
            return p_intersect.Y - DieHeight + 195 - PunchHeight;
         }

         var refMount = PunchMounts.FirstOrDefault(a => a.Tool.IsHemPunch);
         if (refMount != null) {
            // A flat hem punch has no spline data, so a small array is built whose index 1 is the
            // punch half width (20 if no punch is in use) and whose index 2 is 0; index 1 gives
            // the X of the vertical test line and index 2 is subtracted from the hit's Y.
            var refPt = refMount.Tool.IsFlatPunch
               ? new float[] {
                  0,
                  (float)(UsedPunch?.SafetyHalfWidth ?? 20),
                  0,
                  0
               }
               : refMount.Tool.SplParams;

            if (Geo.LineXLine(b, bullsEye, Geo.P2(refPt[1], 0), Geo.P2(refPt[1], ySpan), out p_intersect)) {
               return (p_intersect.Y - refPt[2]) - DieHeight;
            }
         }

         return 0.0;
      }

      /// <summary>
      /// Reuses the last Z-bend target when the lie matches the cached one within 1e-4; otherwise
      /// ApplyProcessCSForZBend runs first and _zbTarget is returned after it.
      /// </summary>
      private double GetBendTargetForZBend(double bendLie, PoseSheet sheet) {
         // if requested, return last one 
         if (bendLie.EQ(_zbLieForTarget, 1e-4)) {
            return _zbTarget;
         }
         ApplyProcessCSForZBend(sheet, bendLie);
         return _zbTarget;
      }

      /// <summary>
      /// angSpan is the opening left between the flanges, π minus the segment's turn, and becomes π
      /// when the span is NaN. Example: angSpan π/2, segment radius 2, thickness 2 gives
      /// chargeRadius 1 and fl1 = 1/sin 45° − 1 ≈ 0.414; with the default die width 100, DieW is 50
      /// and 50/tan 45° = 50, so the target is 2 − 0.414 + 50 ≈ 51.586.
      /// </summary>
      private double GetBendTargetForFlatBend(double bendLie) {
         var spine = Flexes[0].Spine;
         var lie = Flexes[0].GetOverallLie(Phases[0], bendLie);
         var seg = spine.GetSpine(lie)[0];
         var angSpan = Geo.TAU / 2 - seg.AngularSpan;
         if (double.IsNaN(angSpan)) {
            angSpan = Geo.TAU / 2;
         }
         var t = Owner.Thickness;
         var chargeRadius = seg.Radius - t / 2;
         var fl1 = double.IsNaN(chargeRadius)
            ? 0
            : (chargeRadius / Math.Sin(angSpan / 2)) - chargeRadius;

         var DieW = (UsedDie?.WidthAtTop ?? 100.0) / 2;
         var target = t - fl1 + (DieW / Math.Tan(angSpan / 2));

         return target;
      }

      /// <summary>
      /// Get bump location relative to the die
      /// </summary>
      /// <param name="bendLie"> Lie of the bend</param>
      /// <param name="modelSink"> Additional length from the model</param>
      /// <param name="iUseActualRadius"> Use actual radius instead of diewidth for calculation</param>
      /// <returns> The bump location, the least Y coordinate that can touch the the material for bend process</returns>
      [SuppressMessage("Style", "IDE0046:Convert to conditional expression", Justification = "<Pending>")]
      public double GetBendTarget(double bendLie, PoseSheet sheet, out double modelSink, bool iUseActualRadius = false) {

         // Paths that don't set modelSink leave it at 0.
         modelSink = 0;
         if (IsFlatBend) {
            // A flat bend reports the same value as both target and sink.
            return modelSink = GetBendTargetForFlatBend(bendLie);
         }

         // Depth grows linearly with lie: lie 0.5, FormBendDepth 4 and thickness 2 give target 0,
         // and sink −2 only if the part moves while forming.
         if (IsFormBend) {
            var x = bendLie * FormBendDepth;
            modelSink = PartMovesDuringForming ? -x : 0;
            return Owner.Thickness - x;
         }

         // Spines other than air or flat bend get the plain thickness as target.
         if (!(Flexes[0].Spine is AirBendSpine or FlatBendSpine)) {
            return Owner.Thickness;
         }

         if (IsHem) {
            return GetBendTargetForHemming(bendLie, sheet);
         }
         if (IsZBend) {
            return GetBendTargetForZBend(bendLie, sheet);
         }

         var pieceLie = Flexes[0].GetOverallLie(Phases[0], bendLie);

         var thick = Owner.Thickness;
         double bum;
         // An unbent piece targets one thickness above the die and keeps a zero sink.
         if (pieceLie.IsZero()) {
            bum = thick;
         }
         else {
            var seg = Flexes[0].Spine.GetSpine(pieceLie)[0];
            // when bending angle is smaller, radius of that segment is infinity.
            if (double.IsNaN(seg.Radius)) {
               return thick;
            }

            // luv is half the flange opening: a quarter turn of bend gives (π − π/2)/2 = π/4.
            var luv = (Geo.TAU / 2 - seg.AngularSpan) / 2;

            var insideBend = seg.Radius + thick / 2f;
            var toolRad = 1.0;

            // With the actual radius, the full thickness is added instead of half.
            if (iUseActualRadius) {
               insideBend = ActualRadius + thick;
            }
            Point2 dieTip;
            // The assignment inside the call records the die radius in toolRad for the
            // large-radius check; without a die, toolRad stays 1 and the tip is placed 3
            // thicknesses left of the origin.
            if (UsedDie is {} refDie) {
               var dieShoulderLocation = refDie.ShoulderCenter;
               dieTip = dieShoulderLocation.RadialMove(toolRad = refDie.Radius, luv);
            }
            else {
               dieTip = new(-thick * 3, 0);
            }

            // dTrend is where the line through the die tip at angle luv meets X 0; dRoot adds
            // insideBend / sin(luv). Example: tip (−10, 0), luv π/4, segment radius 2, thickness 2
            // give dTrend −10, insideBend 3, dRoot ≈ −5.757, sink ≈ −8.757 and target ≈ −6.757.
            var dTrend = dieTip.Y + dieTip.X / luv.Tan();
            var dRoot = dTrend + insideBend / luv.Sin();


            modelSink = dRoot - insideBend;
            bum = modelSink + thick;

            // In large-radius mode a second limit from the die and punch radii (punch radius 5 if
            // none in use) is also computed; the lower one wins and the sink follows it.
            if (IsLargeR) {
               var toolRadius = UsedPunch?.Radius ?? 5;

               // radius mode: Calculate the third line
               var thirdLine = (thick + (toolRad + toolRadius) * luv.Sin()) - toolRadius;

               if (thirdLine < bum) {
                  bum = thirdLine;

                  modelSink = bum - thick;
               }
            }
         }

         // Double sheets shift the target by the difference between the first and last flex spine
         // radii.
         if (IsDoubleSheet) {
            bum += Flexes[0].Spine.Radius - Flexes.Final().Spine.Radius;
         }
         return bum;
      }

      /// <summary>
      /// Checks run cheapest first and any failure returns false: same op, either op already a Z
      /// bend, turn magnitudes apart by more than maxAngleDiff, strict length rules, not
      /// neighbours, matching projection signs, poor alignment, strict punch hints, no overlap, and
      /// finally the distance from this op's projected midpoint to the other's line.
      /// </summary>
      public bool MakesZBendWith(BendOp other, double maxDist, double maxAngleDiff, bool strict) {

         if (this == other) {
            return false;
         }

         // Already is implicit ZType with other
         if (IsZBend || other.IsZBend) {
            return false;
         }

         // Only magnitudes are compared, so turns of 1.5 and −1.4 differ by 0.1.
         var ta = Math.Abs(Math.Abs(EndTurnAngle) - Math.Abs(other.EndTurnAngle));
         if (ta > maxAngleDiff) {
            return false;
         }

         if (strict) {
            var dl = DeformingLength;
            // Strict mode rejects ops longer than 2001 and needs the other's length near this
            // one's: 400 allows roughly 300 to 500.
            if (dl > 2001) {
               return false;
            }
            if (!other.DeformingLength.Between(dl * 0.75, dl * 1.25)) {
               return false;
            }
         }

         if (!IsNeighborOf(other)) {
            return false;
         }

         GetProjectionInFlat(out var a, out var b, out var aSign);
         other.GetProjectionInFlat(out var c, out var d, out var dSign);

         // ends are not projections to same line. 
         if (aSign == dSign) {
            return false;
         }

         // The absolute cosine lets lines that point in opposite directions count as aligned.
         var cangle = Math.Abs(Math.Cos(a.AngleTo(b) - c.AngleTo(d)));

         // more than ~15 degrees? 
         if (cangle < 0.96593) {
            return false;
         }
         if (strict) {
            if (cangle < 0.999847) {
               return false;
            }
            if (!Owner.Settings.IgnoreBToolHints) {
               // must not offend any tool hints, 
               var punchHint = SuggestedPunch;
               // A blank punch hint passes; any other hint must start with one of the three listed
               // prefixes.
               if (!punchHint.IsBlank() &&
                   !(punchHint.StartsWithIC("OW_Z") || punchHint.StartsWithIC("OWZ") || punchHint.StartsWithIC("ZBR"))) {
                  return false;
               }
            }
         }


         // any overlap at all?
         var fl1 = a.SnappedLieOn(c, d);
         var fl2 = b.SnappedLieOn(c, d);
         BA.Sort(ref fl1, ref fl2);
         if (fl1 > 1 || fl2 < 0) {
            return false;
         }

         // endpoint of one must be close enough to line through the other
         var midPt = a.Midpoint(b);
         var midClosest = midPt.SnapToLine(c, d);
         // allow a bit more leeway if there's lots of turn?
         if (Math.Abs(EndTurnAngle) > 2.1) {
            // Turns above 2.1 radians get 1.5 times the allowed distance.
            maxDist *= 1.5;
         }

         return midPt.DistTo(midClosest) < maxDist;
      }

      ///  <summary>This duplicates the op and things below it. It's useful for automatically producing bending logs without needing to hand-code bends.</summary>
      public BendOp Mirrored(BendTech owner, List<BendSetup> setups) {
         // The copy gets the new owner and keeps the same UID, with its mapping X negated; the
         // setup is matched by UID in the given list and is null when none matches.
         var ret = new BendOp(this) {
            Owner = owner,
            mUID = mUID,
            mMappingPt = mMappingPt.WithX(-mMappingPt.X),
            mSetup = setups.FirstOrDefault(a => a.UID == mSetup?.UID),
            _flexUIDs = FlexUIDs.ToArray()
         };
         ret.mPhases = mPhases?.ToArray();
         ret.mEntFlags = mEntFlags.ToArray();
         ret.mPartFlip = mPartFlip.Mirrored();
         ret.mSHDict = mSHDict.Clone();
         ret.mMiscData = mMiscData.Clone();
         if (mBAPos != null) {
            // Mirrored BA positions and gauges are stored in reverse order.
            ret.BAPos = mBAPos.Select(a => a.Mirrored()).Reverse().ToArray();
         }
         ret.mGauges = mGauges.Select(a => a.Mirrored(ret)).Reverse().ToArray();
         ret.mACB = mACB?.Mirrored(ret);

         return ret;
      }

      /// <summary>
      /// Only marks the key for checking; the next CalculateStaples recomputes only if the key or
      /// the prebend deduction differs.
      /// </summary>
      public void RegenStaples() {
         _staplesDirty = true;
      }

      /// <summary>
      /// Pullback only grows. Example: y 300 and machine YMax 250 cap the target at 250; a gauge at
      /// Y 100 needs 150, so pullback 80 becomes 150 and pullback 200 stays.
      /// </summary>
      public void RetractGaugesTo(double y) {
         var yMax = Owner.BMachine.Gauges[0].Stroke.YMax;
         foreach (var gauge in Gauges) {
            var needed = Math.Min(y, yMax) - gauge.Vec.Y;
            var pullback = gauge.Pullback;
            if (pullback.Y > needed) {
               continue;
            }
            pullback.Y = (float)needed.Round(0);
            gauge.SetPullback(pullback);
         }
      }

      public void RestGauges() {
         if (mGauges == null) {
            return;
         }
         // Gauges are spread evenly around the centre at twice the largest machine gap: four
         // gauges give cGauge 1.5 and offsets −1.5, −0.5, 0.5 and 1.5 times gWidth.
         var gWidth = Owner.BMachine.Gauges.Max(a => a.GapToNext) * 2;
         var cGauge = (Gauges.Length - 1) / 2.0;
         double yDesired = Bound.YMax + 25;
         // Hems need room above the die top, and more for a swivel hem, but only when a setup is
         // present.
         if (IsHem) {
            if (Setup != null) {
               yDesired = Math.Max(yDesired, Setup.DieYMax + 52);
               if (UsingSwivelHem) {
                  yDesired = Math.Max(yDesired, 100.0);
               }
            }
         }
         if (IAxisPosition > 0) {
            yDesired += IAxisPosition;
         }
         // copy prebend ops
         if (IsHem && Prebend != null) {
            yDesired = yDesired.RoundN();
            for (var i = 0; i < Gauges.Length; i++) {
               var pVec = Prebend.Gauges[i].Vec;
               Gauges[i].Set(Geo.V3(pVec.X, Math.Max(yDesired, pVec.Y), pVec.Z));
            }

            return;
         }
         // Finger gauges IsBumping
         if (IsBumping) {
            yDesired += FlatWidth;
         }
         for (var i = 0; i < Gauges.Length; i++) {
            Gauges[i].Set(Geo.V3((i - cGauge) * gWidth, yDesired, 0));
         }
      }

      public void SetBGPos(int nBG, Point3 ptnew) {
         var mc = Owner.BMachine;
         // b is the gauge's position in NC X coordinates; NaN components of ptnew keep the current
         // value, and the centre offset is removed before clamping to the stroke.
         var b = MappingPt + Gauges[nBG].Vec + Geo.V3((Owner.BMachine.NCXCenter), 0, 0);
         if (!double.IsNaN(ptnew.X)) {
            b.X = ptnew.X;
         }
         if (!double.IsNaN(ptnew.Y)) {
            b.Y = ptnew.Y;
         }
         if (!double.IsNaN(ptnew.Z)) {
            b.Z = ptnew.Z;
         }
         b -= Geo.V3(mc.NCXCenter, 0, 0);
         b = b.Clamp(mc.Gauges[nBG].Stroke);
         var p = b - MappingPt;
         // Each gauge keeps at least the machine gap from its neighbours: a right neighbour at X
         // 200 with gap 50 caps X at 150.
         if (nBG <= Gauges.Length - 2) {
            p.X = Math.Min(p.X, Gauges[nBG + 1].Vec.X - mc.Gauges[nBG].GapToNext);
         }
         if (nBG >= 1) {
            p.X = Math.Max(p.X, Gauges[nBG - 1].Vec.X + mc.Gauges[nBG - 1].GapToNext);
         }
         // On machines that tie Y1 to Y2, gauge 1's Y stays within the allowed range around gauge
         // 0's Y.
         if (mc.BGY1NearY2 && nBG == 1) {
            var y0 = Gauges[0].Vec;
            var range = mc.BGMaxYDiff.Translated(y0.Y);
            p.Y = p.Y.Clamp(range.Min, range.Max);
         }

         var oldP = Gauges[nBG].Vec;
         Gauges[nBG].Set(p, double.NaN, false);
         BGAdjusted = true;

         // test crash
         var stg = new SFrame(this, EBPhase.GaugeRetract, 0);
         // If the gauge-retract frame gives step −1, the down-pinch frame at step 1 is tested
         // instead.
         if (stg.Step == -1) {
            stg = new SFrame(this, EBPhase.DownPinch, 1);
         }

         var test = NBendCrash.ETest.ModelBG | NBendCrash.ETest.BGDie | NBendCrash.ETest.BGDierail | NBendCrash.ETest.BGTable;
         // The old clash flag is read before the clear below wipes all gauge flags.
         var wasClash = Owner.CrashState.Gauges[nBG];

         Owner.CrashState.Gauges.Clear();
         Owner.Crasher.TestFrameSpecific(stg, Owner.CrashState, test);

         // The move is undone only if it creates a new clash; a gauge that already clashed keeps
         // the new position.
         if (wasClash == false && Owner.CrashState.Gauges[nBG]) {
            Gauges[nBG].Set(oldP, double.NaN, false);
            BGAdjusted = true;
         }

         Owner.CodeDirty = true;
      }

      /// <summary>
      /// Creates MiscData on first use and stores the flag under "CMFunc" followed by the index.
      /// </summary>
      public void SetCMFValue(int index, bool value) {
         (MiscData ??= new())[$"CMFunc{index}"] = value;
      }

      /// <summary>
      /// Two hems, or two hem prebends, always match; otherwise the tolerance is the smaller
      /// radius, so 2 and 3 match but 1 and 4 do not, and two zero radii still match.
      /// </summary>
      public bool SimilarRadius(BendOp other) {
         // hack because some pipe steps could fail to detect hems
         if (IsHem && other.IsHem) {
            return true;
         }
         // any sort of prebend should work
         if (IsHemPrebend && other.IsHemPrebend) {
            return true;
         }
         // avoid div0, same radius is always true
         var mr = Math.Min(Radius, other.Radius);

         return Radius.EQ(other.Radius, mr);
      }

      /// <summary>
      /// Set both coordinates in the same time, avoid Y error during model transform updating
      /// </summary>
      public void SetMappingX(double x) {
         var pt = MappingPt;
         pt.X = x;
         MappingPt = pt;
      }

      /// <summary>
      /// Returns false when no mapping X fits the acceptable tools; with onlyCheckSpan it returns
      /// true at that point without changing the setup or mapping.
      /// </summary>
      public bool TrySetup(BendSetup? newSetup = null, int nStation = -1, bool onlyCheckSpan = false, bool strict = false) {
         var oldSetup = Setup;
         newSetup ??= Setup;

         // Station −1 means every mount in the setup; otherwise only that station group's mounts.
         var mounts = nStation == -1 ? (IEnumerable<BendMount>)newSetup!.Mounts : newSetup!.StationGroups[nStation];

         var punches = mounts.Where(a => a.Tool is BPunch).Where(a => IsPunchAcceptable((BPunch)a.Tool) == EBATIssue.OK).ToList();
         var dies = mounts.Where(a => a.Tool is BDie).Where(a => IsDieAcceptable((BDie)a.Tool) == EBATIssue.OK).ToList();
         // throw all that are not in same set
         if (strict) {
            // Strict mode keeps only tools in the same alternate group as the current first punch
            // and die, so both mount lists must be non-empty.
            var atg = PunchMounts[0].Tool.AltToolGroup;
            punches.RemoveIf(a => a.Tool.AltToolGroup != atg);
            atg = DieMounts[0].Tool.AltToolGroup;
            dies.RemoveIf(a => a.Tool.AltToolGroup != atg);
         }

         var xValues = GetPossibleMappingXValues(punches, dies);
         if (xValues.Count == 0) {
            return false;
         }
         if (onlyCheckSpan) {
            return true;
         }

         var success = false;

         Setup = newSetup;

         var sv = MappingPt;
         foreach (var value in xValues) {
            SetMappingX(value);
            if (!ErrToolingCrash && !ErrBGStroke && !ErrFrameCrash && !ErrBendguardCrash) {
               success = true;
               break;
            }

            // A position with a back-gauge stroke error, or with any crash status bit not in
            // mSuppress, is skipped; a position that still has another error flag set is accepted.
            if (ErrBGStroke || ((ulong)(mStat & (EBStatus.PunchCrash | EBStatus.DieCrash | EBStatus.RamCrash | EBStatus.BedCrash | EBStatus.FrameCrash)) & ~(ulong)mSuppress) != 0) {
               continue;
            }

            success = true;
            break;
         }

         if (!success) {
            // On failure, the previous mapping X and setup are put back; mapping Y is never
            // changed here.
            SetMappingX(sv.X);
            Setup = oldSetup;
         }

         return success;
      }

      public override string ToString() => $"BendOp #{SeqNo} (UID={UID})";

      public bool UsesMount(BendMount mount) => DieMounts.Contains(mount) || PunchMounts.Contains(mount);

      /// <summary>
      /// The first flex's socket line in machine coordinates is the reference. Every other flex
      /// maps its span ends to points on its own socket line and projects them onto that line as
      /// parameters. If the reference axis points toward negative machine X, the list is reversed
      /// and negated so it still ascends. Merging joins gaps under 15: [0,100], [110,200],
      /// [230,300] become [0,200] and [230,300].
      /// </summary>
      private void ComputeXSpans() {
         var sheet = Owner.CreatePoseSheet(SeqNo, 0, true);
         var firstFlex = _flexes[0];
         var socketCS = firstFlex.Socket * sheet[firstFlex.Leeward].XfmToMC;
         var socketPt0 = socketCS.Org;
         var socketPt1 = socketCS.Org + socketCS.VecX;

         var ranges = new List<DRange>();

         foreach (var item in _flexes) {
            var spans = item.XSpans;
            if (item != firstFlex) {
               var itemCS = item.Socket * sheet[item.Leeward].XfmToMC;
               var itemPoint0 = itemCS.Org;
               var itemPoint1 = itemCS.Org + itemCS.VecX;
               for (var i = 0; i < spans.Count; i++) {
                  var range = spans[i];
                  var zPoint0 = ((double)range.Min).Along(itemPoint0, itemPoint1);
                  var zPoint1 = ((double)range.Max).Along(itemPoint0, itemPoint1);
                  spans[i] = new(zPoint0.SnappedLieOn(socketPt0, socketPt1), zPoint1.SnappedLieOn(socketPt0, socketPt1));
               }
            }
            ranges.AddRange(spans);
         }
         ranges.Sort();

         if (socketCS.VecX.X < 0) {
            ranges.ReverseInPlace();
            for (var i = 0; i < ranges.Count; i++) {
               var range = ranges[i];
               ranges[i] = new(-range.Max, -range.Min);
            }
         }
         mUnmergedXSpans = ranges.ToArray();
         // Walking from the end lets RemoveAt leave lower indices untouched and lets a chain of
         // close spans fold into one.
         for (var i = ranges.Count - 1; i >= 1; --i) {
            var current = ranges[i];
            var previous = ranges[i - 1];
            const double dist = 15;
            if (current.Min < previous.Max + dist) {
               ranges[i - 1] += current;
               ranges.RemoveAt(i);
            }
         }
         mXSpans = ranges.ToArray();
      }

      /// <summary>
      /// The angle is π minus the turn; bumping spreads the turn over the steps, so a π/2 turn in 3
      /// steps gives 5π/6. Double sheets count twice the thickness. A missing punch uses the
      /// suggested radius and angle 30. Hems take the die from their prebend. A die with a TBS
      /// angle uses that angle and its TBS sharp V width. With no die, the punch radius, a
      /// suggested width and angle 30 are used.
      /// </summary>
      private void GetStaplesKey(out double thick, out double angle, out double length, out double punchR, out double punchA, out double dieV, out double dieR, out double dieA,
                                 out EBendKind kind) {
         var tech = Owner.Owner.Info;
         var calc = Owner.BendCalc;

         // NCS fix 1147, method argument passed as reference of angle
         angle = Math.PI - EndTurnAngle;
         thick = tech.Thickness;
         if (IsDoubleSheet) {
            thick = thick * 2;
         }

         if (IsBumping) {
            angle = Math.PI - (EndTurnAngle / BumpSteps);
         }
         // tooling params
         var wg = UsedPunch;
         if (wg == null) {
            punchR = calc.SuggestPunchRadius(thick);
            punchA = 30;
         }
         else {
            punchR = wg.Radius;
            punchA = wg.Angle;
         }

         var die = (IsHem ? Prebend : this)!.UsedDie;
         if (die != null) {
            // #NCS 1471 Custom Hem Die
            // the hem TBS angle should be using TBSAngle only
            dieA = !die.TBSAngle.IsNaN() ? die.TBSAngle : die.Angle;
            dieV = !die.TBSAngle.IsNaN() ? die.TBSVWidthSharp : die.VWidthSharp;
            dieR = die.Radius;
         }
         else {
            dieR = punchR;
            dieV = calc.SuggestDieWidth(thick, Radius, angle);
            dieA = 30;
         }

         length = DeformingLength;
         kind = mKind;
      }

      /// <summary>
      /// When dirty, a changed key clears deduction and force. A prebend whose deduction differs
      /// from a non-flat post-bend's is cleared too, since the branch below may have copied it
      /// over. A later call recomputes only while deduction is zero or force is not positive.
      /// </summary>
      private void CalculateStaples() {
         // grab values we need
         if (_staplesDirty) {
            GetStaplesKey(out var thk, out var ang, out var len, out var pR, out var pA, out var dV, out var dR, out var dA, out var bendKind);
            // Custom/DIN deduction set by a wizard are not off balance
            var sameKeyVars = thk.EQ(_oldThick) &&
                              ang.EQ(_oldAngle) &&
                              len.EQ(_oldLength) &&
                              pR.EQ(_oldPunchR) &&
                              pA.EQ(_oldPunchA) &&
                              dV.EQ(_oldDieV) &&
                              dR.EQ(_oldDieR) &&
                              dA.EQ(_oldDieA) &&
                              bendKind == _oldKind;

            // A prebend also recalculates when its deduction differs from a non-flat post-bend's,
            // since the Beldavex branch below may have overwritten it with the post-bend value.
            if (!sameKeyVars || (IsPrebend && PostBend is {} postBend && !mDeduction.EQ(postBend.Deduction) && !postBend.IsFlatPreBend)) {
               _oldThick = thk;
               _oldAngle = ang;
               _oldLength = len;
               _oldPunchR = pR;
               _oldPunchA = pA;
               _oldDieV = dV;
               _oldDieR = dR;
               _oldDieA = dA;
               _oldKind = bendKind;

               // must recalc
               mDeduction = mBendingForce = 0;
            }

            _staplesDirty = false;
         }

         // sentinal really
         if (mDeduction != 0 && mBendingForce > 0) {
            return;
         }

         var calc = Owner.BendCalc;
         // recalc key vars
         GetStaplesKey(out var thick, out var angle, out var length, out var punchR, out var punchA, out var dieV, out var dieR, out var dieA,
                       out var kind);

         // The key is read again because the dirty check above may have been skipped.
         var stap = calc.GetBendStaples(Owner.Owner, thick, length, angle, punchR, punchA, dieV, dieR, dieA, kind);

         // SpringbackD is in degrees: converted with D2R for mSpringBack and rounded to 2 places
         // for TBSSpringback.
         if (IsCoining || IsHem || IsZBendCoining || IsFlatBend || IsFormBend) {
            mSpringBack = TBSSpringback = 0; // coining has no SpringBack.
         }
         else {
            mSpringBack = stap.SpringbackD.D2R();
            TBSSpringback = (float)stap.SpringbackD.Round(2);
         }

         mDeduction = stap.Deduction;
         if (IsFlatBend || IsFlatPreBend || IsFormBend) {
            mDeduction = 0;
         }
         // Zero results become tiny nonzero values so the check above doesn't treat them as not
         // computed.
         if (mDeduction == 0) {
            mDeduction = -0.0001;
         }
         // NaN means no alternate deduction unless the prebend branch sets one.
         mDeductionBeldavex = double.NaN;

         mBendingForce = (float)(stap.Force * Owner.TBSForceMultiplier);
         if (mBendingForce == 0) {
            mBendingForce = 0.001f;
         }

         // A form bend with a die takes the die's maximum load as its force.
         if (IsFormBend && UsedDie != null) {
            mBendingForce = UsedDie.MaxLoad;
         }

         if (!IsHem && !IsFlatBend && !IsFormBend) {
            mActualRadius = stap.ActualRadius;
         }

         Set(EFlags.CustomDeduction, stap.Custom);
         Set(EFlags.DINDeduction, stap.DINFormula);

         // copy staple data to parent prebend
         if (IsPrebend) {
            // Beldavex need the deduction from AirBend legacy simulation. Sample file NCT-135047_Pre_no_ap.e3p
            if ((Owner.BMachine?.NCExtension == "beldavex") && Experimental.BeldavexOutput && !IsFlatPreBend && PostBend is {} postBend) {
               if (IsHemPrebend) {
                  mDeductionBeldavex = calc.GetBendStaples(Owner.Owner, thick, length, angle, punchR, punchA, dieV, dieR, dieA, EBendKind.AirBend).Deduction;
               }
               else {
                  mDeductionBeldavex = mDeduction;
                  mDeduction = postBend.Deduction;
                  mActualRadius = postBend.ActualRadius;
                  Set(EFlags.CustomDeduction, postBend.Get(EFlags.CustomDeduction));
                  Set(EFlags.DINDeduction, postBend.Get(EFlags.DINDeduction));
               }
            }
         }

         // Flex K factors are refreshed after every recompute.
         Owner.UpdateFlexKFactors(false);
      }

      /// <summary>
      /// Mark ThickSeg default, fixed and deforming
      /// </summary>
      private void ComputeEntityFlags() {
         var tech = Owner;
         mEntFlags = new EntFlag[tech.Ents.Length];
         var fixedEnts = tech.Model.Partition(_flexes);
         if (_flexes.Any(a => a.IsDoubleSheet)) {
            var movingFlexes = _flexes.Where(a => !fixedEnts.Contains(a.Leeward));
            var allFixed = new List<E3Thick>();
            allFixed.AddRange(fixedEnts.Concat(movingFlexes.SelectMany(a => a.WindwardDescendants)));
            fixedEnts = allFixed.ToArray();
         }
         for (var i = 0; i < tech.Ents.Length; i++) {
            if (fixedEnts.Contains(tech.Ents[i])) {
               mEntFlags[i] |= EntFlag.Fixed;
            }
         }
         foreach (var flex in _flexes) {
            mEntFlags[tech.Ents.IndexOf(flex)] |= EntFlag.Deforming;
         }
      }

      /// <summary>
      /// Checked in order, the first match wins: swivel hem or flat punch give 0; a hem block die;
      /// a prebend I0 or spring hem die; a self hem die; a pneumatic hem holder; then, for I-axis
      /// type 2, the die outline. Otherwise 0. A hem punch shifts the result by its first spline
      /// parameter minus 0.25.
      /// </summary>
      private double ComputeIAxisForHem() {
         if (UsingSwivelHem) {
            return 0;
         }
         var pT = UsedPunch;
         if (pT != null && pT.SplFlavor == BTool.ESplFlavor.FlatPunch) {
            return 0;
         }

         var punchShift = pT?.SplFlavor == BTool.ESplFlavor.HemPunch ? pT.SplParams[0] - 0.25 : 0;

         // 20231130 - normal hem die
         var hDie = DieMounts.FirstOrDefault(a => a.Tool.IsHemBlock);
         if (hDie != null) {
            return -hDie.MountPt.Y + hDie.Tool.SplParams[1] + punchShift;
         }

         // 20231130 - prebend
         var refM = Prebend?.DieMounts.SafeGet(0);
         if (refM == null) {
            return 0;
         }
         var refD = (BDie)refM.Tool;
         if (refD.SplFlavor == BTool.ESplFlavor.I0HemDie || refD.IsSpringHemDie) {
            return -refM.MountPt.Y;
         }

         // 20231130 - Custom I Hem
         if (refD.SplFlavor == BTool.ESplFlavor.SelfHemDie) {
            return refD.SplParams[0] - refM.MountPt.Y;
         }

         // 20231130 - Pneumatic Hem
         var pHem = mSetup?.Mounts.FirstOrDefault(a => a.Tool.IsPneumaticHemHolder);
         if (pHem != null) {
            return -pHem.MountPt.Y;
         }

         // type 2 not i-hems or insert hem or selfhem
         if (Owner.BMachine.IAxisType == 2) {
            // The die outline is sampled every 0.1 and only points above half the die height are
            // bounded; the X extreme is taken on the side the mount faces. Example: XMax 12 and
            // mount Y 5 give −13 − 5 = −18 plus the punch shift.
            var dieShape = new Bound2(refD.Shape[0].Discretize(0.1).Where(a => a.Y > refD.Height / 2));

            // type B special rule 
            var px = refM.IsFlipped ? -dieShape.XMin : dieShape.XMax;
            return -(px + 1) - refM.MountPt.Y + punchShift;
         }

         return 0;
      }

      #endregion
   }
}
