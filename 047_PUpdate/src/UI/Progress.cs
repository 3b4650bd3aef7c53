/*
 * Shows a progress panel as the content of the application's main window. Run creates or reuses
 * that window and wires both the button and the Close event so that either one closes it, then
 * returns the meter. Step and Maximum update the bar and then pump the dispatcher, so the panel
 * repaints even while the caller works on the UI thread without yielding. Dispose and the button
 * share DoClose, which sets IsClosed once and raises Close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace UI
{
    public partial class
    Progress : System.Windows.Controls.UserControl, IDisposable
    {
        private static readonly Action
        sNothing = delegate() { return;};

        /// <summary>
        /// Run sets this to 1; any other value makes the error text a percentage.
        /// </summary>
        private double mfStep = 1.0;
        private double mfError = 0;

        public event System.EventHandler
        Close;

    private
    Progress() { InitializeComponent(); }

        public bool
        IsClosed { get; private set; }

        public static Progress
        Run(string title) {
            var win = PUpdate.MainWindow.It;
            if (win == null) {
                win = new PUpdate.MainWindow {
                    Title = title
                    };
                }
            var meter = new Progress { Margin = new Thickness(8) };

            win.ShowInTaskbar = false;
            win.ShowActivated = true;
            win.SizeToContent = SizeToContent.WidthAndHeight;
            win.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            meter.progress.Maximum = 100;
            meter.progress.Minimum = 0;
            meter.mfStep = 1.0;
            win.Content = meter;
            meter.btnClose.Click += delegate (object e,RoutedEventArgs x){
                meter.DoClose();
                };
            meter.Close +=  delegate (object e,EventArgs x){
                win.Close();
                };
            win.Show();
            win.Activate();

            return meter;
            }

        public int
        Maximum {
            get {
                return (int)progress.Maximum;
                }
            set {
                progress.Maximum = value;
                PumpMessages();
                }
            }

        internal void
        SetTitle(string title) {
            var win = PUpdate.MainWindow.It;
            if (win != null)
            win.Title = title;
            }

        public void
        Step(string msg,double value,bool isError) {
            try {
                if (!string.IsNullOrEmpty(msg)) {
                    txtMsg.Visibility = Visibility.Visible;
                    txtMsg.Text = msg;
                    }
                progress.Value += value;
                if (isError) {
                    txtErrors.Visibility = Visibility.Visible;
                    mfError += value;
                    double v = mfError;
                    string sv = v.ToString();

                    // With a step of 1 the error count is shown. Otherwise it is a rounded share
                    // of progress so far, so 3 errors after 12 units shows '25% failed', and a
                    // share that rounds to 0 leaves just ' failed'.
                    if (mfStep != 1.0) {
                        sv = "";
                        v = Math.Round(100 * mfError / progress.Value);
                        if (v > 0) {
                            sv = v.ToString() + "%";
                            }
                        }
                    txtErrors.Text = sv + " failed";
                    }
                // The button already closes the window when pressed; once the bar is full it is
                // relabeled as Close.
                if (progress.Value >= progress.Maximum) {
                    btnClose.Content = "Close";
                    }
                }
            finally {
                PumpMessages();
                }
            }

        public void
        Dispose() {
            DoClose();
            }
        private void
        DoClose() {
            // Closing happens once, so Dispose after the user pressed the button does not raise
            // Close again.
            if (IsClosed)
                return;

            IsClosed = true;
            if (Close != null)
                Close(this,EventArgs.Empty);
            }
        void
        PumpMessages() {
            // Invoke at Background priority returns only after the dispatcher has run all queued
            // higher-priority work, including layout and rendering, which refreshes the window
            // during long loops.
            Dispatcher.Invoke(DispatcherPriority.Background,sNothing);
            }
        }
    }
