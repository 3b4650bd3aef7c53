/*
 * WPF dialog that registers, renews or releases a product license, and falls back to an emailed
 * offline request when the network fails. The static Run overloads build the window, show it
 * modally and return miOK, which Refresh, TryRegister and DoRenew set from the license state. On
 * Loaded, Refresh fills the fields from a cached or freshly loaded license, and UpdateLabels picks
 * registered or unregistered wording. OfflineCmd, set by the failure paths, decides what the
 * offline email sends. Status text goes through Error (red, kept) and Msg (black, cleared 15
 * seconds later by ActAfter's sliding timers), and Utils adds theming, file dialogs that remember
 * folders per filter, and event helpers.
 */
using Locking.API;
using Locking.Net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace Locking.UI
{
    /// <summary> Interaction logic for RegisterDlg.xaml </summary>
    internal partial class RegisterDlg : Window
    {
        /// <summary>
        /// License shown by the dialog; once set (by Run(Lock) or the first Refresh), later Refresh
        /// calls reuse it instead of reading again.
        /// </summary>
        private ILock mLic;
        /// <summary>
        /// Offline email mode: 0 sends a plain text request with no attachment, 1 (initial)
        /// attaches the request file saved by TryRegister, 2 releases offline and attaches a copy
        /// of the license file.
        /// </summary>
        private int OfflineCmd = 1;
        public RegisterDlg(Product product, LockFile file)
        {
            this.ApplyTheme();
            Product = product;
            ProductName = product.Name;
            LicFile = file;
            InitializeComponent();
            btnOffline.Click += Offline_Click;
            // Fields are filled only after the window has loaded, so a license found there can
            // overwrite text set earlier.
            Loaded += (a,b) =>
            {
                Refresh();
                UpdateLabels();
            };
            mSerial.Focus();
            // Without a license file there is nowhere to register to, so the user cannot edit
            // serial, email or name.
            if (file == null)
                mSerial.IsReadOnly = mEmail.IsReadOnly = mName.IsReadOnly = true;

            btnOK.Click += btnOK_Click;
            menuClose.Click += (a,b)=> Close();
            btnCancel.Click += (a,b)=> Close();
            menuRenew.Click += (a,b)=> DoRenew();
            menuRelease.Click += (a,b)=> DoRelease();
            menuViewDetails.Click += (a,b)=> DoShowDetails();
            // Cancels any pending erase so the timer does not touch this window after it closes,
            // and clears the static reference.
            Closed += (a,b)=> { ActAfter.Cancel(Erase); It = null; };
            It = this;
        }
        private void Offline_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string body = $"Please generate a license file against the serial: {mSerial.Text}";
                if (!string.IsNullOrEmpty(mName.Text))
                    body += $"{Environment.NewLine}- {mName.Text}";
                // Mode 2 follows a failed online release: the license bytes are copied to a
                // ".request" file beside the entry assembly, and the release is recorded locally
                // before the email is offered.
                if (OfflineCmd == 2)
                {
                    ReqFile = Utils.GetLocalFile(ProductName + ".request");
                    byte[] req = LicFile.Read();
                    File.WriteAllBytes(ReqFile, req);
                    body = $"Please release attached license against the serial: {mSerial.Text}";
                    try { LUtil.ReleaseOffline(mSerial.Text, ReqFile); }
                    catch (Exception x) { Error = x.Message; return; }
                }

                // With mode 0 (after a failed renew) the array stays null and the email carries
                // only the serial text.
                var attach = OfflineCmd >= 1 ? new[] { ReqFile } : null;
                string err = LUtil.RunEmailPopup("licensing@vendor.example", ProductName + " offline registration request.", body, 
                                                                            new WindowInteropHelper(this).Handle, "support@vendor.example", true, attach);
                // RunEmailPopup reports failure as a non-empty string, not as an exception.
                if (!string.IsNullOrEmpty(err))
                    Error = err;
                else
                {
                    // On success OK is hidden, so the user can only close and wait for the emailed
                    // license.
                    Msg = "";
                    btnOK.Visibility = Visibility.Collapsed;
                    btnCancel.Content = "Close";
                }
            }
            catch (Exception x) { Error = "Email error: " + x.Message; }
        }

        private void Refresh()
        {
            if (LicFile != null && LicFile.Exists)
            {
                // Source order: the cached license, then the local service's license, then the
                // license file; the first non-null one is kept in mLic.
                var l = mLic = mLic ?? Locking.Net.LocalService.Lic ?? LUtil.GetLicense(LicFile, false);
                if (l != null)
                {
                    if (string.IsNullOrEmpty(ProductName))
                        ProductName = l.ProductName;
                    // A different product ID in the license wins: Product takes the license's ID,
                    // with the name as it stood, and ProductName then takes the license's name.
                    if (Product.ProductID != l.ProductID)
                    {
                        Product = new Product(l.ProductID, ProductName);
                        ProductName = l.ProductName;
                    }
                    mSerial.Text = l.Serial;
                    mEmail.Text = l.Email;
                    mName.Text = l.User;
                }
                // miOK is true only when a license loaded and its status is OK; a missing or
                // failed license sets it to false.
                miOK = l != null && l.Status == ELockError.OK;
            }
            // This branch also applies when mLic was given by Run(Lock) and no license file
            // exists.
            if (mLic != null && !string.IsNullOrEmpty(mLic.Serial))
            {
                // An existing serial is locked and the OK button hidden, so this window then works
                // only as a manage window through Renew and Release.
                mSerial.IsReadOnly = mSerial.IsReadOnlyCaretVisible = true;
                menuRenew.IsEnabled = menuRelease.IsEnabled = true;
                btnCancel.Content = "_Close";
                btnOK.Visibility = Visibility.Collapsed;
            }
            Keyboard.Focus(mSerial);
        }
        public string ProductName { get; private set; }
        private async void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult is set only on success; a failure leaves the dialog open with the error
            // shown.
            if (await TryRegister())
            {
                DialogResult = miOK = true;
                Close();
            }
        }
        /// <summary>
        /// Path of the last request file, set by TryRegister or by the mode 2 offline send, and
        /// attached to the offline email.
        /// </summary>
        private string ReqFile;
        /// <summary>
        /// Result returned by every Run overload.
        /// </summary>
        private bool miOK;
        private void UpdateLabels()
        {
            // With no serial the window shows the register wording and hides the Renew and Release
            // menu.
            if (mLic != null && !DataLib.IsBlank(mLic.Serial))
            {
                lblTitle.Content = $"{ProductName} license";
                lblText.Text = $"This copy of {ProductName} is registered with following details:";
                menu.Visibility = LicFile != null ? Visibility.Visible : Visibility.Collapsed;
                // A registered but invalid license (for example, expired) shows its status as an
                // error at once.
                if (mLic.Status != ELockError.OK)
                    Error = Lib.ToS(mLic.Status);
            }
            else
            {
                lblTitle.Content = $"Register {ProductName}";
                lblText.Text = $"This copy of {ProductName} must be registered before use. Registration will require an internet connection, and will take less than a minute.";
                menu.Visibility = Visibility.Collapsed;
            }
        }

        private async void DoRenew()
        {
            string msg = "You will need an active internet connection to perform this operation."
             + Environment.NewLine + "Do you want to continue?";
            // Only Yes continues; No, Cancel or closing the message box aborts.
            if (MessageBox.Show(this, msg, "Renew License", MessageBoxButton.YesNoCancel, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            Msg = "Renewing license...";
            bool iOffline = false;
            try
            {
                // A false result leaves miOK unchanged; Refresh still runs so the fields reflect
                // whatever the license holds.
                if (await LUtil.RenewAsync(mLic.Serial, LicFile))
                {
                    miOK = true;
                    Msg = "Renew successful";
                }
                Refresh();
            }
            catch (Exception x) 
            {
                // A failed ping turns any renew error into a connection error and offers the
                // offline request.
                if (!LUtil.Ping())
                {
                    iOffline = true;
                    Error = "Connection error";
                }
                else
                    Error = x.Message;
            }
            if (iOffline)
            {
                // Mode 0 makes the offline button email a request to generate a new license file,
                // with no attachment.
                OfflineCmd = 0;
                btnOffline.Inlines.Clear();
                btnOffline.Inlines.Add("request offline");
                offline.Visibility = Visibility.Visible;
            }
        }
        private void DoShowDetails()
        {
            DetailsDlg.Run(mLic, this);
        }
        /// <summary>
        /// iSilent skips the confirmation prompt.
        /// </summary>
        private async void DoRelease(bool iSilent = false)
        {
            if (!iSilent)
            {
                string msg = "You will need an active internet connection to perform this operation. " +
                        "Once the license is released, you will need to register again before using the software." +
                        Environment.NewLine + "Do you want to release the license from this system and stop the application?";
                if (MessageBox.Show(this, msg, "Release License", MessageBoxButton.YesNoCancel, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }
            Msg = "Releasing license...";
            bool iOffline = false;
            try
            {
                if (await LUtil.ReleaseAsync(mLic.Serial, LicFile))
                {
                    // A muted dialog closes only its own window; otherwise a successful release
                    // ends the whole process with exit code 0.
                    if (IsMuted)
                    {
                        Close();
                        return;
                    }
                    Environment.Exit(0);
                }
            }
            catch (Exception x) 
            {
                if (!LUtil.Ping())
                {
                    iOffline = true;
                    Error = "Connection error";
                }
                else
                    Error = x.Message;
            }
            if (iOffline)
            {
                // Mode 2 makes the offline button copy the license file, release it locally and
                // email the copy.
                OfflineCmd = 2;
                btnOffline.Inlines.Clear();
                btnOffline.Inlines.Add("request offline");
                offline.Visibility = Visibility.Visible;
                offlinehelp.ToolTip = "This would launch the default email application with the request data";

            }
        }


        /// <summary>
        /// Opens with no product, so Refresh takes the product ID and name from the license file if
        /// one exists.
        /// </summary>
        public static bool Run(LockFile file)
        {
            var frm = new RegisterDlg(Product.None, file) { LicFile = file };
            frm.ShowDialog();
            return frm.miOK;
        }
        public static bool Run(Product product, LockFile file)
        {
            var frm = new RegisterDlg(product, file);
            frm.ShowDialog();
            return frm.miOK;
        }
        /// <summary>
        /// A null lock returns false without showing a window; a source that is not a LockFile
        /// makes the fields read-only.
        /// </summary>
        public static bool Run(Lock L)
        {
            if (L == null) return false;

            // Presetting mLic makes Refresh use this license ahead of the local service or the
            // file.
            var frm = new RegisterDlg(L.Product, L.Src as LockFile) { mLic = L.License };
            if (DataLib.IsBlank(frm.mSerial.Text))
                frm.mSerial.Text = L.Serial;
            if (DataLib.IsBlank(frm.mName.Text))
                frm.mName.Text = L.User;
            if (DataLib.IsBlank(frm.mEmail.Text))
                frm.mEmail.Text = L.Email;
            if (L.Status != ELockError.OK)
                frm.Error = Lib.ToS(L.Status);
            frm.ShowDialog();
            return frm.miOK;
        }

        /// <summary> true: if registration succeeds </summary>
        private async Task<bool> TryRegister()
        {
            // Inputs are passed through DataLib.Clean before use.
            string serial = DataLib.Clean(mSerial.Text);
            string user = DataLib.Clean(mName.Text);
            string email = DataLib.Clean(mEmail.Text);
            LockFile licfile = LicFile;

            try
            {
                Msg = "Registering " + ProductName + "...";
                Cursor = Cursors.Wait;
                // Returns whether Lib.IsOK accepts the registration result; every failure path
                // below ends with false.
                return Lib.IsOK(await Lib.RegisterAsync(Product, serial, user, email, licfile));
            }
            catch (LockException x)
            {
                string msg = x.Message;
                bool iOffline = false;
                // Only a communication failure builds an offline request; other lock errors just
                // show their message.
                if (x.Error == ELockError.CommunicationError)
                {
                    byte[] req = null;
                    // The request goes beside the license file with a ".request" extension, for
                    // example "app.lic" becomes "app.request".
                    string path = ReqFile = Path.ChangeExtension(licfile.Path, ".request");
                    try
                    {
                        req = LUtil.MakeLicenseRequest(Product.ProductID, user, email, serial);
                    }
                    catch (LockException X) { Error = X.Message; return false; }
                    catch (Exception X) { Error = "System error." + Environment.NewLine + X.Message; return false; }
                    finally { Cursor = Cursors.Arrow; }
                    if (!LUtil.Ping())
                    {
                        iOffline = true;
                        // A failed ping appends to any message: "Timeout" becomes "Timeout.
                        // Connection error", and a blank message becomes "Connection error".
                        msg = $"{(!DataLib.IsBlank(msg) ? msg + ". " : "")}Connection error";
                    }
                    Error = msg;
                    // The request is saved even when the ping succeeds; the offline link appears
                    // only when offline and the file really exists.
                    DataLib.SaveRequest(req, path);
                    if (iOffline && path != null && File.Exists(path))
                        offline.Visibility = Visibility.Visible; // Something must have been saved
                }
                else
                    Error = x.Message;
            }
            catch (Exception x)
            {
                Error = "Unknown Error: " + x.Message;
            }
            finally { Cursor = Cursors.Arrow; }
            return false;
        }


        /// <summary>
        /// The currently open dialog, or null after it closes.
        /// </summary>
        internal static RegisterDlg It;
        /// <summary>
        /// When set, a successful release closes only this window instead of exiting the process.
        /// </summary>
        private bool IsMuted;
        private LockFile LicFile;

        private Product Product;

        /// <summary>
        /// Error text stays shown in red and schedules no erase, but an erase already pending from
        /// an earlier Msg still clears it.
        /// </summary>
        private string Error
        {
            set
            {
                labelError.Text = value;
                labelError.Foreground = System.Windows.Media.Brushes.Red;
            }
        }
        private string Msg
        {
            set
            {
                labelError.Text = value;
                labelError.Foreground = System.Windows.Media.Brushes.Black;
                // Each new message restarts the 15 second countdown, so the label clears 15
                // seconds after the last Msg.
                ResetErase();
            }
        }

        private void Erase()
        {
            // Any exception is swallowed, for example a cross-thread access error if the callback
            // runs off the UI thread.
            try { labelError.Text = ""; }
            catch { }
        }

        /// <summary>
        /// Erase converts to a new delegate on each call, but delegates with the same target and
        /// method are equal, so ActAfter finds and slides the same timer.
        /// </summary>
        private void ResetErase() => ActAfter.Delay(Erase, 15, int.MaxValue, Dispatcher);
    }
    /// <summary>
    /// Runs an action once after a delay that restarts on each new request for the same action;
    /// sActive maps each pending action to its timer.
    /// </summary>
    static class ActAfter
    {
        public static void Delay(Action act, double sec = .1, int maxResets = int.MaxValue, System.Windows.Threading.Dispatcher disp = null)
        {
            // Seconds become whole milliseconds: 0.1 gives 100, 15 gives 15000.
            int ms = (int)(1000 * sec);
            SlidingTimer st;
            lock (sActive)
                sActive.TryGetValue(act, out st);
            // An existing timer that has reached maxResets is left alone and fires at its current
            // time; a new timer is created only when none is pending.
            if (st != null && st.SlideCount < maxResets)
                st.Slide();
            else if (st == null)
            {
                disp = disp ?? AppDispatcher();
                // Without a dispatcher a thread pool timer is used, and the action then runs on a
                // worker thread.
                st = disp == null ? (SlidingTimer)new ThreadTimer(act, ms) : new WPFTimer(act, ms, disp);
                lock (sActive)
                    sActive[act] = st;
            }
        }

        /// <summary>
        /// The WPF application's dispatcher, or null where there is none or WPF is not installed.
        /// </summary>
        static System.Windows.Threading.Dispatcher AppDispatcher()
        {
            // The WPF reference sits in a local function, so a missing WPF assembly fails when
            // Current is compiled at its first call, inside this try.
            try { return Current(); }
            catch (FileNotFoundException) { return null; }
            static System.Windows.Threading.Dispatcher Current() => System.Windows.Application.Current?.Dispatcher;
        }

        /// <summary>
        /// Stops the pending timer and removes it, so the action will not run; unknown actions are
        /// ignored.
        /// </summary>
        public static void Cancel(Action act)
        {
            SlidingTimer st;
            lock (sActive) sActive.TryGetValue(act, out st);
            if (st != null) st.Stop();
        }

        /// <summary>
        /// Pending timers keyed by action; every access takes a lock on this dictionary because
        /// thread timers remove entries from worker threads.
        /// </summary>
        static Dictionary<Action, SlidingTimer> sActive = new Dictionary<Action, SlidingTimer>();

        abstract class SlidingTimer
        {
            public int SlideCount = 0; // Number of times Slide() has been invoked
            protected Action mAct;
            public SlidingTimer(Action act) => mAct = act;
            public abstract void Slide(); // Must reset timer duration
            public abstract void Start();
            /// <summary>
            /// Removing the entry lets the next Delay for this action create a fresh timer.
            /// </summary>
            public virtual void Stop() { lock (sActive) sActive.Remove(mAct); }
        }

        /// <summary>
        /// One-shot thread pool timer; a period of -1 disables repeats.
        /// </summary>
        private class ThreadTimer : SlidingTimer
        {
            Timer mTimer;
            int mDelay;
            public ThreadTimer(Action act, int ms) : base(act) { mAct = act; mDelay = ms; Start(); }
            /// <summary>
            /// Disposing the timer and creating a new one restarts the full delay.
            /// </summary>
            public override void Slide() { SlideCount++; StopTimer(); Start(); }
            public override void Start() { if (mTimer == null) mTimer = new Timer(Timer_Tick, null, dueTime: mDelay, period: -1); }
            public override void Stop() { StopTimer(); base.Stop(); }
            
            private void StopTimer() { if (mTimer != null) mTimer.Dispose(); mTimer = null; }
            // Timer callback: note, this is not the main thread
            private void Timer_Tick(object state) { Stop(); mAct(); }
        }
        private class WPFTimer : SlidingTimer
        {
            System.Windows.Threading.DispatcherTimer mTimer;
            public WPFTimer(Action act, int ms, System.Windows.Threading.Dispatcher disp) : base(act)
            {
                mAct = act;
                // Background priority runs the tick only after higher-priority dispatcher work on
                // the given dispatcher.
                mTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, disp)
                { Interval = TimeSpan.FromMilliseconds(ms) };
                mTimer.Tick += Timer_Tick;
                Start();
            }
            public override void Slide()
            {
                SlideCount++;
                mTimer.Stop();
                mTimer.Start(); // Restarting will reset the tick timer
            }

            public override void Start() => mTimer.Start();
            /// <summary>
            /// Unhooks Tick so a stopped timer never runs the action.
            /// </summary>
            public override void Stop() { mTimer.Stop(); mTimer.Tick -= Timer_Tick; base.Stop(); }
            // WPF Main thread calls this
            private void Timer_Tick(object sender, EventArgs e) { Stop(); mAct(); }
        }
    }
    /// <summary>
    /// Utility class.
    /// </summary>
    static class Utils
    {
        /// <summary>
        /// Suggested name for the next save dialog only; GetSaveAsFilename clears it after one use.
        /// </summary>
        private static string SaveAsFilenameHint;
        public static string DirectoryUsed;
        /// <summary>
        /// Last folder used per filter string, shared by open and save dialogs.
        /// </summary>
        public static Dictionary<string, string> InitialPaths = new Dictionary<string, string>();

        public static void ApplyTheme(this Window win)
        {
            // Theme colors live in application resources when an application exists, otherwise in
            // the window's own resources.
            var res = Application.Current?.Resources ?? win.Resources;
            var bg = SetThemeResource(res, "SoftLockBackground", System.Windows.Media.Brushes.Transparent);
            var fg = SetThemeResource(res, "SoftLockForeground", System.Windows.Media.Brushes.Black);
            // Implicit styles keyed by control type; ResourceDictionary.Add throws on a duplicate
            // key, so ApplyTheme can run only once per window.
            AddStyle(win.Resources, typeof(System.Windows.Controls.TextBlock), System.Windows.Controls.TextBlock.ForegroundProperty, fg);
            AddStyle(win.Resources, typeof(System.Windows.Controls.Border), System.Windows.Controls.Border.BackgroundProperty, bg);
            AddStyle(win.Resources, typeof(System.Windows.Controls.Label), System.Windows.Controls.Control.ForegroundProperty, fg);
        }

        private static void AddStyle(System.Windows.ResourceDictionary res, Type tControl, DependencyProperty dp, object value)
        {
            Style s = new Style(tControl);
            s.Setters.Add(new Setter { Property = dp, Value = value });
            res.Add(tControl, s);
        }

        private static object SetThemeResource(System.Windows.ResourceDictionary res, string key, object value)
        {
            // An existing value wins, so an application can define SoftLockBackground or
            // SoftLockForeground before any dialog opens.
            if (res.Contains(key)) return res[key];
            return res[key] = value;
        }

        public static string GetLocalFile(string file)
        {
            // Resolves the name against the entry assembly's folder, not the working directory.
            return Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), file);
        }
        /// <summary> Yes/No or Escape. </summary>
        public static bool Ask(string prompt, string caption = "")
        {
            // Only Yes returns true; No, Cancel and Escape all give false.
            var diag = MessageBox.Show(Application.Current?.MainWindow, prompt, caption, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            return diag == MessageBoxResult.Yes;
        }

        // Single or multiple file open, with file type filter, and wait cursor.
        public static string GetOpenFilename(Window owner, string filter)
        {
            // On cancel the single-select path returns an array holding one empty string, so this
            // returns "" rather than null.
            return GetOpenFilenames(owner, filter, false).FirstOrDefault();
        }

        public static string[] GetOpenFilenames(Window owner, string filter, bool Multiselect = false)
        {
            var diag = new Microsoft.Win32.OpenFileDialog()
            {
                Filter = filter,
                InitialDirectory = InitialPaths.FirstOrDefault(kv => kv.Key == filter).Value,
                Multiselect = Multiselect
            };
            // A remembered folder on a drive whose root no longer exists is dropped, so the dialog
            // falls back to its default.
            if (!String.IsNullOrEmpty(diag.InitialDirectory) && !Directory.Exists(Path.GetPathRoot(diag.InitialDirectory)))
                diag.InitialDirectory = "";
            if (diag.ShowDialog(owner) == true)
            {
                // Remembers the folder of the first selected file for this filter.
                if (InitialPaths.ContainsKey(filter))
                    InitialPaths[filter] = Path.GetDirectoryName(diag.FileName);
                else
                    InitialPaths.Add(filter, Path.GetDirectoryName(diag.FileName));
                return diag.FileNames;
            }
            // Multiselect cancel returns an empty array; single-select cancel returns one empty
            // string.
            return Multiselect ? new string[0] : new[] { string.Empty };
        }

        public static void SetSaveAsFilenameHint(string suggestedFilename, string desiredExtension)
        {
            // The extension is appended only when the name contains no dot; "a" plus ".lic"
            // gives "a.lic".
            if (!suggestedFilename.Contains('.'))
                suggestedFilename += desiredExtension;
            SaveAsFilenameHint = suggestedFilename;
        }

        // Initial path tracking, with file type filter, and wait cursor
        public static string GetSaveAsFilename(Window owner, string filter)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = filter,
                InitialDirectory = InitialPaths.FirstOrDefault(kv => kv.Key == filter).Value
            };
                                        // Initial save as filename hinting mechanism:
            if (!string.IsNullOrEmpty(SaveAsFilenameHint))
            {
                // The hint is used once and cleared even if the user then cancels.
                dialog.FileName = SaveAsFilenameHint;
                SaveAsFilenameHint = null;
            }
            if (dialog.ShowDialog(owner) == true)
            {
                // DirectoryUsed and the remembered folder change only when the user confirms.
                DirectoryUsed = Path.GetDirectoryName(dialog.FileName);
                if (InitialPaths.ContainsKey(filter))
                    InitialPaths[filter] = Path.GetDirectoryName(dialog.FileName);
                else
                    InitialPaths.Add(filter, Path.GetDirectoryName(dialog.FileName));
                return dialog.FileName;
            }
            // Cancel gives an empty string, never null.
            return string.Empty;
        }

        #region Event Extensions
        public static void Fire(this PropertyChangedEventHandler ev, object sender, string prop)
        {
            // Does nothing when no handler is attached.
            if (ev != null) ev(sender, new PropertyChangedEventArgs(prop));
        }
        public static void Fire(this PropertyChangedEventHandler ev, object sender, params string[] props)
        {
            // Raises one event per name in order; a null or empty list raises none.
            if (ev != null && props != null && props.Length > 0)
                props.ToList().ForEach(prop => ev(sender, new PropertyChangedEventArgs(prop)));
        }
        #endregion Event Extensions
    }
}
