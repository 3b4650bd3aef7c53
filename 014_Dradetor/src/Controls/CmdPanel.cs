/*
 * Builds a vertical bar of command icons, with optional captions, and turns clicks and unmodified
 * key presses into PX.IssueCmd calls. SetCmds installs the commands to show. Refresh then rebuilds
 * every child control, and selection, spring-loaded mode, captions, enabled state and language
 * changes also go through that full rebuild. While the panel is loaded, keys reach SendKey through
 * KeyNotify and are resolved through two parallel static tables. Commands in the disabled set get
 * the disabled icon style, and both clicks and keys ignore them.
 */
using PrecX;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace Dradetor.Controls
{
    public class CmdPanel : Border, INotifyPropChanged
    {
        /// <summary>
        /// Paired by index with mKeys, so the key at position i triggers the command at position i,
        /// and both arrays must keep the same length and order. Keys such as R, W, S, E, Back and
        /// Escape repeat, and SendKey picks the first pairing whose command is shown and enabled.
        /// </summary>
        private static ECmd[] mKeyCmd = new ECmd[]
        {   
            ECmd.Undo,              //   1: W
            ECmd.Open,              //   2: O
            ECmd.More,              //   3: L
            ECmd.Settings,          //   4: T
            ECmd.Config,            //   5: J
            ECmd.Redo,              //   6: F
            ECmd.Nest2,             //   7: S
            ECmd.View3D,            //   8: P
            ECmd.Spreadsheet,       //   9: A
            ECmd.Pencil,            //  10: E
            ECmd.Tag,               //  11: R
            ECmd.UndoAll,           //  12: R
            ECmd.Help,              //  13: F1
            ECmd.RHclose,           //  14: Back
            ECmd.Seamed,            //  15: W
            ECmd.SortOrder,         //  16: W
            ECmd.Shake,             //  17: S
            ECmd.Flex,              //  18: F8
            ECmd.Nest,              //  19: N
            ECmd.Label,             //  20: V
            ECmd.Queue,             //  21: E
            ECmd.CancelQPack,       //  22: U
            ECmd.Send,              //  23: C
            ECmd.OCsv,              //  24: D
            ECmd.Unnest,            //  25: J
            ECmd.Arrange,           //  26: N
            ECmd.Draw,              //  27: P
            ECmd.Freeze,            //  28: G
            ECmd.FrontView,         //  29: Space
            ECmd.RightView,         //  30: Back
            ECmd.Release,           //  31: Escape
            ECmd.General,           //  32: R
            ECmd.RenameAs,          //  33: E
            ECmd.Cancel,            //  34: Escape
            ECmd.Info,              //  35: I
            ECmd.NestJob,           //  36: O
        };

        /// <summary>
        /// Icon name per command, looked up by Refresh for every shown command except Blank;
        /// showing a command without an entry here makes the indexer throw.
        /// </summary>
        private static Dictionary<ECmd, string> sCmdImages = new Dictionary<ECmd, string>()
        {
            [ECmd.Open] = "document",
            [ECmd.Settings] = "settings",
            [ECmd.Info] = "info",
            [ECmd.Help] = "literature",
            [ECmd.Pencil] = "pencil",
            [ECmd.AddRow] = "plus",
            [ECmd.Eng] = "engineering",
            [ECmd.Shake] = "playfilm",
            [ECmd.Robot1] = "robot",
            [ECmd.ViewShot] = "camera",
            [ECmd.TrimBox] = "ruler",
            [ECmd.Blank] = "blank",
            [ECmd.Forward] = "sorting",
            [ECmd.Back] = "sorting-back",
            [ECmd.Tag] = "tag",
            [ECmd.RackInfo] = "globe",
            [ECmd.InventoryQty] = "inventory",
            [ECmd.Robot3] = "robot-dim",
            [ECmd.More] = "coins",
            [ECmd.Redo] = "factory",
            [ECmd.Config] = "ticket",
            [ECmd.OrdDets] = "pencil",
            [ECmd.UndoAll] = "signpost",
            [ECmd.UndoAll2] = "inventory",
            [ECmd.View3D] = "3dpart",
            [ECmd.Spreadsheet] = "halfbox",
            [ECmd.Nest] = "plus",
            [ECmd.Flex] = "idea",
            [ECmd.Nest2] = "sheets",
            [ECmd.Unnest] = "box",
            [ECmd.Arrange] = "layout",
            [ECmd.Draw] = "2dpart",
            [ECmd.RHclose] = "back",
            [ECmd.Undo] = "signpost",
            [ECmd.Seamed] = "signpost",
            [ECmd.SortOrder] = "signpost",
            [ECmd.Label] = "eye",
            [ECmd.Queue] = "pencil",
            [ECmd.CancelQPack] = "users",
            [ECmd.Send] = "handshake",
            [ECmd.OCsv] = "folder",
            [ECmd.ExportQpack] = "csvdown",
            [ECmd.Freeze] = "goto",
            [ECmd.FrontView] = "right",
            [ECmd.RightView] = "left",
            [ECmd.Release] = "cancel",
            [ECmd.General] = "restart",
            [ECmd.RenameAs] = "rename",
            [ECmd.Cancel] = "cancel",

            [ECmd.Orders] = "orders",
            [ECmd.NestJob] = "nestjob",
        };

        /// <summary>
        /// Counts constructed panels, so the first panel listens as KeyNotify client CmdPanel1 and
        /// every later one as CmdPanel2.
        /// </summary>
        private static int snID = 0;
        private int ID;

        private static Key[] mKeys = new Key[]
        {
            Key.W, Key.O, Key.L, Key.T, Key.J, Key.F, Key.S, Key.P, Key.A, Key.E,
            Key.R, Key.R, 
            Key.F1, Key.Back, Key.W, Key.W, Key.S, Key.F8,
            Key.N, Key.V, 
            Key.E, Key.U, 
            Key.C, Key.D, Key.J, Key.N, 
            Key.P, Key.G, 
            Key.Space, Key.Back, Key.Escape,
            Key.R, Key.E, Key.Escape, Key.I, Key.O,
        };

        private ECmd mSpringLoadedMode;
        private ECmd mSelectedCmd;

        private bool mNeedLabels;
        /// <summary>
        /// Armed on mouse-down over a panel button and consumed on mouse-up, so a release runs a
        /// command only after a press on the panel.
        /// </summary>
        private bool mCmdReady;
        /// <summary>
        /// Disabled commands; they survive SetCmds only when reset is false or the list is
        /// unchanged with nothing selected.
        /// </summary>
        private readonly HashSet<ECmd> mDisabled;

        private PropChangedHandler mPCHandler;

        private StackPanel mStack;

        private ECmd[] mCmds;

        public CmdPanel()
        {
            ID = ++snID;
            mDisabled = new HashSet<ECmd>();
            try
            {
                // Lets CorePropChanged apply the caption setting while the panel is alive.
                PX.Settings.SSite.PWatch(CorePropChanged);

                mStack = new StackPanel();

                Background = PX.Clr(176, 200, 200, 208).ToBrush();
                CornerRadius = new CornerRadius(0, 8, 8, 0);
                
                Child = mStack;

                Loaded += OnLoaded;
                Unloaded += OnUnloaded;

                // Key listening starts here and is renewed on each Loaded event.
                mNeedLabels = PX.Env.CmdBarCaption;
                SetKeyBinding();
            }
            catch { }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            PX.LanguageChanged += PX_LanguageChanged;
            SetKeyBinding(true);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            PX.LanguageChanged -= PX_LanguageChanged;
            SetKeyBinding(false);
        }

        /// <summary>
        /// Stopping first keeps a panel from being registered twice, since both the constructor and
        /// every Loaded event register it.
        /// </summary>
        private void SetKeyBinding(bool iYes = true) 
        {
            if (iYes)
            {
                KeyNotify.StopListening(SendKey);
                KeyNotify.Listen(ID == 1 ? KeyNotify.EClient.CmdPanel1 : KeyNotify.EClient.CmdPanel2, SendKey);
            }
            else
            {
                KeyNotify.StopListening(SendKey);
            }
        }

        private void PX_LanguageChanged(object sender, EventArgs e)
        {
            Refresh();
        }

        public ECmd SpringLoadedMode
        {
            set { mSpringLoadedMode = value; Refresh(); }
        }

        public ECmd[] Cmds => mCmds;

        public ECmd SelectedCmd
        {
            get => mSelectedCmd;
            // Only a real change rebuilds the icons and notifies watchers.
            set { if (mSelectedCmd != value) { mSelectedCmd = value; Refresh(); PFire(EProp.SelectedCmd); } }
        }

        public bool NeedLabels
        {
            set {if (mNeedLabels != value) { mNeedLabels = value; Refresh(); } }
        }

        private void CorePropChanged(object sender, EProp prop)
        {
            if (prop == EProp.CmdBarCaption)
                NeedLabels = PX.Env.CmdBarCaption;
        }

        /// <summary>
        /// Returns true when the key was consumed; any held modifier makes the panel ignore it. For
        /// R the loop tries Tag first, then UndoAll, and the first one that is in mCmds and not
        /// disabled is handed to PX.Post instead of being issued inline.
        /// </summary>
        public bool SendKey(Key key)
        {
            if (Keyboard.Modifiers != ModifierKeys.None)
                return false;

            for (int i = 0, n = mKeys.Length; i < n; i++)
            {
                if (key == mKeys[i])
                {
                    ECmd cmd = mKeyCmd[i];
                    if (mCmds != null && mCmds.Contains(cmd) && !mDisabled.Contains(cmd))
                    {
                        PX.Post(() => PX.IssueCmd(cmd));
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// While another element holds mouse capture, the press is left unhandled and arms nothing;
        /// otherwise the event is handled and mCmdReady is armed.
        /// </summary>
        private void CmdPreviewClick(object sender, MouseButtonEventArgs e)
        {
            if (Mouse.Captured != null)
            {
                return;
            }
            e.Handled = true;
            mCmdReady = true;
        }

        /// <summary>
        /// Runs the command in the sender's Tag only when a press armed mCmdReady and no FileDialog
        /// is running, then disarms, so one press yields at most one command. Icons and captions
        /// both carry the command in Tag.
        /// </summary>
        private void CmdClicked(object sender, MouseButtonEventArgs e)
        {
            if (!mCmdReady || FileDialog.IsRunning) return;
            mCmdReady = false;

            bool CanExec(ECmd cmd) { return !mDisabled.Contains(cmd); }

            if (sender is FrameworkElement border)
            {
                if (border.Tag is ECmd cmd && CanExec(cmd))
                {
                    PX.IssueCmd(cmd);
                }
            }
        }
    
        /// <summary>
        /// Discards and recreates every child from mCmds, so mCmds must be set before this runs.
        /// </summary>
        private void Refresh()
        {
            mStack.Children.Clear();

            Brush gray = Color32.Gray(101).ToBrush();
            Brush white = PX.Clr(1, 255, 255, 255).ToBrush();

            // Japanese uses a 4-unit left margin and centred captions; other languages use 13
            // units and left alignment.
            bool ja = PX.Env.Language == ELanguage.Ja;

            foreach (var cmd in mCmds)
            {
                // Blank becomes a 24-high spacer with no icon, tooltip or handlers; without
                // captions each button gets a 12-unit bottom gap instead.
                var b = new Border()
                {
                    Width = 32,
                    Height = cmd == ECmd.Blank ? 24 : 32,
                    Margin = Geo.Thk(ja ? 4 : 13, 2, 0, mNeedLabels ? 0 : 12),
                    Background = white,
                    Tag = cmd,
                };

                if (!ja)
                {
                    b.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                }

                mStack.Children.Add(b);

                if (cmd == ECmd.Blank)
                {
                    continue;
                }

                // WPF raises ToolTipOpening only when ToolTip is non-null, so this placeholder
                // lets OnCmdTooltipOpening build the real text on demand.
                b.ToolTip = "?";
                b.ToolTipOpening += OnCmdTooltipOpening;

                var image = GetTBImage(sCmdImages[cmd], mDisabled.Contains(cmd) ? UI.EIconStyle.Disabled : UI.EIconStyle.Normal);
             
                if (!ja) image.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

                // A set spring-loaded mode takes over the highlight: with mode Nest and selection
                // Draw, only Nest glows.
                bool BgSelected = false;

                if (mSpringLoadedMode != ECmd.None)
                {
                    BgSelected = cmd == mSpringLoadedMode;
                }
                else
                {
                    BgSelected = cmd == mSelectedCmd;
                }

                if (!BgSelected)
                {
                    b.Child = image;
                }
                else
                {
                    // A blurred alpha-mask copy is added to the Canvas first, so the normal icon
                    // is drawn over its own glow.
                    var cp = new Canvas() { Width = ja ? 28 : 32, Height = 28 };
                    var glowimg = GetTBImage(sCmdImages[cmd], UI.EIconStyle.AlphaMask);
                    glowimg.Effect = new BlurEffect() { Radius = Theme.IconGlowRadius };

                    cp.Children.Add(glowimg);
                    cp.Children.Add(image);

                    b.Child = cp;
                }

                b.PreviewMouseDown += CmdPreviewClick;
                b.MouseUp += CmdClicked;

                if (mNeedLabels)
                {
                    string name = XLator.XL(cmd);
                    if (PX.Env.Language == ELanguage.Ja) name = name.ToLower();
                    var lbl = new Label()
                    { 
                        Margin = Geo.Thk(ja ? 4 : 12, -2, 2, 8),
                        Foreground = gray,
                        Padding = Geo.Thk(0),
                        Content = name,
                        HorizontalContentAlignment = ja ? HorizontalAlignment.Center : HorizontalAlignment.Left,
                        Background = white,
                        Tag = cmd,
                    }.SetFont(Theme.EFont.Small);

                    lbl.PreviewMouseDown += CmdPreviewClick;
                    lbl.MouseUp += CmdClicked;

                    mStack.Children.Add(lbl);
                }
            }

            Height = mStack.Measure(true).Height;
        }

        /// <summary>
        /// Prefers the 64-pixel icon and falls back to 32, then shows it at most 28 wide: 64 shows
        /// at 28, while 16 stays 16.
        /// </summary>
        private Image GetTBImage(string name, UI.EIconStyle style = UI.EIconStyle.Normal)
        {
            BitmapSource icon = UI.GetUIIcon(name, 64, style);
            if (icon == null) icon = UI.GetUIIcon(name, 32, style);
            return icon.ToImage(icon.PixelWidth < 28 ? icon.PixelWidth : 28);
        }

        /// <summary>
        /// Returns the previous list, possibly null, so callers can restore it. None entries are
        /// dropped. An unchanged list with nothing selected returns early, with no rebuild, and
        /// keeps the disabled set even if reset is true. A selection missing from the new list is
        /// cleared without firing SelectedCmd.
        /// </summary>
        public ECmd[] SetCmds(ECmd[] cmds, bool reset = true)
        {
            ECmd[] old = mCmds;
            ECmd[] next = cmds.Where(a => a != ECmd.None).ToArray();
            if (mCmds != null && next.SequenceEqual(mCmds) && mSelectedCmd == ECmd.None)
                return old;

            if (!next.Contains(mSelectedCmd))
            {
                mSelectedCmd = ECmd.None;
            }

            mCmds = next;
            
            UI.UIExec(Refresh);
            
            if (reset) mDisabled.Clear();
            
            return old;
        }

        /// <summary>
        /// HashSet Add and Remove report whether anything changed, so a rebuild happens only when
        /// the state flips for a command that is shown.
        /// </summary>
        internal void SetEnabled(ECmd cmd, bool yes)
        {
            bool changed;
            if (yes)
            {
                changed = mDisabled.Remove(cmd);
            }
            else
            {
                changed = mDisabled.Add(cmd);
            }
            if (changed && mCmds.Contains(cmd))
            {
                Refresh();
            }
        }

        /// <summary>
        /// Looks up ECmd.&lt;name&gt;.Tooltip, for example ECmd.Open.Tooltip, through
        /// XLator.EnglishName. A non-null result is rendered as markdown; otherwise the bare enum
        /// name is shown.
        /// </summary>
        private static void OnCmdTooltipOpening(object sender, ToolTipEventArgs e)
        {
            var b = sender as Border;
            ECmd cmd = (ECmd)b.Tag;
            string key = "ECmd." + cmd.ToString() + ".Tooltip";
            key = XLator.EnglishName(key);
            if (key != null)
            {
                b.ToolTip = Markdown.Render(key, Theme.EFont.Small);
            }
            else
            {
                b.ToolTip = cmd.ToString();
            }
        }

        #region INotifyPropChanged
        /// <summary>
        /// CallerFilePath and CallerLineNumber supply the registering call site, which is passed
        /// with the handler to PX.PWatch.
        /// </summary>
        public void PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
        {
            PX.PWatch(ref mPCHandler, handler, file, line);
        }

        public void PUnwatch(PropChangedHandler handler)
        {
            PX.PUnwatch(ref mPCHandler, handler);
        }

        public void PFire(EProp prop)
        {
            mPCHandler.Fire(this, prop);
        }
        #endregion INotifyPropChanged
    }
}
