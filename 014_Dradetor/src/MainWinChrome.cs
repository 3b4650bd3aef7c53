/*
 * Builds the main window's title-bar controls: icons for user, minimize, maximize/restore and
 * close, laid out left to right. They act on PX.MainWin. The static mRestored flag remembers the
 * chosen window mode across instances, and a new chrome applies it on construction. F11 and Ctrl+L
 * come in through KeyNotify. The user icon's tooltip stays "?" until it opens with a signed-in
 * user, and is reset to "?" when the session ends.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;

namespace Dradetor
{
    [PStatic]
    public class MainWinChrome: StackPanel
    {
        Image mUser, mRestoreImg;
        /// <summary>
        /// Static so the restored or maximized choice survives the chrome being rebuilt.
        /// </summary>
        [PStatic]
        static bool mRestored;

        public MainWinChrome()
        {
            Orientation = Orientation.Horizontal;

            var minBox = UI.Icon("minimize").SetMargin(12, 0, 12, 0).SetTooltip(Str._Minimize);
            minBox.MouseDown += (s, e) => { PX.MainWin.WindowState = WindowState.Minimized; };
            mRestoreImg = UI.Icon("restore").SetMargin(12, 0, 12, 0).SetTooltip(Str._Maximize);
            mRestoreImg.MouseDown += ToggleFullScreen;
            var closeBox = UI.Icon("close").SetMargin(12, 0, 12, 0).SetTooltip(Str._Close);
            closeBox.MouseDown += (s, e) => { PX.MainWin.Close(); };

            KeyNotify.Listen(KeyNotify.EClient.MainWindow, KeyWatch);

            // The window is always sized to the work area first; only the restored mode also
            // switches it to Normal, otherwise it is maximized.
            DoRestore(mRestored);
            if (mRestored)
                mRestoreImg.Source = UI.GetUIIcon("maximize", 16);
            else
                PX.MainWin.WindowState = WindowState.Maximized;

            mUser = UI.Icon("user").SetMargin(12, 0, 12, 0).SetTooltip(Str._Close); 
            mUser.ToolTip = "?";
            mUser.ToolTipOpening += (a,b) => UpdateUserTip();
            DB.UserSessionChanged+= (userid) => {
                if (userid.IsNil())
                    mUser.ToolTip = "?"; 
            };
            mUser.MouseDown += OnUserCmd;

            this.Add(mUser).Add(minBox).Add(mRestoreImg).Add(closeBox);
        }
        /// <summary>
        /// Maximized goes to Normal at work-area size and shows the maximize icon; any other state,
        /// minimized included, maximizes and shows the restore icon.
        /// </summary>
        public void Toggle()
        {
            if (PX.MainWin.WindowState == WindowState.Maximized)
            {
                DoRestore(true);
                mRestoreImg.Source = UI.GetUIIcon("maximize", 16);
                mRestored = true;
            }
            else
            {
                PX.MainWin.WindowState = WindowState.Maximized;
                mRestoreImg.Source = UI.GetUIIcon("restore", 16);
                mRestored = false;
            }
        }
        void UpdateUserTip() 
        {
            // Renders the tooltip only over the "?" placeholder and only while a user name is
            // present, so later openings reuse the rendered text.
            if ((mUser.ToolTip?.ToString() ?? "") == "?" && !DB.UserName.IsBlank())
                mUser.ToolTip = Markdown.Render($"*{DB.User.FullName}*\n`{DB.User.Roles.XL()}`\n\n{XLator.XL(Str._LogoutComment, "*Ctl+L*")}");
        }
        void OnUserCmd(object sender, MouseButtonEventArgs e) 
        {
            EGTag[] options = { EGTag.EditUserInformation, EGTag.ChangePassword, EGTag.SignOut };
            int sel = UI.PickOne(options.Select(x => x.XL()), -1);
            // A negative index means nothing was picked.
            if (sel < 0)
                return;
            switch (options[sel])
            {
                case EGTag.EditUserInformation:
                    Hub.DoUserOp(EUserOp.ShowInformation, null);
                    // Resets the placeholder so the next hover renders the possibly edited user
                    // details.
                    mUser.ToolTip = "?";
                    break;
                case EGTag.ChangePassword:
                    if (Hub.DoUserOp(EUserOp.ChangePassword, null) != null)
                        BA.Out(EOut.Warn, XLator.XL(Str._PasswordChanged));
                    break;
                case EGTag.SignOut:
                    DoLogout();                           
                    break;
            }
        }
        /// <summary>
        /// Returns true when the key was consumed, which F11 and Ctrl+L always are.
        /// </summary>
        bool KeyWatch(Key key)
        {
            if (key == Key.F11)
            {
                ToggleFullScreen(null, null); return true;
            }
            if (key == Key.L && UI.CtrlPressed) { DoLogout(); return true; }
            return false;
        }
        void DoLogout()
        {
            DB.Logout();
            UpdateUserTip();
        }
        /// <summary>
        /// Uses the work area of the screen given by PX.ScreenNo, converted from device pixels by
        /// dividing by PX.DPIScale; a negative number uses SystemParameters.WorkArea. Example: a
        /// 2880×1800 area at scale 1.5 gives 1920×1200.
        /// </summary>
        void DoRestore(bool setState)
        {
			Rect screenarea = SystemParameters.WorkArea;
            if (PX.ScreenNo >= 0)
			{
				var rct = System.Windows.Forms.Screen.AllScreens[PX.ScreenNo].WorkingArea;
                float dpi = PX.DPIScale;
				screenarea = new Rect(rct.Left/dpi, rct.Top/dpi, rct.Size.Width/dpi, rct.Size.Height/dpi);
			}
            var win = PX.MainWin;
            win.Left = screenarea.Left;
            win.Top = screenarea.Top;
            win.Width = screenarea.Width;
            win.Height = screenarea.Height;
            if (setState)
                win.WindowState = WindowState.Normal;
        }

        void ToggleFullScreen(object sender, MouseButtonEventArgs e)
        {
            Toggle();
        }
    }
}
