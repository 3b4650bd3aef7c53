/*
 * Drives the update dialog: it lists the packages the update checker plans to install beside their
 * installed versions, runs the update on a BackgroundWorker, and exposes flags the view binds to
 * in order to choose which list and buttons to show. Control enters through ShowDialog, which
 * fills the plan, starts the update at once when ContinueUpdate or ResumeUpdate was set, and then
 * blocks in the window's modal loop. Worker results return to the UI thread through the window's
 * Dispatcher, which sets RebootRequired, UpdateSuccessful, Busy and UpdateDone. The Update command
 * is enabled only while a plan exists and nothing runs, and Continue shuts the dispatcher down.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Valdano.Installation.Interfaces.Services.Inventory;
using Valdano.Installation.Log;
using Valdano.Installation.UpdateChecker.Properties;
using Valdano.Installation.UpdateChecker.ViewInterfaces;
using Valdano.Utilities.MVVM;
using Valdano.Utilities.MVVM.Commands;

namespace Valdano.Installation.UpdateChecker.ViewModels
{
    internal class TcMainWindowViewModel : TcViewModel<TiMainWindow>
    {
        #region Properties

        #region Resources

        public string WindowTitle { get { return Resources.MainWindowTitle; } }

        public string PackagesTitle { get { return Resources.MainWindowUpdatePackagesTitle; } }

        public string PackageHeader { get { return Resources.MainWindowPackage; } }

        public string ThisVersionHeader { get { return Resources.MainWindowNewVersion; } }

        public string ExistingVersionHeader { get { return Resources.MainWindowExistingVersion; } }

        public string UpdateFailedText { get { return Resources.MainWindowUpdateFailed; } }

        public string UpdateSuccessfulText { get { return Resources.MainWindowUpdateSuccessful; } }

        public string NoUpdatesAvailableText { get { return Resources.MainWindowNoUpdatesAvailable; } }

        public string ContinueText { get { return Resources.MainWindowContinue; } }

        public string OkText { get { return Resources.MainWindowOk; } }

        public string RebootRequiredText { get { return Resources.MainWindowRebootRequired; } }

        public string YesText { get { return Resources.Yes; } }

        public string NoText { get { return Resources.No; } }

        #endregion


        private Boolean busy;
        /// <summary>
        /// Setting Busy also re-queries Update's CanExecute, so the update button disables while
        /// work runs and re-enables when it ends.
        /// </summary>
        public Boolean Busy
        {
            get { return busy; }
            set
            {
                busy = value;
                RaisePropertyChanged("Busy");
                Update.RaiseCanExecuteChanged();
            }
        }

        private Boolean updateSuccessful;
        /// <summary>
        /// This setter and the next three re-raise every derived Show property, since those have no
        /// backing fields and the view only re-reads them when notified.
        /// </summary>
        public Boolean UpdateSuccessful
        {
            get { return updateSuccessful; }
            set
            {
                updateSuccessful = value;
                RaisePropertyChanged("UpdateSuccessful");
                RaisePropertyChanged("ShowPackagesList");
                RaisePropertyChanged("ShowUpdateButton");
                RaisePropertyChanged("ShowContinueButton");
                RaisePropertyChanged("ShowOkButton");
            }
        }

        private Boolean updateDone;
        public Boolean UpdateDone
        {
            get { return updateDone; }
            set
            {
                updateDone = value;
                RaisePropertyChanged("UpdateDone");
                RaisePropertyChanged("ShowPackagesList");
                RaisePropertyChanged("ShowUpdateButton");
                RaisePropertyChanged("ShowContinueButton");
                RaisePropertyChanged("ShowOkButton");
            }
        }

        private Boolean upToDate;
        public Boolean UpToDate
        {
            get { return upToDate; }
            set
            {
                upToDate = value;
                RaisePropertyChanged("UpToDate");
                RaisePropertyChanged("ShowPackagesList");
                RaisePropertyChanged("ShowUpdateButton");
                RaisePropertyChanged("ShowContinueButton");
                RaisePropertyChanged("ShowOkButton");
            }
        }

        private Boolean startAppWhenFinished;
        public Boolean StartAppWhenFinished
        {
            get { return startAppWhenFinished; }
            set
            {
                startAppWhenFinished = value;
                RaisePropertyChanged("StartAppWhenFinished");
                RaisePropertyChanged("ShowPackagesList");
                RaisePropertyChanged("ShowUpdateButton");
                RaisePropertyChanged("ShowContinueButton");
                RaisePropertyChanged("ShowOkButton");
            }
        }

        private Boolean rebootRequired;
        public Boolean RebootRequired
        {
            get { return rebootRequired; }
            set
            {
                rebootRequired = value;
                if (!rebootRequired) return;
                RaisePropertyChanged("RebootRequired");
                RaisePropertyChanged("ShowYesButton");
                RaisePropertyChanged("ShowNoButton");
            }
        }

        /// <summary>
        /// The list and update button appear only while not up to date and before an update
        /// finished; UpToDate false and UpdateDone false give true, and once
        /// BackgroundWorkerCompleted sets UpdateDone it turns false.
        /// </summary>
        public Boolean ShowPackagesList { get { return !UpToDate && !UpdateDone; } }

        public Boolean ShowUpdateButton { get { return ShowPackagesList; } }

        /// <summary>
        /// After the list is hidden, Continue shows when the app is to be started afterwards;
        /// otherwise Ok shows unless a reboot is pending, in which case the Yes and No buttons take
        /// its place.
        /// </summary>
        public Boolean ShowContinueButton { get { return !ShowPackagesList && StartAppWhenFinished; } }

        public Boolean ShowOkButton { get { return !ShowPackagesList && !StartAppWhenFinished && !RebootRequired; } }

        public Boolean ShowNoButton { get { return RebootRequired; } }

        public Boolean ShowYesButton { get { return RebootRequired; } }

        public ObservableCollection<TcInventoryItemWithExistingVersion> DisplayInstallationPlan { get; set; }

        /// <summary>
        /// Write-only from outside: the caller sets these before ShowDialog to start the update
        /// without user input; ResumeUpdate also makes the worker call the checker's ResumeUpdate
        /// instead of DoUpdate.
        /// </summary>
        public Boolean ContinueUpdate
        {
            private get;
            set;
        }

        public Boolean ResumeUpdate
        {
            private get;
            set;
        }
        #endregion

        #region Fields

        /// <summary>
        /// The view window's dispatcher, used to marshal state changes from the worker thread back
        /// to the UI thread; null when the view is not a Window.
        /// </summary>
        private readonly Dispatcher dispatcher;
        private readonly TiUpdateChecker updateChecker;
        private readonly TiLogger logger;

        #endregion
        #region Constructors

        public TcMainWindowViewModel(TiMainWindow view, TiUpdateChecker updateChecker, TiLogger logger) : base(view)
        {
            this.updateChecker = updateChecker;
            this.logger = logger;

            // Commands must exist before the flags below are set, because the Busy setter calls
            // Update.RaiseCanExecuteChanged and would throw on a null command.
            Update = new TcDelegateCommand(DoUpdate, CanUpdate);
            Continue = new TcDelegateCommand(Close);

            Busy = false;
            UpdateDone = false;
            UpToDate = false;
            RebootRequired = false;

            dispatcher = (View as Window)?.Dispatcher;
        }

        /// <summary>
        /// BeginInvokeShutdown queues the shutdown and returns at once, so it serves both the
        /// Continue command and the worker thread.
        /// </summary>
        private void Close()
        {
            dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
        }

        #endregion

        /// <summary>
        /// Builds the list before any automatic update so the window shows the plan, and starts
        /// that update before the modal call, which blocks until the window closes. Returns the
        /// DialogResult set by the Yes or No button, or null when the window closed another way or
        /// the view is not a Window.
        /// </summary>
        public Boolean? ShowDialog()
        {
            SetDisplayInstallationPlan();
            if (ContinueUpdate)
            {
                logger.Info("Continue Update was set. Start Update automatically");
                DoUpdate();
            }

            if (ResumeUpdate)
            {
                logger.Info("Resume Update was set. Start Update automatically");
                DoUpdate();
            }

            var window = View as Window;

            window?.ShowDialog();

            return window?.DialogResult;
        }

        /// <summary>
        /// Busy is set through the dispatcher before the worker starts, so the command disables
        /// immediately; the worker reports back only through the two handlers attached here.
        /// </summary>
        private void DoUpdate()
        {
            dispatcher.Invoke(() =>
            {
                Busy = true;
            });
            var backgroundWorker = new BackgroundWorker();
            backgroundWorker.DoWork += BackgroundWorkerDoWork;
            backgroundWorker.RunWorkerCompleted += BackgroundWorkerCompleted;
            backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on a thread-pool thread. A self-update result requests shutdown but still goes on
        /// to record the flags; each flag becomes true only when the returned state equals it, so
        /// any other state leaves both false.
        /// </summary>
        private void BackgroundWorkerDoWork(object sender, DoWorkEventArgs a)
        {

            var updateState = ResumeUpdate ? updateChecker.ResumeUpdate() : updateChecker.DoUpdate();
            if (updateState.Equals(TeUpdateState.Selfupdate))
            {
                Close();
            }

            dispatcher.Invoke(() =>
                          {
                              RebootRequired = updateState.Equals(TeUpdateState.RebootRequired);
                              UpdateSuccessful = updateState.Equals(TeUpdateState.Successful);
                          });
        }

        /// <summary>
        /// Raised after DoWork ends, even when it threw; UpdateDone hides the package list and
        /// switches the view to its result buttons.
        /// </summary>
        private void BackgroundWorkerCompleted(object sender, RunWorkerCompletedEventArgs a)
        {
            dispatcher.Invoke(() =>
            {
                Busy = false;
                UpdateDone = true;
            });
        }

        #region Setup dependent window properties

        /// <summary>
        /// Asks the checker for its plan on every CanExecute query rather than reading
        /// DisplayInstallationPlan.
        /// </summary>
        private Boolean CanUpdate()
        {
            return updateChecker.GetInstallationPlan().Any() && !Busy;
        }

        /// <summary>
        /// Replaces the collection instead of clearing it, so a PropertyChanged notification is
        /// needed for bindings to pick up the new instance; each entry pairs a planned item with
        /// the checker's installed version of that item.
        /// </summary>
        private void SetDisplayInstallationPlan()
        {
            DisplayInstallationPlan = new ObservableCollection<TcInventoryItemWithExistingVersion>();
            foreach (var item in updateChecker.GetInstallationPlan())
            {
                DisplayInstallationPlan.Add(new TcInventoryItemWithExistingVersion(
                    item.Item,
                    updateChecker.GetInstalledVersion(item.Item)));
            }

            RaisePropertyChanged("DisplayInstallationPlan");
        }
        #endregion

        #region Commands

        public TcDelegateCommand Update { get; private set; }

        public TcDelegateCommand Continue { get; set; }

        #endregion
    }
}
