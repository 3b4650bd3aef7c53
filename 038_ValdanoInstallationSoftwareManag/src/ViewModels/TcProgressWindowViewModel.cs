/*
 * Holds progress counts, a message, package details and a title for a progress window, and shows
 * or hides that window on request. Each setter stores its value and raises a change notification
 * so that view bindings refresh. Every setter except WindowTitle skips the notification when the
 * new value equals the old one.
 */
namespace Valdano.Installation.SoftwareManagement.Module.ViewModels
{
    using Valdano.Annotations.Code;
    using Valdano.Installation.Interfaces.Services;
    using Valdano.Installation.Log;
    using Valdano.Installation.SoftwareManagement.Module.Views;
    using Valdano.Utilities.MVVM;

    [UsedImplicitly]
    public class TcProgressWindowViewModel : TcViewModel<TiProgressWindow>, TiProgressWindowViewModel
    {
        private readonly TiLogger logger;

        private int progressCurrent;

        private int progressMax;

        private string progressMessage;

        private string windowTitle;

        private string packageInfo;

        public TcProgressWindowViewModel(TiProgressWindow view, TiLogger logger)
            : base(view)
        {
            this.logger = logger;
            // The title starts as a fixed text and packageInfo as empty, while progressMessage
            // stays null until it is first set.
            this.windowTitle = "VALDANO Installation Framework";
            this.packageInfo = "";
        }

        public int ProgressCurrent
        {
            get
            {
                return this.progressCurrent;
            }

            set
            {
                // Setting the same number twice in a row raises only one notification.
                if (value == this.progressCurrent)
                {
                    return;
                }

                this.progressCurrent = value;
                this.RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Nothing here ties this value to ProgressCurrent; callers set the two separately.
        /// </summary>
        public int ProgressMax
        {
            get
            {
                return this.progressMax;
            }

            set
            {
                if (value == this.progressMax)
                {
                    return;
                }

                this.progressMax = value;
                this.RaisePropertyChanged();
            }
        }


        public string ProgressMessage
        {
            get
            {
                return this.progressMessage;
            }

            set
            {
                // String == compares contents, so an equal but separate string instance raises no
                // notification.
                if (value == this.progressMessage)
                {
                    return;
                }

                this.progressMessage = value;
                this.RaisePropertyChanged();
            }
        }

        public string PackageInfo
        {
            get
            {
                return this.packageInfo;
            }

            set
            {
                if (value == this.packageInfo)
                {
                    return;
                }

                this.packageInfo = value;
                this.RaisePropertyChanged();
            }
        }

        public string WindowTitle
        {
            get
            {
                return this.windowTitle;
            }

            set
            {
                // There is no equality check, so every set raises a notification, even when the
                // title does not change.
                this.windowTitle = value;
                this.RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Forwards to the view; TcProgressWindow carries this out with its own Window Show, and
        /// Hide with Window Hide, which keeps the window open so it can be shown again.
        /// </summary>
        public void Show()
        {
            this.View.Show();
        }

        public void Hide()
        {
            this.View.Hide();
        }
    }
}
