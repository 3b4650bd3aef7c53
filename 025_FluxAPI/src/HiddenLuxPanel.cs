/*
 * Makes sure a Lux panel exists while this object is alive. When LuxPanel.It is null, the
 * constructor creates a hidden, off-screen, non-activated tool window, shows it and sets its
 * content to Lux.CreatePanel(). Dispose closes that window.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Flux.API
{
    class HiddenLuxPanel : IDisposable
    {
        Window mWin;

        public HiddenLuxPanel()
        {
            if (LuxPanel.It == null)
            {
                mWin = new Window()
                {
                    Visibility = Visibility.Hidden,
                    ShowInTaskbar = false,
                    Title = "Thumbnail",
                    Width = 500,
                    Height = 500,
                    Left = -5000,
                    Top = 0,
                    ShowActivated = false,
                    WindowStyle = WindowStyle.ToolWindow,
                    ResizeMode = ResizeMode.NoResize
                };

                mWin.Show();
                mWin.Content = Lux.CreatePanel();
            }
        }

        /// <summary>
        /// mWin stays null when a panel already existed at construction, so Dispose then does
        /// nothing.
        /// </summary>
        public void Dispose() => mWin?.Close();
    }
}
