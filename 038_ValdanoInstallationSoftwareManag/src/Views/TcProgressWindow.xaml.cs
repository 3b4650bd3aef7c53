using System.Windows;

namespace Valdano.Installation.SoftwareManagement.Module.Views
{
    /// <summary>
    /// Interaction logic for TcProgressWindow.xaml
    /// </summary>
    public partial class TcProgressWindow : Window, TiProgressWindow
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="TcProgressWindow"/> class.
        /// </summary>
        public TcProgressWindow()
        {
            this.InitializeComponent();
        }

        /// <summary>Shows the progress window.</summary>
        void TiProgressWindow.Show()
        {
            // Explicit interface members forward to Window; the inner calls go to Window.Show and
            // Window.Hide, not back here, so there is no recursion.
            this.Show();
        }

        /// <summary>Hides the progress window.</summary>
        void TiProgressWindow.Hide()
        {
            this.Hide();
        }
    }
}
