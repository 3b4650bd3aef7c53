using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;

using Dradetor.Monitor;

namespace Dradetor
{
    /// <summary>
    /// The notification-area (tray) icon of the monitor window: shows the program's icon, opens the
    /// element's ContextMenu on a right click, raises TrayMouseDoubleClick on a double click, and shows
    /// balloon messages (Show).
    /// </summary>
    public class PXTray : FrameworkElement, IDisposable
    {
        public static readonly RoutedEvent TrayMouseDoubleClickEvent = EventManager.RegisterRoutedEvent(
            nameof(TrayMouseDoubleClick), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PXTray));

        public event RoutedEventHandler TrayMouseDoubleClick
        {
            add => RoutedEventHelper.AddHandler(this, TrayMouseDoubleClickEvent, value);
            remove => RoutedEventHelper.RemoveHandler(this, TrayMouseDoubleClickEvent, value);
        }

        static PXTray sCurrent;
        readonly NotifyIcon mIcon;

        public PXTray()
        {
            mIcon = new NotifyIcon { Text = "Fennoza", Icon = AppIcon(), Visible = true };
            mIcon.MouseDoubleClick += (s, e) => RoutedEventHelper.RaiseEvent(this, new RoutedEventArgs(TrayMouseDoubleClickEvent, this));
            mIcon.MouseUp += OnMouseUp;
            Dispatcher.ShutdownStarted += (s, e) => Dispose();
            sCurrent = this;
        }

        void OnMouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right || ContextMenu == null) return;
            ContextMenu.Placement = PlacementMode.MousePoint;
            ContextMenu.IsOpen = true;
        }

        static Icon AppIcon()
        {
            var exe = System.Reflection.Assembly.GetEntryAssembly()?.Location;
            return (exe.IsBlank() ? null : Icon.ExtractAssociatedIcon(exe)) ?? SystemIcons.Application;
        }

        /// <summary>Shows a balloon message at the tray icon of the monitor window.</summary>
        public static void Show(string title, string text, EOut eo)
        {
            var tray = sCurrent;
            if (tray == null) return;
            var icon = eo switch
            {
                EOut.Error or EOut.Error3 or EOut.Red => ToolTipIcon.Error,
                EOut.Warning => ToolTipIcon.Warning,
                _ => ToolTipIcon.Info,
            };
            tray.Dispatcher.BeginInvoke(new Action(() => tray.mIcon.ShowBalloonTip(5000, title, text, icon)));
        }

        public void Dispose()
        {
            mIcon.Visible = false;
            mIcon.Dispose();
            if (sCurrent == this) sCurrent = null;
        }
    }
}
