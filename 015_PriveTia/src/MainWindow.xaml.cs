/*
 * Runs the macro as soon as the window is initialized and then ends the process with exit code 0,
 * or -1 if Run throws, so the window is never meant to stay open.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PriveTia
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            this.ShowActivated = false;
        }

        protected override void OnInitialized(EventArgs e)
        {
            int exitCode = 0;
            try
            {
                Program.Run();
            }
            catch
            {
                exitCode = -1;
            }
            finally
            {
                // Exit ends the process here, so no code after OnInitialized runs.
                Environment.Exit(exitCode);
            }
        }
    }
}
