/*
 * Resolves this bend's flex sheets from stored UIDs on the first call, hooks change notifications
 * on the setup and its mounts, then clears validity bits in mValid and mCValid and resets stored
 * values according to the build number and revision the owner was saved with. Finally it records
 * the current staple-related values into the _old fields via GetStaplesKey. All of this runs only
 * while _flexes is null.
 */
using System.Linq;

namespace Flux
{
    /// <summary>
    /// 弯曲作业
    /// </summary>
    public sealed partial class BendOp : ISheafSite, IBSimStage, DorlaNiaStage, INotifyPropChanged
    {
        internal void Init()
        {
            // Once _flexes is assigned, later calls skip everything, including the event
            // subscriptions; without this guard a second call would register the same handlers
            // again.
            if (_flexes == null)
            {
                #region 柔性板

                _flexes = new E3Flex[_flexUIDs.Length];
                // The array length matches the UID count. A UID with no matching entity, or one
                // matching an entity that is not an E3Flex, leaves a null slot.
                for (int i = 0; i < _flexUIDs.Length; i++) _flexes[i] = Owner.Model.Entities.FirstOrDefault(a => a.UID == _flexUIDs[i]) as E3Flex;

                if (mSetup != null)
                {
                    mSetup.PWatch(SetupPropChanged);
                    mSetup.Mounts.Changed += OnSetupMountsChanged;
                    // Only mounts present now get a property watcher here; changes to the Mounts
                    // list itself go to OnSetupMountsChanged.
                    mSetup.Mounts.ForEach(a => a.PWatch(MountPropChanged));
                }

                #endregion

                bool wc1_3 = Owner.BMachine?.ECell != default(Sheaf.EBendCell);

                // 兼容修正
                int c = Owner.FXBuildNo;
                // Each threshold check is independent, so an older file gets every clear whose
                // limit it is below. For example, build 300 skips the <295 and <285 resets but
                // still has SelfCrash cleared because 300 < 586.
                if (c < 295) { mPartFlip = EHandlingFlip.Unknown; }
                if (c < 586) { mValid &= ~EBStatus.SelfCrash; }
                if (c <= 257) { mValid &= ~(EBStatus.PunchExcess | EBStatus.PunchOverhang | EBStatus.HoleNearFlex | EBStatus.DieExcess | EBStatus.NoHemmingBar | EBStatus.DieOverhang | EBStatus.BGDieWingCrash | EBStatus.BGCrashTransition | EBStatus.ACBLaserCrash | EBStatus.ACBLengthVeryLow | EBStatus.ACBOneLaserUsed | EBStatus.ClampCrash | EBStatus.ToolNotClamped | EBStatus.AdapterGap | EBStatus.SSCrash | EBStatus.SSBGCrash); }
                if (c < 271) { mValid &= ~EBStatus.ACBLengthLow; }
                if (c < 285) { mValid &= ~EBStatus.FrameCrash;
                    // Only for non-hem bends on a machine whose NCExtension is "dld", and only for
                    // builds below 285.
                    if (!IsHem) { if ("dld" == Owner.BMachine?.NCExtension) { mXSpans = null; } }
                }
                if (c < 335) { mValid &= ~EBStatus.PunchDieCrash; }
                // This line has no build condition, so PunchExcess and DieExcess validity is
                // cleared on every Init.
                mValid &= ~(EBStatus.PunchExcess | EBStatus.DieExcess);
                if (c < 328 && IsHem) { mValid &= ~EBStatus.PunchSpan; }
                if (c < 342 && !BA.Testing) { mRouting = null; }
                if (c < 324) { mIAxisPosition = double.NaN; }
                if (c < 573) { mValid &= ~EBStatus.ClampCrash; }
                if (c < 429) { mValid &= ~EBStatus.BGPunchCrash; }
                if (c < 353) { mValid &= ~(EBStatus.FrameCrash | EBStatus.BGDieCrash | EBStatus.BGDieWingCrash); }
                if (c < 361) { mCValid &= ~EBCStatus.SelfCrash; }
                if (c < 378) { mValid &= ~(EBStatus.HoleNearFlex | EBStatus.BGCrash); }
                if (c < 497) { mValid &= ~EBStatus.FlangeTooNarrow; }
                #region 37414
                // FXBuildRev is a separate counter from FXBuildNo (c) and is compared against its
                // own thresholds.
                if (Owner.FXBuildRev < 37414)
                {
                    mValid &= ~EBStatus.BACrash;
                }
                #endregion
                if (c < 568) { mValid &= ~EBStatus.BedCrash; }
                if (c < 382) { mBendingForce = 0; mValid &= ~EBStatus.MCOverload; }
                if (c < 389) { mValid &= ~EBStatus.RamCrash; }
                if (Owner.FXBuildRev < 40402) { mCValid &= ~EBCStatus.NTCRING2; }
                // This applies to hem bends from builds before 406. When no die mount carries a
                // hem-block tool, the I-axis position gets the same NaN reset used for builds
                // below 324.
                if (c < 406 && IsHem) { if (!DieMounts.Any(a => a.Tool.IsHemBlock)) mIAxisPosition = double.NaN; }
                if (c < 406) { mValid &= ~(EBStatus.PunchOverload | EBStatus.DieOverload); }
                if (c < 409) { mValid &= ~(EBStatus.PunchOverhang | EBStatus.DieOverhang); }
                if (c < 410) { mValid &= ~(EBStatus.PunchCrash | EBStatus.DieCrash); }
                #region SYREREL
                // Syrerel machines get the force reset up to build 412, while other machines only
                // get it below 382.
                if ((Owner.BMachine?.IsSyrerel ?? false) && c < 413) { mBendingForce = 0; mValid &= ~EBStatus.MCOverload; }
                #endregion

                // 压力系数 1.3
                if (c < 413 && (mKind == EBendKind.ClosedHem || mKind == EBendKind.Coining) && Owner.TBSForceMultiplier.EQ(1.3))
                {
                    // Runs only for ClosedHem or Coining bends, and only when the owner's force
                    // multiplier compares equal to 1.3 through EQ.
                    mValid &= ~(EBStatus.PunchOverload | EBStatus.DieOverload);
                }

                if (c < 414) { mCValid &= ~EBCStatus.WrongKind; }
                if (c < 416) { mCValid &=~(EBCStatus.BGSIP2 | EBCStatus.NoStaples); }
                if (c < 438) { mValid &= ~EBStatus.ACBLaserCrash; }
                // Here the check reads mStat, not mValid. FlangeTooNarrow validity is cleared only
                // when that status bit is set and a prebend exists.
                if (c < 459 && (mStat & EBStatus.FlangeTooNarrow) != 0 && Prebend != null) { mValid &= ~EBStatus.FlangeTooNarrow; }
                // Maps the hem kind onto its prebend. OpenHem gives Prebend, and ClosedHem gives
                // PrebendClosed.
                if (c < 559 && (Kind == EBendKind.OpenHem || Kind == EBendKind.ClosedHem)) { Prebend.Kind = Kind == EBendKind.OpenHem ? EBendKind.Prebend : EBendKind.PrebendClosed; }
                if (c < 579) { mValid &= ~EBStatus.DieCrash; }
                #region Staples
                // These staple- and sensor-related clears apply only when the machine's ECell
                // differs from the default value.
                if (wc1_3)
                {
                    #region 37404
                    if (Owner.FXBuildRev < 37404)
                    {
                        mValid &= ~(EBStatus.PunchCrash | EBStatus.BedCrash);
                    }
                    #endregion
                    #region 37419
                    if (Owner.FXBuildRev < 37419)
                    {
                        mCValid &= ~EBCStatus.BGSIP1;
                    }
                    #endregion
                    if (c < 366) { mValid &= ~EBStatus.FloorCrash; }
                    if (c < 439) { mCValid &= ~(EBCStatus.SensorEmpty | EBCStatus.NoSensor | EBCStatus.NoAdapter); }
                    if (c < 446) { mValid &= ~EBStatus.FrameCrash; }
                    if (c < 450) { mCValid &= ~(EBCStatus.NoStaplesPos | EBCStatus.NoStaplesRot); }
                    if (c < 451) { mValid &= ~EBStatus.BGCrash; }
                    if (c < 459) { mValid &= ~EBStatus.BGPunchCrash; }
                    if (c < 514) { mCValid &= ~(EBCStatus.NoStaplesThickLength | EBCStatus.NoStaplesAngLength); }
                    if (c < 551) { mCValid &= ~(EBCStatus.NoStaplesRad); }
                }
                #endregion

                // Runs after all the adjustments above, so the stored _old values reflect the
                // state after those resets.
                GetStaplesKey(out _oldThick, out _oldAngle, out _oldLength,
                              out _oldPunchR, out _oldPunchA,
                              out _oldDieV, out _oldDieR, out _oldDieA, out _oldKind);
            }
        }
    }
}
