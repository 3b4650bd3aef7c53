/*
 * Code-behind for a window that draws its own frame and caption buttons. A hook on the native
 * window procedure adjusts two messages: the min/max query, so a maximized window fills the work
 * area of its nearest monitor, and size-changing notifications, which are clamped to MinWidth and
 * MinHeight. The remaining handlers serve the custom title bar: dragging, toggling maximize on
 * double-click, caption buttons, the system menu, and swapping the Restore and Maximize buttons as
 * the state changes. The Yes and No buttons set DialogResult, which ends the modal ShowDialog and
 * becomes the value the view model returns.
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using Valdano.Installation.UpdateChecker.ViewInterfaces;
using Valdano.Utilities.MVVM;

namespace Valdano.Installation.UpdateChecker.Views
{
    public partial class TcMainWindow : TiMainWindow
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TcMainWindow"/> class.
        /// </summary>
        public TcMainWindow()
        {
            InitializeComponent();
        }

        #endregion
        /// <summary>
        /// The hook is added only when an HwndSource is found for the window's handle.
        /// </summary>
        public override void OnApplyTemplate()
        {
            var hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            if (hwndSource != null)
                hwndSource.AddHook(WindowProc);
        }

        /// <summary>
        /// Returns zero for every message; setting handled tells WPF to skip its own processing of
        /// that message.
        /// </summary>
        private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref Boolean handled)
        {
            switch (msg)
            {
                case 0x0024:
                    WmGetMinMaxInfo(hwnd, lParam);
                    handled = true;
                    break;
                case 0x0046:
                {
                    // Reads the proposed position and size; edits take effect only when copied
                    // back into the same lParam buffer.
                    var wp = (TsWindowpos) Marshal.PtrToStructure(lParam, typeof (TsWindowpos));

                    // With the Nosize flag set the size is not changing, so there is nothing to
                    // clamp.
                    if ((wp.flags & (int) TeSwp.Nosize) != 0)
                        return IntPtr.Zero;
                    var source = HwndSource.FromHwnd(hwnd);
                    if ((Window) source.RootVisual == null)
                        return IntPtr.Zero;

                    // Clamps each dimension on its own: a proposed width of 300 with MinWidth 400
                    // becomes 400, while a width of 500 is left alone; nothing is written back
                    // when both already meet their minimums.
                    var changedPos = false;
                    if (wp.cx < MinWidth)
                    {
                        wp.cx = (int) MinWidth;
                        changedPos = true;
                    }
                    if (wp.cy < MinHeight)
                    {
                        wp.cy = (int) MinHeight;
                        changedPos = true;
                    }

                    if (!changedPos)
                        return IntPtr.Zero;
                    Marshal.StructureToPtr(wp, lParam, true);
                    handled = true;
                }
                break;
            }

            return (IntPtr) 0;
        }


        /// <summary>
        /// Fills in the maximized size and position reported to Windows: the position is the work
        /// area's offset from the monitor origin and the size is the work area's extent. For a
        /// monitor at (0,0,1920,1080) with a work area of (0,0,1920,1040), the maximized window
        /// sits at (0,0) with a size of 1920 by 1040. If no monitor is found, the structure is
        /// written back unchanged.
        /// </summary>
        private void WmGetMinMaxInfo(IntPtr hwnd, IntPtr lParam)
        {
            var mmi = (TsMinmaxinfo) Marshal.PtrToStructure(lParam, typeof (TsMinmaxinfo));

            // Adjust the maximized size and position to fit the work area of the correct monitor
            var MONITOR_DEFAULTTONEAREST = 0x00000002;
            var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);

            if (monitor != IntPtr.Zero)
            {
                // GetMonitorInfo fills this instance in place; cbSize is preset to the marshalled
                // size, as that API requires.
                var monitorInfo = new TcMonitorinfo();
                GetMonitorInfo(monitor, monitorInfo);
                var rcWorkArea = monitorInfo.rcWork;
                var rcMonitorArea = monitorInfo.rcMonitor;
                mmi.ptMaxPosition.x = Math.Abs(rcWorkArea.left - rcMonitorArea.left);
                mmi.ptMaxPosition.y = Math.Abs(rcWorkArea.top - rcMonitorArea.top);
                mmi.ptMaxSize.x = Math.Abs(rcWorkArea.right - rcWorkArea.left);
                mmi.ptMaxSize.y = Math.Abs(rcWorkArea.bottom - rcWorkArea.top);
            }

            Marshal.StructureToPtr(mmi, lParam, true);
        }

        [DllImport("user32")]
        internal static extern bool GetMonitorInfo(IntPtr hMonitor, TcMonitorinfo lpmi);

        [DllImport("User32")]
        internal static extern IntPtr MonitorFromWindow(IntPtr handle, int flags);

        /// <summary>
        /// Native layout types mirroring Win32 structures; field order must not change, because
        /// sequential layout marshals fields in declaration order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct TsPoint
        {
            public Int32 x;
            public Int32 y;

            public TsPoint(Int32 x, Int32 y)
            {
                this.x = x;
                this.y = y;
            }
        }

        /// <summary>
        /// A class rather than a struct, so it is passed by reference and the native call can fill
        /// it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public class TcMonitorinfo
        {
            public Int32 cbSize = Marshal.SizeOf(typeof (TcMonitorinfo));
            public TsRect rcMonitor = new TsRect();
            public TsRect rcWork = new TsRect();
            public Int32 dwFlags;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 0)]
        public struct TsRect
        {
            public Int32 left;
            public Int32 top;
            public Int32 right;
            public Int32 bottom;

            public static readonly TsRect Empty = new TsRect();

            public Int32 Width
            {
                get { return Math.Abs(right - left); }
            }

            public Int32 Height
            {
                get { return bottom - top; }
            }

            public TsRect(Int32 left, Int32 top, Int32 right, Int32 bottom)
            {
                this.left = left;
                this.top = top;
                this.right = right;
                this.bottom = bottom;
            }

            public TsRect(TsRect rcSrc)
            {
                left = rcSrc.left;
                top = rcSrc.top;
                right = rcSrc.right;
                bottom = rcSrc.bottom;
            }

            /// <summary>
            /// A rectangle with zero or negative extent on either axis counts as empty, e.g. left
            /// 10 and right 10.
            /// </summary>
            public Boolean IsEmpty
            {
                get
                {
                    return left >= right || top >= bottom;
                }
            }

            /// <summary> Return a user friendly representation of this struct </summary>
            public override String ToString()
            {
                if (this == Empty) { return "RECT {Empty}"; }
                return "RECT { left : " + left + " / top : " + top + " / right : " + right + " / bottom : " + bottom + " }";
            }

            /// <summary> Determine if 2 RECT are equal (deep compare) </summary>
            public override Boolean Equals(Object obj)
            {
                if (!(obj is TsRect)) { return false; }
                return (this == (TsRect) obj);
            }

            /// <summary>Return the HashCode for this struct (not garanteed to be unique)</summary>
            public override Int32 GetHashCode()
            {
                // Sums the field hashes, so equal rectangles hash alike, though different ones may
                // collide.
                return left.GetHashCode() + top.GetHashCode() + right.GetHashCode() + bottom.GetHashCode();
            }

            /// <summary> Determine if 2 RECT are equal (deep compare)</summary>
            public static Boolean operator ==(TsRect rect1, TsRect rect2)
            {
                return (rect1.left == rect2.left && rect1.top == rect2.top
                        && rect1.right == rect2.right && rect1.bottom == rect2.bottom);
            }

            /// <summary> Determine if 2 RECT are different(deep compare)</summary>
            public static Boolean operator !=(TsRect rect1, TsRect rect2)
            {
                return !(rect1 == rect2);
            }
        }

        /// <summary>
        /// ResizeWindow adds these values to 61440 to form the system command argument.
        /// </summary>
        public enum TeResizeDirection
        {
            Left = 1,
            Right = 2,
            Top = 3,
            TopLeft = 4,
            TopRight = 5,
            Bottom = 6,
            BottomLeft = 7,
            BottomRight = 8
        }

        private enum TeSwp : uint
        {
            Nosize = 0x0001,
            Nomove = 0x0002,
            Nozorder = 0x0004,
            Noredraw = 0x0008,
            Noactivate = 0x0010,
            Framechanged = 0x0020,
            Showwindow = 0x0040,
            Hidewindow = 0x0080,
            Nocopybits = 0x0100,
            Noownerzorder = 0x0200,
            Nosendchanging = 0x0400
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct TsMinmaxinfo
        {
            public TsPoint ptReserved;
            public TsPoint ptMaxSize;
            public TsPoint ptMaxPosition;
            public TsPoint ptMinTrackSize;
            public TsPoint ptMaxTrackSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct TsWindowpos
        {
            public IntPtr hwnd;
            public IntPtr hwndInsertAfter;
            public Int32 x;
            public Int32 y;
            public Int32 cx;
            public Int32 cy;
            public Int32 flags;
        }

        /// <summary>
        /// Assigned by InitializeWindowSource; ResizeWindow needs it set first.
        /// </summary>
        private HwndSource hwndSource;
        private const int wmSyscommand = 0x0112;
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, UInt32 msg, IntPtr wParam, IntPtr lParam);

        private void InitializeWindowSource(object sender, EventArgs e)
        {
            hwndSource = PresentationSource.FromVisual((Visual) sender) as HwndSource;
        }

        /// <summary>
        /// Sends a system command to this window with wParam of 61440 plus the direction value,
        /// e.g. BottomRight (8) gives 61448.
        /// </summary>
        private void ResizeWindow(TeResizeDirection direction)
        {
            SendMessage(hwndSource.Handle, wmSyscommand, (IntPtr) (61440 + (int) direction), IntPtr.Zero);
        }

        /// <summary>
        /// Adds WindowProc once the native handle exists at source initialization.
        /// </summary>
        private void WinSourceInitialized(object sender, EventArgs e)
        {
            var hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            hwndSource.AddHook(WindowProc);
        }


        private void CloseExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            Close();
            e.Handled = true;
        }

        /// <summary>
        /// Close is always available; marking the query handled stops it from routing further.
        /// </summary>
        private void CloseCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
            e.Handled = true;
        }

        /// <summary>
        /// One click starts a drag with DragMove, a double click toggles between maximized and
        /// normal, and higher click counts do nothing.
        /// </summary>
        private void DragStart(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 1)
            {
                DragMove();
                return;
            }

            if (e.ClickCount != 2) return;
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
                return;
            }
            WindowState = WindowState.Maximized;
        }

        private void CloseWindowClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MaximizeWindowClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Maximized;
        }

        private void RestoreWindowClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Normal;
        }

        private void MinimizeWindowClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Opens the system menu below the icon: at (5, 21) in screen coordinates when maximized,
        /// otherwise at that offset from the window's top-left corner.
        /// </summary>
        private void WindowIconPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Point point;
            if (WindowState == WindowState.Maximized)
            {
                point = new Point(5d, 21);
            }
            else
            {
                point = new Point(Left + 5d, Top + 21);
            }
            SystemCommands.ShowSystemMenu(this, point);
        }

        /// <summary>
        /// Maximized shows Restore and sets a margin of minus one pixel on each side; Normal
        /// restores a zero margin and shows Maximize; Minimized leaves both unchanged.
        /// </summary>
        private void ShellWindowStateChanged(object sender, EventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowButtonRestore.Visibility = Visibility.Visible;
                WindowButtonMaximize.Visibility = Visibility.Collapsed;
                LayoutRoot.Margin = new Thickness(-1);
                return;
            }
            if (WindowState != WindowState.Normal)
                return;
            LayoutRoot.Margin = new Thickness(0);
            WindowButtonRestore.Visibility = Visibility.Collapsed;
            WindowButtonMaximize.Visibility = Visibility.Visible;
        }


        #region Dialog buttons

        /// <summary>
        /// Setting DialogResult closes the modal window and becomes the value
        /// TcMainWindowViewModel.ShowDialog returns: true for Yes, false for No.
        /// </summary>
        private void YesButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void NoButton_OnClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        #endregion

        #region TiMainWindow Members
        /// <summary>
        /// Explicit interface implementation, so code holding a TiView can get and set the window's
        /// DataContext.
        /// </summary>
        object TiView.DataContext {get { return DataContext; } set { DataContext = value; } }
        #endregion
    }
}
