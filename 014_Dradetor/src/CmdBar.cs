/*
 * Shows a topmost, rounded window with no taskbar entry, placed 200 units below the main window's
 * top-left corner and holding a single CmdPanel. The last window built is kept in It, and the
 * static members reach the panel through it. Closing is always cancelled, so the bar lives as long
 * as the application. CmdMode is meant for a using block: it sets a spring-loaded command on a
 * given panel, or on the bar when none is given, and puts it back to 0 on Dispose.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Dradetor.Controls;

namespace Dradetor
{
    public class CmdBar: PXWindow
    {
        readonly CmdPanel mPanel;  

        //---------------------------------------------------------------------

        public CmdBar()
        {
            Init("", EFlag.TaskbarNoVis | EFlag.Topmost | EFlag.Rounded, 0);
            // It must be set before SetDefaultCmds, because SetCmds goes through It and does
            // nothing while It is null.
            It = this;
            SetWindowPos();
            mPanel = new CmdPanel() {
                Background = PX.Clr(176,200,200,208).ToBrush(),
                CornerRadius = new CornerRadius(0, 8, 8, 0),
            };
            Panel.Children.Add(mPanel);
            SetDefaultCmds();
            Visibility = Visibility.Visible;
            KeyNotify.Listen(KeyNotify.EClient.CmdBar, KeyWatch);
            Focusable = false;
            Name = "PXLeftCmdBarOption";
            UseLayoutRounding = true;
        }
        public static ECmd SpringLoadedMode { set { It.mPanel.SpringLoadedMode = value; } }
        public ECmd[] Cmds => It.mPanel.Cmds;
        public static CmdBar It { get; private set; }
        public static ECmd SelectedCmd { 
            // Reports 0 when no bar has been built yet, so callers can read this before start-up
            // finishes.
            get => It == null ? 0 : It.mPanel.SelectedCmd;
            set {if (It != null) It.mPanel.SelectedCmd = value;}
        }
        public bool NeedLabels {set { mPanel.NeedLabels = value; }}
        public static void SetCmds(params ECmd[] cmds) {
            if (It!=null) It.mPanel.SetCmds(cmds, true);
        }
        public static void SetDefaultCmds() { SetCmds(ECmd.Edit, ECmd.Pan, ECmd.Zoom, ECmd.Select, ECmd.Create); }
        /// <summary>
        /// Call again after the main window moves; the bar does not follow the main window by
        /// itself.
        /// </summary>
        public void SetWindowPos() { Left = PX.MainWin.Left; Top = PX.MainWin.Top+200; }

        //---------------------------------------------------------------------

        protected override void OnClosing(CancelEventArgs e) { e.Cancel = true; }
    }

    /// <summary>
    /// Pair each construction with exactly one Dispose; Dispose writes 0 rather than any earlier
    /// mode, so nested scopes do not restore the outer mode.
    /// </summary>
    public class CmdMode: IDisposable
    {
        CmdPanel mPanel;
        public CmdMode(ECmd cmd) : this(null, cmd) {}
        public CmdMode(CmdPanel panel, ECmd cmd) 
        {
            mPanel = panel;
            if (mPanel == null)
                CmdBar.SpringLoadedMode = cmd;
            else
                mPanel.SpringLoadedMode = cmd;
        }
        public void Dispose() 
        {
            if (mPanel == null)
                CmdBar.SpringLoadedMode = 0;
            else
                mPanel.SpringLoadedMode = 0;
        }
    }
}
