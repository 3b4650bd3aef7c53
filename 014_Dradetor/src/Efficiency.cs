/*
 * Reusable WPF helpers that attach behaviour to windows and elements: mouse dragging with Escape
 * cancel, an accelerating repeat timer, keeping a window inside its owner while it is moved,
 * border resizing for borderless windows, hiding from the taskbar, one-pick-per-group option
 * enforcement, and remembering window bounds. Each helper hooks itself up in its constructor,
 * through event subscriptions, a dispatcher timer or a Win32 message hook. Most are never
 * referenced again by the caller and stay alive through those subscriptions. The drag base class
 * drives subclasses only through Action, in the order Start, any number of Move, then exactly one
 * of Finish or Cancel.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace Dradetor
{
    /// <summary>
    /// Superclass for implementing mouse-drag (press to start; release to finish) behavior.<para/>
    /// Triggered by a UIElement.MouseDown event.
    /// <br/>- Upon creation, it transitions into Action(EAct.Start).
    /// <br/>- Upon release, it transitions into Action(EAct.Finish).
    /// <br/>- Cancel (i.e. abort) operation by pressing Escape.
    /// <br/>- Can optionally be Abort-ed by external event, e.g. another app opened new window, another app asking for focus.
    /// </summary>
    public abstract class MouseDragger
    {
        protected enum EAct
        {
            Start, Move, Finish, Cancel
        }

        /// <summary>
        /// Mouse position relative to the target at construction; it never changes, so subclasses
        /// can measure total drag distance from it.
        /// </summary>
        protected readonly Point Anchor;
        protected Point Pt;
        /// <summary>
        /// Pt and PtPrev both start at Anchor, so the first Move sees a step from the press point.
        /// </summary>
        protected Point PtPrev;
        private FrameworkElement mTarget;

        /// <summary>
        /// Called on every state change; for Finish and Cancel the handlers are already detached,
        /// so a subclass may start a new drag or close things from inside it.
        /// </summary>
        protected abstract void Action(EAct act);
        /// <summary>
        /// Checked in Connect and on each mouse move, not on mouse-up, so an abort takes effect at
        /// the next move.
        /// </summary>
        protected bool Abort; // Set this to True to abort this operation.

        protected MouseDragger(FrameworkElement target)
        {
            Anchor = Pt = PtPrev = Mouse.GetPosition(mTarget = target);
            // Connect is handed to PX.After rather than run inline; Abort set by a subclass
            // constructor can therefore still be seen by Connect.
            PX.After(Connect);
            return;

            void Connect()
            {
                if (Abort)
                {
                    Mouse.Capture(null);
                    return;
                }

                Action(EAct.Start);
                // If the target cannot take capture, the operation ends with Cancel right after
                // Start and no handlers are attached.
                if (mTarget.CaptureMouse())
                {
                    mTarget.MouseUp += OnMouseUp;
                    mTarget.MouseMove += OnMouseMove;
                    mTarget.LostMouseCapture += OnLostMouseCapture;
                    KeyNotify.Listen(KeyNotify.EClient.CurrentOperation, KeyWatch);
                }
                else
                    Action(EAct.Cancel);
            }
        }
        /// <summary>
        /// Undoes exactly what Connect attached; it must run before Finish or Cancel so those
        /// actions fire only once.
        /// </summary>
        private void Disconnect()
        {
            mTarget.MouseUp -= OnMouseUp;
            mTarget.MouseMove -= OnMouseMove;
            mTarget.LostMouseCapture -= OnLostMouseCapture;
            KeyNotify.StopListening(KeyWatch);
            // Releasing capture raises LostMouseCapture, but OnLostMouseCapture was already
            // removed above, so this does not trigger a second Cancel.
            Mouse.Capture(null);
        }
        /// <summary>
        /// Returns true only for Escape, the one key this drag consumes; any other key is left
        /// alone.
        /// </summary>
        private bool KeyWatch(Key key)
        {
            if (key == Key.Escape)
            {
                Disconnect();
                Action(EAct.Cancel);
                return true;
            }
            return false;
        }
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (Abort)
            {
                Disconnect();
                Action(EAct.Cancel);
                return;
            }
            // Shift before reading the new position so a subclass can compute the per-move step as
            // Pt - PtPrev.
            PtPrev = Pt;
            Pt = Mouse.GetPosition(mTarget);
            Action(EAct.Move);
            e.Handled = true;
        }
        /// <summary>
        /// Capture taken away from outside, e.g. by another window, ends the drag as a Cancel
        /// rather than a Finish.
        /// </summary>
        private void OnLostMouseCapture(object sender, MouseEventArgs e)
        {
            Disconnect();
            Action(EAct.Cancel);
        }
        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            Disconnect();
            Action(EAct.Finish);
            e.Handled = true;
        }
    }
    /// <summary>
    /// Utility for repeating an action at an accelerating rate
    /// </summary>
    class Repeater : IDisposable
    {
        Action mAction;
        /// <summary>
        /// Created already enabled, so ticking begins as soon as the instance exists; Dispose is
        /// the only way to stop it.
        /// </summary>
        readonly System.Windows.Threading.DispatcherTimer
            mTimer = new() { IsEnabled = true };
        /// <summary>
        /// Current interval in ms; each tick shrinks it by 20 while it is above 20, giving 250,
        /// 230, …, 30, then 10 ms from then on.
        /// </summary>
        int msDelay = 250;
        public Repeater(Action act)
        {
            mAction = act;
            mTimer.Interval = TimeSpan.FromMilliseconds(msDelay);
            mTimer.Tick += OnTick;
        }
        public void Dispose()
        {
            mTimer.IsEnabled = false;
            mTimer.Tick -= OnTick;
        }
        /// <summary>
        /// The action runs before the interval is shortened, so the first call comes after the full
        /// 250 ms.
        /// </summary>
        void OnTick(object sender, EventArgs e)
        {
            mAction();
            if (msDelay > 20)
                msDelay -= 20;
            mTimer.Interval = TimeSpan.FromMilliseconds(msDelay);
        }
    }
    /// <summary>
    /// Forces the window to stay within its Owner window's bound.
    /// </summary>
    public class KeepWithinOwner
    {
        Window mWin;
        Window mOwner;
        public KeepWithinOwner(Window w)
        {
            // Owner is read once here, so it must be set before construction and is not tracked if
            // it changes later.
            mOwner = (mWin = w).Owner;
            // The HWND does not exist until the window is loaded, so hooking waits for Loaded when
            // needed.
            if (w.IsLoaded)
                SetHook();
            else w.Loaded += (s, e) => {
                SetHook();
            };
        }
        void SetHook()
        {
            var h = new WindowInteropHelper(mWin);
            HwndSource.FromHwnd(h.Handle).AddHook(HwndHook);
        }
        [StructLayout(LayoutKind.Sequential)]
        struct RECT
        {
            public int Left, Top, Right, Bottom;
        }
        /// <summary>
        /// Handles only WM_MOVING, whose lParam points to the proposed window rectangle in screen
        /// pixels; editing that rectangle in place moves the window there instead.
        /// </summary>
        IntPtr HwndHook(IntPtr hwnd, int msg, IntPtr wp, IntPtr lp, ref bool handled)
        {
            const int WM_MOVING = 534/* 0x0216*/;
            if (msg == WM_MOVING)
            {
                // Width and height are saved first so each clamp shifts the rectangle without
                // resizing it.
                RECT r = (RECT)Marshal.PtrToStructure(lp, typeof(RECT));
                int w = r.Right - r.Left, h = r.Bottom - r.Top;
                // Owner bounds are in WPF units and are multiplied by PX.DPIScale so they can be
                // compared with the pixel rectangle.
                float xDPIScale = PX.DPIScale;
                double l = mOwner.Left * xDPIScale;
                double t = mOwner.Top * xDPIScale;
                if (r.Left < l)
                {
                    r.Left = (int)l;
                    r.Right = r.Left + w;
                }
                if (r.Top < t)
                {
                    r.Top = (int)t;
                    r.Bottom = r.Top + h;
                }
                // Right and bottom are clamped after left and top, so if the window is larger than
                // its owner the right and bottom edges win.
                double l2 = (mOwner.Left + mOwner.ActualWidth) * xDPIScale;
                double t2 = (mOwner.Top + mOwner.ActualHeight) * xDPIScale;
                if (r.Right > l2)
                {
                    r.Right = (int)l2;
                    r.Left = r.Right - w;
                }
                if (r.Bottom > t2)
                {
                    r.Bottom = (int)t2;
                    r.Top = r.Bottom - h;
                }
                // The changed rectangle is written back into the message buffer; handled is left
                // false and zero returned so normal processing continues.
                Marshal.StructureToPtr(r, lp, true);
            }
            return IntPtr.Zero;
        }

    }
    /// <summary>
    /// Grants resizing from border for windows with no native sizing border, e.g. SsWindow.
    /// </summary>
    public class Resizer8Way
    {
        /// <summary>
        /// Left/Up and Right/Down share values so one digit scheme serves both axes: 0 = near edge,
        /// 1 = away from border, 2 = far edge.
        /// </summary>
        enum Dir
        {
            Left = 0, Up = 0, Hold = 1, Right = 2, Down = 2
        }
        const int Center = (int)Dir.Hold * 10 + (int)Dir.Hold; // 11 = away from the border
        bool // To maintain sanity, must keep miCaptured in sync with IsMouseCapture
            miCaptured = false;
        Window mWin;
        Point mAnchor;
        double mLeft/*before*/, mTop, mRight, mBottom;
        /// <summary>
        /// Two-digit hit code, vertical digit times 10 plus horizontal digit; e.g. pointer at the
        /// bottom-left corner gives 2*10+0 = 20 (SW).
        /// </summary>
        int mnCode = Center;
        const double Margin = 8.0;
        public Resizer8Way(Window w) 
        {
            (mWin = w).MouseMove += OnMouseMove;
            w.MouseDown += OnMouseDown;     // Grants capture (also drags): action trigger
            w.MouseUp += OnMouseUp;         // Releases capture (also drags): action release
        }
        void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left)
                return;
            // Away from any border a left press moves the whole window instead of resizing.
            if (mnCode == Center)
            {
                if (e.MouseDevice?.LeftButton == MouseButtonState.Pressed)
                    mWin.DragMove();
                e.Handled = true;
            }
            else
            {
                // Starting bounds and pointer are stored so every move resizes from the original
                // rectangle, not from the previous step.
                mAnchor = UI.GetMousePos();
                mRight = (mLeft = mWin.Left) + mWin.ActualWidth;
                mBottom = (mTop = mWin.Top) + mWin.ActualHeight;
                miCaptured = true;
                mWin.CaptureMouse();
                e.Handled = true;
            }
        }
        void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (miCaptured)
            {
                Mouse.Capture(null);
                miCaptured = false;
            }
        }
        void OnMouseMove(object sender, MouseEventArgs e)
        {
            // Both checks are needed: miCaptured separates a resize from capture taken for other
            // reasons, and IsMouseCaptured drops a resize whose capture was lost.
            if (mWin.IsMouseCaptured && miCaptured)
            {
                // Button released without a MouseUp reaching the window; resizing stops here.
                if (e.MouseDevice?.LeftButton != MouseButtonState.Pressed)
                {
                    Mouse.Capture(null);
                    miCaptured = false;
                    return;
                }
                double dxLeft = mLeft, dyTop = mTop, dxRight = mRight, dyBottom = mBottom;
                Vector delta = UI.GetMousePos() - mAnchor;
                if (delta.X.IsZero() && delta.Y.IsZero())
                    return;
                // Tens digit picks the vertical edge to move; e.g. code 12 (E) has tens 1, so top
                // and bottom stay put and only the ones digit 2 moves the right edge by delta.X.
                switch (mnCode / 10)
                {
                    case 0: dyTop += delta.Y; break;
                    case 2: dyBottom += delta.Y; break;
                    default: break;
                }
                switch (mnCode % 10)
                {
                    case 0: dxLeft += delta.X; break;
                    case 2: dxRight += delta.X; break;
                    default: break;
                }
                mWin.Left = dxLeft;
                mWin.Top = dyTop;
                // Size is kept at least 1 so a drag past the opposite edge cannot give a zero or
                // negative size.
                mWin.Width = Math.Max(dxRight - dxLeft, 1);
                mWin.Height = Math.Max(dyBottom - dyTop, 1);
            }
            else
            {
                // Not resizing: only the pointer's position within Margin of an edge is
                // classified, and mnCode is stored for the next press.
                Point pt = e.GetPosition(mWin);
                Dir dx = Dir.Hold;
                if (pt.X < Margin) 
                    dx = Dir.Left;
                else if (pt.X > mWin.ActualWidth - Margin)
                    dx = Dir.Right;
                Dir dy = Dir.Hold;
                if (pt.Y < Margin)
                    dy = Dir.Up;
                else if(pt.Y > mWin.ActualHeight - Margin)
                    dy = Dir.Down;

                switch (mnCode = (int)dy * 10 + (int)dx)
                {
                    case (int)Dir.Up * 10 + (int)Dir.Left:     // 00 = NW 
                    case (int)Dir.Down * 10 + (int)Dir.Right:  // 22 = SE
                        mWin.Cursor = Cursors.SizeNWSE;
                        break;
                    case (int)Dir.Up * 10 + (int)Dir.Hold:     // 01 = N
                    case (int)Dir.Down * 10 + (int)Dir.Hold:   // 21 = S
                        mWin.Cursor = Cursors.SizeNS;
                        break;
                    case (int)Dir.Up * 10 + (int)Dir.Right:    // 02 = NE
                    case (int)Dir.Down * 10 + (int)Dir.Left:   // 20 = SW
                        mWin.Cursor = Cursors.SizeNESW;
                        break;
                    case (int)Dir.Hold * 10 + (int)Dir.Left:   // 10 = W
                    case (int)Dir.Hold * 10 + (int)Dir.Right:  // 12 = E
                        mWin.Cursor = Cursors.SizeWE;
                        break;
                    default:
                        mWin.Cursor = Cursors.Arrow;
                        break;
                }
            }
        }
    }
    /// <summary>
    /// Hides window from Taskbar by setting ShowInTaskbar to false.
    /// </summary>
    public class HideFromAltTab
    {
        const int GWL_EXSTYLE = -20;
        const int WS_EX_TOOLWINDOW = 0x80;
        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        static extern IntPtr GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr", SetLastError = true)]
        private static extern IntPtr IntSetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
        static extern int IntSetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("kernel32.dll", EntryPoint = "SetLastError")]
        static extern void SetLastError(int dwErrorCode);

        Window mWin;
        public HideFromAltTab(Window win)
        {
            (mWin = win).Loaded += OnLoaded;
            // Taking the window off the taskbar needs no handle, so it is done at once.
            mWin.ShowInTaskbar = false;
        }
        /// <summary>
        /// The window handle is only available after loading, so the extended style is read here.
        /// </summary>
        void OnLoaded(object sender, RoutedEventArgs e)
        {
            var h = new WindowInteropHelper(mWin);
            var e_stale = GetWindowLong(h.Handle, GWL_EXSTYLE);
        }
        /// <summary>
        /// Uses the 32-bit SetWindowLong when pointers are 4 bytes and SetWindowLongPtr otherwise.
        /// </summary>
        static IntPtr SetWindowLong(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
        {
            int error = 0;
            IntPtr result;
            // The last error is cleared first because zero can be a valid previous value; only
            // zero together with a nonzero error is treated as failure and thrown.
            SetLastError(0);
            if (IntPtr.Size == 4)
            {
                int ii = IntSetWindowLong(hWnd, nIndex, IntPtrToInt32(dwNewLong));
                error = Marshal.GetLastWin32Error();
                result = new IntPtr(ii);
            }
            else
            {
                result = IntSetWindowLongPtr(hWnd, nIndex, dwNewLong);
                error = Marshal.GetLastWin32Error();
            }
            if ((result == IntPtr.Zero) && (error != 0))
                throw new System.ComponentModel.Win32Exception(error);
            return result;
        }
        static int IntPtrToInt32(IntPtr intPtr)
        {
            // Unchecked cast keeps the low 32 bits instead of throwing on larger values.
            return unchecked((int)intPtr.ToInt64());
        }
    }
    /// <summary>
    /// Enforces Option Group (e.g. IsPicked) to have at most only one option.
    /// <para/>It is applicable for multiple option groups.
    /// </summary>
    public class UniqueOptionPicker
    {
        readonly private Func<object, object> GetGroupKey;
        /// <summary>
        /// Options grouped once at construction by group key; options added later are not tracked.
        /// </summary>
        readonly private Dictionary<object, INotifyPropertyChanged[]> mOptions;
        readonly private string mIsPickedProp;
        readonly private string mIsEnabledProp;
        /// <summary>
        /// Re-entrancy guard: setting IsPicked or IsEnabled on other options raises PropertyChanged
        /// again, and those nested events must not rerun this logic.
        /// </summary>
        private bool mSuspendHandler = false;
        private UniqueOptionPicker(IEnumerable<INotifyPropertyChanged> options, string ispicked, Func<object, object> grpkeyGetter, string isenabled = null)
        {
            mIsPickedProp = ispicked;
            mIsEnabledProp = isenabled;
            GetGroupKey = grpkeyGetter;
            mOptions = options.GroupBy(o =>
            {
                return GetGroupKey(o);
            })
            .ToDict(g => g.Key, g => g.ToArray());
            // Each subscription references this instance, which keeps the picker alive without any
            // stored reference.
            options.ForEach(x => x.PropertyChanged += OnOptionChange);
        }
        private void OnOptionChange(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (mSuspendHandler)
                return;

            try
            {
                if (e.PropertyName != mIsPickedProp)
                    return;

                mSuspendHandler = true;
                // A null or blank enabled-property name turns off all enable/disable handling;
                // only picking is enforced.
                bool bEnabled = !mIsEnabledProp.IsBlank();
                var key = GetGroupKey(sender);
                INotifyPropertyChanged[] others = null;
                // Unpicking re-enables every other option in the group, so after it no option in
                // the group is disabled.
                if (!sender.GetField<bool>(mIsPickedProp)) // then sender is being Unpicked
                {
                    if (bEnabled && mOptions.TryGetValue(key, out others))
                    {
                        foreach (var op in others)
                        {
                            if (op != sender) // enable all options in group
                                op.SetField(mIsEnabledProp, true);
                        }
                    }
                    return;
                }
                // Got here: then sender is being Picked (and Enabled)
                if (bEnabled)
                    sender.SetField(mIsEnabledProp, true);

                if (others == null && !mOptions.TryGetValue(key, out others))
                    return;

                // Picking one option unpicks every other option in its group and, if enabled
                // handling is on, disables them; e.g. picking B in {A, B, C} leaves only B picked
                // and enabled.
                foreach (var op in others)
                {
                    if (op != sender) // disable all other options in group
                    {
                        op.SetField(mIsPickedProp, false);
                        if (bEnabled)
                            op.SetField(mIsEnabledProp, false);
                    }
                }
            }
            finally
            {
                mSuspendHandler = false;
            }
        }
        public static void Attach<T>(IEnumerable<T> nodes, string groupby)
            where T : ITreeNode
        {
            // Nodes that do not implement INotifyPropertyChanged are dropped by OfType and never
            // constrained.
            new UniqueOptionPicker(nodes.OfType<INotifyPropertyChanged>(), "IsPicked", (obj) =>
            {
                return obj.GetField(groupby);
            }, "IsEnabled");
        }
    }
    /// <summary>
    /// Retains window's size and position between invocations.
    /// </summary>
    [PStatic] public class WindowPosMemo
    {
        /// <summary>
        /// Static and keyed by the caller's key, so all windows sharing a key share one remembered
        /// rectangle and maximized flag.
        /// </summary>
        [PStatic] static Dictionary<string, Bound2> sRects = new();
        [PStatic] static Dictionary<string, bool> sMaximized = new();
        Window mWindow;
        string mKey;
        public WindowPosMemo(Window win, string key, bool iSizeToo = true)
        {
            PStaticAttribute.AddAssembly(GetType().Assembly);

            mWindow = win;
            mKey = key;
            // Nothing is restored the first time a key is seen; the window keeps its own size and
            // position.
            if (sRects.TryGetValue(key, out var r))
            {
                if (iSizeToo)
                {
                    mWindow.Width = r.Width;
                    mWindow.Height = r.Height;
                }
                // Position is clamped so that, at the current width and height, the window lies
                // within PX.RCMain.
                mWindow.Left = r.XMin.Clamp(PX.RCMain.Left, PX.RCMain.Left + PX.RCMain.Width - mWindow.Width);
                mWindow.Top = r.YMin.Clamp(PX.RCMain.Top, PX.RCMain.Top + PX.RCMain.Height - mWindow.Height);
                mWindow.WindowState = sMaximized[key] ? WindowState.Maximized : WindowState.Normal;
            }
            // Both size and location changes store the current state, so the stored values are
            // always the latest ones.
            win.SizeChanged += (s, e) =>
            {
                Update();
            };
            win.LocationChanged += (s, e) =>
            {
                Update();
            };
        }

        private void Update()
        {
            // Bounds are stored only in Normal state, so a maximized window is later restored to
            // its last normal rectangle.
            if (mWindow.WindowState == WindowState.Normal)
                sRects[mKey] = new Bound2(mWindow.Left, mWindow.Top, mWindow.Left + mWindow.ActualWidth, mWindow.Top + mWindow.ActualHeight);
            // A minimized window leaves the maximized flag unchanged, so minimizing from maximized
            // still restores as maximized.
            if (mWindow.WindowState != WindowState.Minimized)
                sMaximized[mKey] = (mWindow.WindowState == WindowState.Maximized);
        }
    }
}
