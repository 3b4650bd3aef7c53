namespace Valdano.Installation.SoftwareManagement.Module.Views
{
    using System.ComponentModel;
    using System.Media;
    using System.Windows;
    using System.Windows.Input;

    using Microsoft.Win32;

    using Valdano.Installation.Interfaces;
    using Valdano.Installation.Interfaces.Services;
    using Valdano.Installation.Interfaces.Services.Inventory;
    using Valdano.Installation.SoftwareManagement.Module.Properties;
    using Valdano.Installation.SoftwareManagement.Module.ViewModels;
    using Valdano.Installation.UserInterface;
    using Valdano.Utilities.MVVM;

    /// <summary>
    /// Interaction logic for TcMainWindow.xaml
    /// </summary>
    public partial class TcMainWindow : Window, TiMainWindow, TiMessageBoxHandler
    {
        /// <summary>
        /// The settings.
        /// </summary>
        private readonly TcSoftwareManagementSettings settings;

        /// <summary>
        /// Initializes a new instance of the <see cref="TcMainWindow"/> class.
        /// </summary>
        /// <param name="settings">
        /// The settings.
        /// </param>
        /// <param name="userDialogMediator">
        /// The user Dialog Mediator.
        /// </param>
        public TcMainWindow(TcSoftwareManagementSettings settings, TiUserDialogMediator userDialogMediator)
        {
            this.settings = settings;
            // Registered before the window is built, so message boxes raised during initialisation
            // already have a handler.
            userDialogMediator.RegisterMessageBoxHandler(this);
            this.InitializeComponent();

            // Runs after InitializeComponent so stored values override sizes set in the XAML.
            this.LoadWindowState();
        }

        /// <summary>Callback that handles user messages.</summary>
        /// <param name="title">The message box title.</param>
        /// <param name="text">The message box message.</param>
        /// <param name="additionalInfo">Additional message box details.</param>
        /// <param name="choices">Additional choices for the user to chose from.</param>
        /// <param name="type">Message box icon type.</param>
        /// <returns>The user interaction result.</returns>
        public TeUserInteractionResult MessageBox(
            string title, string text, string additionalInfo, TeUserInteractionChoices choices, TeMessageBoxIcons type)
        {
            return TcMessageBox.Show(title, text, additionalInfo, choices, type);
        }

        /// <summary>
        /// The on closing.
        /// </summary>
        /// <param name="e">
        /// The e.
        /// </param>
        protected override void OnClosing(CancelEventArgs e)
        {
            // State is saved even when a handler cancels the close, so a cancelled close still
            // writes the current size.
            base.OnClosing(e);
            this.SaveWindowState();
        }

        /// <summary>
        /// The load window state.
        /// </summary>
        private void LoadWindowState()
        {
            this.WindowState = this.settings.WindowState;
            this.Height = this.settings.WindowHeight;
            this.Width = this.settings.WindowWidth;
        }

        /// <summary>
        /// The save window state.
        /// </summary>
        private void SaveWindowState()
        {
            // A minimized state is not stored, so the next run does not open minimized; the stored
            // size is then the last non-minimized one.
            if (this.WindowState != WindowState.Minimized)
            {
                this.settings.WindowState = this.WindowState;
                this.settings.WindowHeight = this.Height;
                this.settings.WindowWidth = this.Width;

                this.settings.Save();
            }
        }

        /// <summary>
        /// The window_ preview key down.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var vm = this.DataContext as TiMainWindowViewModel;
            if (vm == null)
            {
                return;
            }

            // F5 starts the reload without awaiting it; the handler returns while loading goes on.
            if (e.Key == Key.F5)
            {
                vm.LoadInstalledPackagesAsync();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.O && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                var repeat = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

                // Ctrl+O leaves e.Handled unset, unlike the other shortcuts; Ctrl+Shift+O times
                // 100 lookups instead of 1.
                this.SearchOwnerOfFile(vm, repeat);
                return;
            }

            if (e.Key == Key.A && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                vm.ShowAllPackages();
                e.Handled = true;
                return;
            }

            if (e.Key == Key.I && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                this.ShowAdditionalItemInfo(vm);
                e.Handled = true;
                return;
            }

            // Checked after Ctrl+O, Ctrl+A and Ctrl+I, so only Q with both Ctrl and Shift reaches
            // it.
            if (e.Key == Key.Q && Keyboard.Modifiers.HasFlag(ModifierKeys.Control) && Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                using (var scream = Properties.Resources.scream2)
                using (var player = new SoundPlayer(scream))
                {
                    // Play is asynchronous while the stream and player are disposed right after
                    // leaving the using block.
                    player.Play();
                }

                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// Shows additional information about the currently selected item
        /// </summary>
        /// <param name="viewModel">
        /// The view model.
        /// </param>
        private void ShowAdditionalItemInfo(TiMainWindowViewModel viewModel)
        {
            viewModel.ShowAdditionalItemInfo();
        }

        /// <summary>
        /// The search owner of file.
        /// </summary>
        /// <param name="viewModel">
        /// The view model.
        /// </param>
        /// <param name="repeat">
        /// The repeat.
        /// </param>
        private void SearchOwnerOfFile(TiMainWindowViewModel viewModel, bool repeat)
        {
            var repetitions = repeat ? 100 : 1;
            var dialog = new OpenFileDialog { Filter = "All Files|*.*", InitialDirectory = @"C:\" };

            if (dialog.ShowDialog(this) == true)
            {
                var filePath = dialog.FileName;

                TcInventoryItem owner = null;

                var watcher = new System.Diagnostics.Stopwatch();

                watcher.Start();
                // The first lookup is timed on its own so its cost stays apart from the repeated
                // average in the report.
                owner = viewModel.GetFileOwner(filePath);
                watcher.Stop();
                var firstDuration = watcher.Elapsed.TotalMilliseconds;
                watcher.Reset();

                watcher.Start();
                for (var i = 0; i < repetitions; i++)
                {
                    owner = viewModel.GetFileOwner(filePath);
                }

                watcher.Stop();

                if (owner != null)
                {
                    // Average over the repeated runs, then the first run in parentheses; e.g. 250
                    // ms for 100 runs with a first run of 40 ms gives "2.5 (40)".
                    var searchTime = $"{watcher.Elapsed.TotalMilliseconds / repetitions} ({firstDuration})";
                    this.MessageBox(
                        Properties.Resources.MainWindow_Title,
                        string.Format(
                            Properties.Resources.MainWindow_TheFileBelongsTo,
                            filePath,
                            owner.DisplayName,
                            owner.Id,
                            owner.SemanticVersion),
                        string.Format(Properties.Resources.MainWindow_SearchDuration, searchTime),
                        TeUserInteractionChoices.Ok,
                        TeMessageBoxIcons.Information);
                }
                else
                {
                    var searchTime = $"{watcher.Elapsed.TotalMilliseconds / repetitions} ({firstDuration})";
                    this.MessageBox(
                        Properties.Resources.MainWindow_Title,
                        string.Format(Properties.Resources.MainWindow_CouldNotFindFileOwner, filePath),
                        string.Format(Properties.Resources.MainWindow_SearchDuration, searchTime),
                        TeUserInteractionChoices.Ok,
                        TeMessageBoxIcons.Information);
                }
            }
        }
    }
}
