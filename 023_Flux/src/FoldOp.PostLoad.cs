/*
 * Brings a loaded FoldOp's fields in line with the build number stored in its tech data. Every
 * step is guarded by a strict "build below N" test, and some also need a property of the op
 * (section start, radius bend, ENW tool, hem downfold) or of the machine. Data from an older build
 * therefore passes through every step whose threshold is above its build. Most steps AND mValid
 * with a fixed mask, which clears status flags. The other steps set single fields to NaN, null or
 * a minimum angle. An AND with a constant can only clear bits, so once a step clears a flag in
 * mValid, no later step restores it.
 */
using System;

namespace Flux
{
  public sealed partial class FoldOp : FSimStage, ISheafSite
  {
    /// <summary>
    /// The method takes no arguments and returns nothing. It reads mTech and the op's own
    /// properties to choose its steps, and it writes only mFlangeHeight, mENWPrebendAngle, mValid,
    /// mEntFlags, mAirGap and mXSpans. Each step on its own gives the same value if applied twice:
    /// the same AND, the same NaN, the same Max or the same null.
    /// </summary>
    [PostLoadAttribute]
    void PostLoader ()
    {
      // xBuild is read once, and every guard below compares it with strict less-than. Data at
      // build 578 or above skips every step. Data at build 420 runs only the steps with thresholds
      // above 420: 421, 440, 443 and 578 for every op, 489 and 511 on a T7020 machine, and 524 for
      // a section start.
      int xBuild = mTech.FXBuildNo; // Started recording
      // The threshold depends on IsSectionStart: 304 for a section start, 124 for any other op. At
      // build 200, a section start gets mFlangeHeight set to NaN while another op keeps its value.
      // At build 310, both keep it.
      if (xBuild < (IsSectionStart ? 304 : 124))
        mFlangeHeight = double.NaN; // Was not initialized
      if (xBuild < 198) {
        // Math.Max raises any angle below 0.7853982 to that value and leaves larger ones alone.
        // For example, 0.5 becomes 0.7853982 and 1.0 stays 1.0. A NaN angle stays NaN, because
        // Math.Max returns NaN when either argument is NaN.
        mENWPrebendAngle = Math.Max(mENWPrebendAngle, 0.7853982f); // Min. 45°
      }
      // Every mask step has this form. A bitwise AND with the OR of the listed members keeps the
      // listed bits and clears all others, including any EFStatus member that does not appear in
      // the list. Compared with the full list that most later masks use, this one leaves out
      // LJawCrash, so data below 226 loses that flag here.
      if (xBuild < 226) { // ValidFlags - separated ET2
        mValid &= (EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.BladeCrash |
                    EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash |
                    EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash |
                    EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow |
                    EFStatus.ReverseMove | EFStatus.ZBWOverrun | EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend |
                    EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash |
                    EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier |
                    EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn |
                    EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged | EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload |
                    EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke | EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess |
                    EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip | EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList |
                    EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort); }
      // This mask leaves out SpanShort and SpanTooShort, so data below 256 loses both. Such data
      // also satisfies every later unconditional guard, so the further flags cleared by those
      // masks are removed as well.
      if (xBuild < 256) { // ValidFlags - removed redundant UBH
        mValid &= (EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash |
                    EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash |
                    EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash |
                    EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow |
                    EFStatus.ReverseMove | EFStatus.ZBWOverrun | EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend |
                    EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash |
                    EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier |
                    EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn |
                    EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged | EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload |
                    EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke | EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess |
                    EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip | EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList |
                    EFStatus.ZBWShort | EFStatus.ZBWTooShort);
      }
      // This mask leaves out GripperOverrun but keeps SpanShort and SpanTooShort. Data below 256
      // has already lost those two at the previous step, and this AND cannot bring them back.
      if (xBuild < 257) {
        mValid &= (EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash |
                    EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash |
                    EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash |
                    EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow |
                    EFStatus.ReverseMove | EFStatus.ZBWOverrun | EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend |
                    EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash |
                    EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier |
                    EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn |
                    EFStatus.BGMissing | EFStatus.BGDisengaged | EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload |
                    EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke | EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess |
                    EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip | EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList |
                    EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort);
        // For data below 257, mEntFlags is null once this method returns, whatever it held after
        // loading. Any reader of mEntFlags has to expect null for such data.
        mEntFlags = null; // Invalidate old FSScript sequences (Bisector misdetected as Radius Bending)
      }
      // Both conditions must hold. A radius bend at build 258 gets mAirGap set to NaN, while any
      // other op at that build keeps its loaded air gap.
      if ((xBuild < 259) && IsRadiusBend)
        mAirGap = double.NaN; // Not set/used for these
      // This step applies only to ops that use the ENW tool, and its mask leaves out SpanShort and
      // SpanTooShort. Data below 256 already lost those at the earlier unconditional step, so this
      // step changes the result only for ENW-tool ops at builds 256 to 263.
      if (xBuild < 264 && UsesENWTool) { // ValidFlags - moved "UBH"
        mValid &= (EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash |
                    EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash |
                    EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash |
                    EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow |
                    EFStatus.ReverseMove | EFStatus.ZBWOverrun | EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend |
                    EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash |
                    EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier |
                    EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn |
                    EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged | EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload |
                    EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke | EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess |
                    EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip | EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList |
                    EFStatus.ZBWShort | EFStatus.ZBWTooShort);
      }
      // mXSpans is set to null for every op below 275. This guard has no bend-kind condition, so
      // radius bends at those builds lose it too.
      if (xBuild < 275) { // Spans and ZBWSpans are not used for non-RB anymore, so discard from here
        mXSpans = null; }
      // This mask leaves out CFrameCrash and keeps every other named flag, SpanShort and
      // SpanTooShort included. CFrameCrash is therefore cleared for every op below 290.
      if (xBuild < 290) { // ValidFlags - Removed UBH requirement for HornCrash
        mValid &= (EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash |
                    EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash |
                    EFStatus.TableCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash |
                    EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow |
                    EFStatus.ReverseMove | EFStatus.ZBWOverrun | EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend |
                    EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash |
                    EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier |
                    EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn |
                    EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged | EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload |
                    EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke | EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess |
                    EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip | EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList |
                    EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort); }
      // This mask leaves out BGCrash and keeps HornCrash, so every op below 296 loses BGCrash.
      if (xBuild < 296) // Finally removed UBH requirement for HornCrash
        mValid &= (EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash |
                    EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash |
                    EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash |
                    EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow |
                    EFStatus.ReverseMove | EFStatus.ZBWOverrun | EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend |
                    EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash |
                    EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier |
                    EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn |
                    EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged | EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload |
                    EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke | EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess |
                    EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip | EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList |
                    EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort);
      // This mask leaves out both ENWPlateCrash and ENWPlateCrashOverbend. It applies to every op
      // below 314, whether or not the op uses the ENW tool.
      if (xBuild < 314)
        mValid &= (EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash |
                    EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ZBWBladeCrash |
                    EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash |
                    EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow |
                    EFStatus.ReverseMove | EFStatus.ZBWOverrun | EFStatus.ENWCrashOverbend | EFStatus.UJawCrashOverbend |
                    EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash |
                    EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier |
                    EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn |
                    EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged | EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload |
                    EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke | EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess |
                    EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip | EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList |
                    EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort);
      // This mask leaves out UJawCrash and GripLJCrash. LJawCrash is kept here, although it is
      // cleared by other steps for older and for all data below 578.
      if (xBuild < 346) // Added CollisionMask.LJaw
        mValid &= (EFStatus.PartPartCrash | EFStatus.LJawCrash | EFStatus.BladeCrash |
                    EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash |
                    EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash |
                    EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow |
                    EFStatus.ReverseMove | EFStatus.ZBWOverrun | EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend |
                    EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash |
                    EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier |
                    EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn |
                    EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged | EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload |
                    EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke | EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess |
                    EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip | EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList |
                    EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort);
      // This mask leaves out BladeCrash and ZBWFrameCrash. BGDisengaged stays in the list, so this
      // step does not clear it.
      if (xBuild < 358) // Added BGDisengaged
        mValid &= (EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash |
                    EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWGaugingCrash | EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.ReverseMove |
                    EFStatus.ZBWOverrun | EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend | EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash |
                    EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier | EFStatus.NoPlier | EFStatus.WeakErgoPlier |
                    EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged |
                    EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke |
                    EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip |
                    EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList | EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort);
      // This mask leaves out RotorCrash and keeps RotorWeak, RotorSlip and RotorGrip, so only
      // RotorCrash is cleared for data below 399.
      if (xBuild < 399) // Added BladeTravel, RotateTravel, TransTravel
        mValid &= (EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash |
                    EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash |
                    EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash |
                    EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow |
                    EFStatus.ReverseMove | EFStatus.ZBWOverrun | EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend |
                    EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash |
                    EFStatus.GripENWCrash2 | EFStatus.RFrameCrash | EFStatus.WeakPlier | EFStatus.NoPlier | EFStatus.WeakErgoPlier |
                    EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged |
                    EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke |
                    EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip |
                    EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList | EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort);
      // This step needs all three conditions: build below 412, IsHem and IsDownFold. Its mask
      // leaves out HornCrash, so a hem downfold at build 410 loses HornCrash, while a hem upfold
      // at the same build keeps it.
      if (xBuild < 412 && IsHem && IsDownFold) // BendRadiusCrash irrelevant for hem downfold
        mValid &= (EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash |
                    EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash |
                    EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash |
                    EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.ReverseMove | EFStatus.ZBWOverrun |
                    EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend | EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash |
                    EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier | EFStatus.NoPlier | EFStatus.WeakErgoPlier |
                    EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged |
                    EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke |
                    EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip |
                    EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList | EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort);
      // This step applies only to ENW-tool ops below 419. Its mask leaves out ENWCrash but keeps
      // ENWCrashOverbend, ENWPlateCrash and GripENWCrash, so only the plain ENWCrash flag goes.
      if (xBuild < 419 && UsesENWTool)
        mValid &= (EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash |
                    EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash |
                    EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash |
                    EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.ReverseMove | EFStatus.ZBWOverrun |
                    EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend | EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash |
                    EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier | EFStatus.NoPlier | EFStatus.WeakErgoPlier |
                    EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged |
                    EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke |
                    EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip |
                    EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList | EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort);
      // This mask leaves out AirHemming and applies to every op below 421. CustomAirGap is kept.
      if (xBuild < 421) // BendRadiusCrash was set as a warning instead of error for everything else
        mValid &= (EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash |
                    EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash |
                    EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash |
                    EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.ReverseMove | EFStatus.ZBWOverrun |
                    EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend | EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash |
                    EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier | EFStatus.NoPlier | EFStatus.WeakErgoPlier |
                    EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged |
                    EFStatus.FGDisengaged | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke |
                    EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip |
                    EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList | EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort);

      // The null-conditional access makes the comparison false when FMachine is null, so the two
      // machine-specific steps below are skipped for such data. The value is computed once here
      // and used only by the guards for 489 and 511.
      bool xIsT7020Family = mTech.FMachine?.Kind == FoldMachine.EKind.T7020;
      // This mask leaves out GripperCrash. GripperOverrun and the GripLJ, GripUJ and GripENW crash
      // flags stay, so only GripperCrash is cleared for data below 440.
      if (xBuild < 440)
        mValid &= (EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash |
                    EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash |
                    EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash |
                    EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.ReverseMove | EFStatus.ZBWOverrun |
                    EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend | EFStatus.LJawCrashOverbend |
                    EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier |
                    EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing |
                    EFStatus.GripperOverrun | EFStatus.BGDisengaged | EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke |
                    EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip |
                    EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList |
                    EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort);
      // This mask leaves out ZBWGaugingCrash. ZBWFrameCrash and the other ZBW flags are kept.
      if (xBuild < 443) // ENST8202-002 / PR 5831262 - ENW Collision Detection Misses Gripper Profiling
        mValid &= (EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash |
                    EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash |
                    EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash |
                    EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.ReverseMove | EFStatus.ZBWOverrun |
                    EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend | EFStatus.LJawCrashOverbend |
                    EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier |
                    EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged |
                    EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke |
                    EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip |
                    EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList |
                    EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort);
      // This step applies only on a T7020 machine below 489. Its mask leaves out RotateOverflow,
      // so the same build on another machine kind keeps that flag.
      if (xBuild < 489 && xIsT7020Family)
        mValid &= (EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash |
                    EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash |
                    EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash |
                    EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip |
                    EFStatus.ReverseMove | EFStatus.ZBWOverrun | EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend | EFStatus.LJawCrashOverbend |
                    EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier |
                    EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged |
                    EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke |
                    EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip |
                    EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList |
                    EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort);
      // This step applies only on a T7020 machine below 511, and its mask leaves out RFrameCrash.
      // A T7020 op at build 500 passes both this step and the 489 step, losing RotateOverflow and
      // RFrameCrash. An op at build 500 on another machine loses neither here.
      if (xBuild < 511 && xIsT7020Family)
        mValid &= (EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash |
                    EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash |
                    EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash |
                    EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.ReverseMove | EFStatus.ZBWOverrun |
                    EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend | EFStatus.LJawCrashOverbend |
                    EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.WeakPlier |
                    EFStatus.NoPlier | EFStatus.WeakErgoPlier | EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged |
                    EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke |
                    EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip |
                    EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList |
                    EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort);
      // This step applies only to section starts below 524. Its mask leaves out BGCrash,
      // ZBWFrameCrash and ZBWGaugingCrash, while RFrameCrash stays in this list.
      if (xBuild < 524 && IsSectionStart) // RFrameCrash irrelevant for section starts
        mValid &= (EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.LJawCrash | EFStatus.BladeCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash |
                    EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.ReverseMove | EFStatus.ZBWOverrun |
                    EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend | EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash |
                    EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier | EFStatus.NoPlier | EFStatus.WeakErgoPlier |
                    EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged |
                    EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke |
                    EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip |
                    EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList | EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort);
      // This step has the highest threshold and applies to every op. Its mask leaves out
      // LJawCrash, so no data below 578 keeps that flag after this method. Each mask names every
      // kept flag explicitly. A member that is in EFStatus but absent from a mask is cleared for
      // all data below that mask's threshold, so a new flag that must survive has to be added to
      // every mask.
      if (xBuild < 578) // BendRadiusCrash correct now, so actually remove it as error flag
        mValid &= (EFStatus.PartPartCrash | EFStatus.UJawCrash | EFStatus.BladeCrash | EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash | EFStatus.ZBWBladeCrash |
                    EFStatus.TableCrash | EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash | EFStatus.HornCrash | EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.ReverseMove |
                    EFStatus.ZBWOverrun | EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend | EFStatus.UJawCrashOverbend | EFStatus.LJawCrashOverbend | EFStatus.GripperCrash | EFStatus.GripLJCrash |
                    EFStatus.GripUJCrash | EFStatus.GripENWCrash | EFStatus.GripENWCrash2 | EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.WeakPlier | EFStatus.NoPlier | EFStatus.WeakErgoPlier |
                    EFStatus.NoErgoPlier | EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.ManualExtract | EFStatus.PartOverturn | EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged |
                    EFStatus.FGDisengaged | EFStatus.AirHemming | EFStatus.MCOverload | EFStatus.BladeOverload | EFStatus.JawOverload | EFStatus.WarnOffCenter | EFStatus.ErrOffCenter | EFStatus.BGStroke |
                    EFStatus.KB40Load | EFStatus.KB40OtherSide | EFStatus.BGUnnecessary | EFStatus.ZBWExcess | EFStatus.CustomAirGap | EFStatus.Use3Rotations | EFStatus.Use2Rotations | EFStatus.FrontGrip |
                    EFStatus.BottomGrip | EFStatus.RotorGrip | EFStatus.StepList | EFStatus.SpanShort | EFStatus.SpanTooShort | EFStatus.ZBWShort | EFStatus.ZBWTooShort);
    }
  } // class FoldOp
} // namespace Flux
