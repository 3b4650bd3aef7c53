/*
 * Keeps a fold machine's or fold tech's carrier settings consistent: four ZBW corner mounts, the
 * ACBL and ACBU flags, and BG with its recentering flag. Sanitize rewrites stored values so that
 * conflicting combinations do not remain. GetUIState hides or disables the fields those rules
 * govern. OnSheafModified runs Sanitize after each change and then refreshes the UI. For a
 * FoldTech site, positions are first copied from its machine and flags are derived from its
 * mounts, sections and ops; a FoldMachine site gets only the shared rules.
 */
using System.Linq;

namespace Flux
{
    public class ZBWCarrierConfig : Sheaf
    {
        /// <summary>
        /// Static, so it is shared by every instance: while any Sanitize runs, a call on any
        /// instance returns at once. This stops property writes inside Sanitize from running
        /// Sanitize again, for example through OnSheafModified.
        /// </summary>
        static bool _sanitizing;

        public ZBWCarrierConfig(ISheafSite site) : base(site) { }

        public void Sanitize()
        {
            // Checked before the try block, so this early return does not reach the finally and
            // cannot clear the flag owned by the outer call.
            if (_sanitizing) return;
            try
            {
                _sanitizing = true;
            FoldMachine machine = Site as FoldMachine;
            if (Site is FoldTech tec) {
                machine = tec.FMachine;
                // Returning inside the try block still runs the finally, so the flag is cleared. A
                // tech without a machine is left untouched.
                if (machine == null)
                    return;
                // The tech's positions always follow its machine's ZBW configuration, overwriting
                // any value stored for the tech.
                ZbwBLPosition = machine.Settings.ZBWConfig.ZbwBLPosition;
                ZbwBRPosition = machine.Settings.ZBWConfig.ZbwBRPosition;
                ZbwTLPosition = machine.Settings.ZBWConfig.ZbwTLPosition;
                ZbwTRPosition = machine.Settings.ZBWConfig.ZbwTRPosition;

                // Any recentering section forces BGInstalled on, and its setter then moves BL and
                // BR from Forward to Backward. This branch never turns BG off.
                if (tec.UnskippedSections.Any(a => a.DoRecenter))
                    BGInstalled = true;

                // Mounts only switch Installed flags on. When the machine cannot carry ACB
                // alongside ZBW, a BotRight mount clears ACBLInstalled and a TopRight mount clears
                // ACBUInstalled.
                foreach (var mount in tec.ZBWMounts) {
                    switch (mount.Kind) {
                    case ZBWMount.EKind.BotLeft:
                        ZbwBLInstalled = true;
                        break;
                    case ZBWMount.EKind.TopLeft:
                        ZbwTLInstalled = true;
                        break;
                    case ZBWMount.EKind.BotRight:
                        ZbwBRInstalled = true;
                        if (machine.ACBAlongsideZBW)
                            break;
                        ACBLInstalled = false;
                        break;
                    case ZBWMount.EKind.TopRight:
                        ZbwTRInstalled = true;
                        if (machine.ACBAlongsideZBW)
                            break;
                        ACBUInstalled = false;
                        break;
                    }
                }
                // TBCPusher is turned on when any unskipped section uses the pusher, and it is
                // never turned off here.
                if (!tec.Settings.TBCPusher)
                    foreach(var sec in tec.UnskippedSections)
                        if(sec.UsePusher) {
                            tec.Settings.TBCPusher = true;
                            break;
                        }
                // Each op using an ACB tries to install it on its side: down folds need ACBL, all
                // other ops need ACBU. The ZBW on that side is marked not installed if the tech
                // has no such mount; then the ACB is installed if the machine allows both or that
                // ZBW is absent, otherwise the op loses its ACB. Example: ACBAlongsideZBW false, a
                // BotRight mount, a down fold with UsesACB. ZbwBRInstalled stays true, so
                // op.UsesACB becomes false.
                foreach(var op in tec.Ops) {
                    if (op.UsesACB) {
                        if(op.IsDownFold) {
                            if(!ACBLInstalled) {
                                if(tec.ZBWMounts.None(a => a.Kind == ZBWMount.EKind.BotRight))
                                    ZbwBRInstalled = false;
                                if (machine.ACBAlongsideZBW || !ZbwBRInstalled) 
                                    ACBLInstalled = true;
                                else
                                    op.UsesACB = false;
                            }
                        } else {
                            if (!ACBUInstalled) {
                                if(tec.ZBWMounts.None(a => a.Kind == ZBWMount.EKind.TopRight))
                                    ZbwTRInstalled = false;
                                if(machine.ACBAlongsideZBW || !ZbwTRInstalled)
                                    ACBUInstalled = true;
                                else
                                    op.UsesACB = false;
                            }
                        }
                    }
                }
            }
            // Reached for a FoldMachine site, or for a FoldTech after the steps above. Any other
            // site has no machine and nothing more changes.
            if (machine == null)
                return;
            // BGInstalled is forced on for a non-rotary machine, a T7020, or one using KB40.
            // GetUIState hides or disables the field in exactly these cases.
            if (!machine.Rotary || machine.Kind == FoldMachine.EKind.T7020 || machine.Settings.UsingKB40)
                BGInstalled = true;
            if (!machine.Rotary)
                AlwaysTryRecenter = false;
            // This repeats the setter's rule for the case where BGInstalled was already stored
            // true, so its setter did not run during this call. The top ZBWs are left as they are.
            if (BGInstalled) {
                if (ZbwBLPosition == EZBWPosition.Forward)
                    ZbwBLPosition = EZBWPosition.Backward;
                if (ZbwBRPosition == EZBWPosition.Forward)
                    ZbwBRPosition = EZBWPosition.Backward;
            }
            else {
                AlwaysTryRecenter = false;
            }
            // Without ACB alongside ZBW, an ACB and the right ZBW on its side exclude each other,
            // and the ACB wins. With it, that ZBW is moved to Backward instead. Example:
            // ACBUInstalled true with alongside false clears ZbwTRInstalled.
            if(!machine.ACBAlongsideZBW) {
                if(ACBLInstalled)
                    ZbwBRInstalled = false;
                if(ACBUInstalled)
                    ZbwTRInstalled = false;
            } else {
                if (ACBLInstalled)
                    ZbwBRPosition = EZBWPosition.Backward;
                if (ACBUInstalled)
                    ZbwTRPosition = EZBWPosition.Backward;
            }
            } finally {
                _sanitizing = false;
            }
        }

        /// <summary>
        /// Returns the display state of one field from current stored values, matching the rules
        /// Sanitize enforces. Unknown is returned where no rule applies, for a site that is neither
        /// a FoldMachine nor a FoldTech, and for a null machine.
        /// </summary>
        public EState GetUIState(SH sh)
        {
            FoldMachine machine;
            if (Site is FoldMachine m)
                machine = m;
            else if (Site is FoldTech tec) {
                machine = tec.FMachine;
                // This check comes before the null-machine test, so it holds even for a tech
                // without a machine. Sanitize derives the tech's value from its sections.
                if (sh == SH.BGInstalled) return EState.Hide;
            } else
                return EState.Unknown;
            if (machine == null)
                return EState.Unknown;
            EState state;
            switch(sh) {
            case SH.BGInstalled:
                if (!machine.Rotary || (machine.Kind == FoldMachine.EKind.T7020))
                    state = EState.Hide;
                else if(machine.Settings.UsingKB40)
                    state = EState.Disable;
                else state = EState.Unknown;
                break;
            case SH.AlwaysTryRecenter:
                if (!machine.Rotary || !BGInstalled)
                    state = EState.Hide;
                else state = EState.Unknown;
                break;
            case SH.ZbwBLPosition:
                if (!ZbwBLInstalled)
                    state = EState.Disable;
                else state = EState.Unknown;
                break;
            // Disabled while ACBLInstalled is set, because Sanitize then either clears
            // ZbwBRInstalled or forces this position to Backward.
            case SH.ZbwBRPosition:
                if (!ZbwBRInstalled || ACBLInstalled)
                    state = EState.Disable;
                else state = EState.Unknown;
                break;
            case SH.ZbwTLPosition:
                if (!ZbwTLInstalled)
                    state = EState.Disable;
                else state = EState.Unknown;
                break;
            case SH.ZbwTRPosition:
                if (!ZbwTRInstalled || ACBUInstalled)
                    state = EState.Disable;
                else state = EState.Unknown;
                break;
            case SH.ACBwithZBW:
            case SH.ACBwithENW:
                if(!ACBLInstalled && !ACBUInstalled)
                    state = EState.Hide;
                else state = EState.Unknown;
                break;
            case SH.ZbwBRInstalled:
                if (ACBLInstalled && !machine.ACBAlongsideZBW)
                    state = EState.Disable;
                else state = EState.Unknown;
                break;
            case SH.ZbwTRInstalled:
                if (ACBUInstalled && !machine.ACBAlongsideZBW)
                    state = EState.Disable;
                else state = EState.Unknown;
                break;
            case SH.ZbwBLLength:
                if (!ZbwBLInstalled)
                    state = EState.Disable;
                else state = EState.Unknown;
                break;
            case SH.ZbwBRLength:
                if (!ZbwBRInstalled)
                    state = EState.Disable;
                else state = EState.Unknown;
                break;
            case SH.ZbwTLLength:
                if (!ZbwTLInstalled)
                    state = EState.Disable;
                else state = EState.Unknown;
                break;
            case SH.ZbwTRLength:
                if (!ZbwTRInstalled)
                    state = EState.Disable;
                else state = EState.Unknown;
                break;
            // Offsets exist only for the two bottom ZBWs. Each is editable only when its ZBW is
            // installed and its position is Custom; an installed ZBW at Backward gives Disable.
            case SH.ZbwBLOffset:
                if (!ZbwBLInstalled || ZbwBLPosition != EZBWPosition.Custom)
                    state = EState.Disable;
                else state = EState.Unknown;
                break;
            case SH.ZbwBROffset:
                if (!ZbwBRInstalled || ZbwBRPosition != EZBWPosition.Custom)
                    state = EState.Disable;
                else state = EState.Unknown;
                break;
            default:
                state = EState.Unknown;
                break;
            }
            return state;
        }

        /// <summary>
        /// The sh argument is unused, so every change re-runs the full Sanitize. The UI is
        /// refreshed afterwards, so GetUIState sees the corrected values.
        /// </summary>
        public void OnSheafModified(SH sh)
        {
            Sanitize();
            Hub.RefreshSheafUI();
        }

        #region ACB
        [GroupNom(1071)] // after ENW
        public bool ACBLInstalled {
            get { return GetB(SH.ACBLInstalled); }
            set { Set(SH.ACBLInstalled, value); } }

        public bool ACBUInstalled {
            get { return GetB(SH.ACBUInstalled); }
            set { Set(SH.ACBUInstalled, value); } }

        public bool ACBwithZBW {
            get { return GetB(SH.ACBwithZBW); }
            set { Set(SH.ACBwithZBW, value); } }

        public bool ACBwithENW {
            get { return GetB(SH.ACBwithENW); }
            set { Set(SH.ACBwithENW, value); } }

        [Range(0, 1000, 1)]
        public int ACBCheckFrequency {
            get { return GetN(SH.ACBCheckFrequency); }
            set { Set(SH.ACBCheckFrequency, value); } }
        #endregion
        #region BG
        public bool BGInstalled {
            get { return GetB(SH.BGInstalled); }
            // The Forward-to-Backward change runs after every assignment, including false, and
            // only for the bottom ZBWs.
            set {
                Set(SH.BGInstalled, value);
                if (ZbwBLPosition == EZBWPosition.Forward)
                    ZbwBLPosition = EZBWPosition.Backward;
                if (ZbwBRPosition == EZBWPosition.Forward)
                    ZbwBRPosition = EZBWPosition.Backward;
            } }

        public bool AlwaysTryRecenter {
            get { return GetB(SH.AlwaysTryRecenter); }
            set { Set(SH.AlwaysTryRecenter, value); } }
        #endregion
        #region ZBW
        [GroupNom(915)] // after Encore
        public bool ZbwTLInstalled {
            get { return GetB(SH.ZbwTLInstalled); }
            set { Set(SH.ZbwTLInstalled, value); } }
        [Range(500, 2000, 10), Length]
        public float ZbwTLLength {
            get { return GetF(SH.ZbwTLLength); }
            set { Set(SH.ZbwTLLength, value); } }
        public EZBWPosition ZbwTLPosition {
            get { return Get<EZBWPosition>(SH.ZbwTLPosition); }
            set { Set(SH.ZbwTLPosition, value); } }

        [GroupNom(916)] // after ZbwTLLenght
        public bool ZbwTRInstalled {
            get { return GetB(SH.ZbwTRInstalled); }
            set { Set(SH.ZbwTRInstalled, value); } }
        [Range(500, 2000, 10), Length]
        public float ZbwTRLength {
            get { return GetF(SH.ZbwTRLength); }
            set { Set(SH.ZbwTRLength, value); } }
        public EZBWPosition ZbwTRPosition {
            get { return Get<EZBWPosition>(SH.ZbwTRPosition); }
            set { Set(SH.ZbwTRPosition, value); } }

        [GroupNom(917)] // after ZbwTRLength
        public bool ZbwBLInstalled {
            get { return GetB(SH.ZbwBLInstalled); }
            set { Set(SH.ZbwBLInstalled, value);  } }
        [Range(500, 2000, 10), Length]
        public float ZbwBLLength {
            get { return GetF(SH.ZbwBLLength); }
            set { Set(SH.ZbwBLLength, value); } }
        public EZBWPosition ZbwBLPosition {
            get { return Get<EZBWPosition>(SH.ZbwBLPosition); }
            set { Set(SH.ZbwBLPosition, value); } }
        [Range(0, 1000, 1), Length]
        public float ZbwBLOffset {
            get { return GetF(SH.ZbwBLOffset); }
            set { Set(SH.ZbwBLOffset, value); } }

        [GroupNom(918)] // after ZbwBLOffset
        public bool ZbwBRInstalled {
            get { return GetB(SH.ZbwBRInstalled); }
            set { Set(SH.ZbwBRInstalled, value); } }
        [Range(500, 2000, 10), Length]
        public float ZbwBRLength {
            get { return GetF(SH.ZbwBRLength); }
            set { Set(SH.ZbwBRLength, value); } }
        public EZBWPosition ZbwBRPosition {
            get { return Get<EZBWPosition>(SH.ZbwBRPosition); }
            set { Set(SH.ZbwBRPosition, value); } }
        [Range(0, 1000, 1), Length]
        public float ZbwBROffset {
            get { return GetF(SH.ZbwBROffset); }
            set { Set(SH.ZbwBROffset, value); } }
        #endregion
    }
}
