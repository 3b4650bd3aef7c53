/*
 * Shows a dialog that asks the Orbiter.Lite.exe tool in the Orbiter data folder for a newer build,
 * lets an authorized user download it, and then opens it through Explorer. Run builds the window
 * and either shows it or only posts a once-a-day notification; on load, RefreshPage shows a
 * checking message, then RefreshData and RefreshUI run on the dispatcher. State shared between
 * calls, window instances and the spawned tool lives in Orbiter.txt in the download folder: a
 * PROCESS section with the running tool's id and path, and a CHECK section with the server
 * version, target file and temp file list. RunHiddenOrbiterApp rewrites that file on every tool
 * start, and a five-second timer turns temp file sizes into a progress percentage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Threading;
using Flux.API;

namespace Dradetor
{
    public class UpdaterWindow : PXWindow
    {
        #region properties

        /// <summary>
        /// Day stamp such as "20240131" compared with the stored last-check value, so the startup
        /// notification runs at most once per calendar day.
        /// </summary>
        private string mToday => $"{DateTime.Now:yyyyMMdd}";

        /// <summary>
        /// Server and local versions are kept as a major/minor pair and compared field by field;
        /// minor 0 is shown without a dot.
        /// </summary>
        private int mServerMajor = 0;
        private int mServerMinor = 0;
        private int mLocalMajor = 0;
        private int mLocalMinor = 0;
        private string mServerVersion;
        private string mLocalVersion;
        private string mDownloadingMsg;
        private string mOrbiterExePath;
        private string mOrbiterExeVersion;
        private string mProcessInfoFilePath;
        private string mDownloadFilePath;
        /// <summary>
        /// Holds the downloaded files and Orbiter.txt, the process/check file shared with the tool,
        /// so that file must survive any folder cleanup.
        /// </summary>
        private string mDownloadPath = Path.Combine(PX.DataDir, "Apps", "Orbiter", "Downloads");
        /// <summary>
        /// Each entry pairs the temporary download path (buffer_&lt;name&gt;.tmp) with the final
        /// file path; progress sums whichever of the two exists.
        /// </summary>
        private List<(string tmp, string file)> mTmpFilePaths = new List<(string tmp, string file)>();
        private string mOrbiterDir;
        private bool mIsLatestAvailable = false;
        private bool mIsDownloadAvailable = false;
        private bool mIsServerPC = BA.IsServerSystem();
        private bool mIsSiteAdmin = Vault.IsInRole(DB.User, ERole.ORBITER_ALPHA);
        /// <summary>
        /// Download and install buttons appear only when both the server-system check and the
        /// ORBITER_ALPHA role hold.
        /// </summary>
        private bool mIsUpdateAuthorized => mIsServerPC && mIsSiteAdmin;
        /// <summary>
        /// True when Orbiter.txt names a tool process that is still alive, meaning a download
        /// started earlier is still running and this window only tracks it.
        /// </summary>
        private bool mIsAlreadySpawned = false;
        private bool mDownloadInProgress = false;
        /// <summary>
        /// Sum of the sizes the tool reported for all files of the build; used as the denominator
        /// of the progress percentage and for the size shown in megabytes.
        /// </summary>
        private long buildFileSizeBytes = 0L;
        private DispatcherTimer downloadProgressTimer;

        private Version mFennozaAssemblyVersion;
        private Process mProcess;
        /// <summary>
        /// Reader for Orbiter.txt; SetSection returns the instance to keep, so every user
        /// re-assigns mIni and must select its section first.
        /// </summary>
        private INI mIni;
        private DockPanel mDock0, mUpdatePanel, mServerVersionPanel, mLocalVersionPanel, mProgressPanel, mDownloadPanel;
        private Label mUpdateLbl0, mServerVersionLbl0, mServerVersionLbl1, mServerVersionLbl2, mCurrentVersionLbl0, mCurrentVersionLbl1, mCurrentVersionLbl2;
        private TextBlock mProgressTxtBlock0;
        private Hyperlink mProgressHyperLink0;
        private Button mUpdateBtn, mDownloadBtn;
        private CheckBox mRunAtStarupCb;

        /// <summary>
        /// Keys in the application-wide BA.Ini settings, separate from the Orbiter.txt file read
        /// through mIni.
        /// </summary>
        private const string mIniSection = "OnlineUpdate";
        private const string mIniRunAtStartup = "RunAtStartup";
        private const string mIniLastCheckOn = "LastCheckedOn";
        private bool mRunAtStartupValue;

        #endregion properties

        /// <summary>
        /// Only Run creates the window; the version and folder are captured here and read later by
        /// RefreshData.
        /// </summary>
        private UpdaterWindow(Version fennozaAssemblyVersion, string orbiterDir)
        {
            mFennozaAssemblyVersion = fennozaAssemblyVersion;
            mOrbiterDir = orbiterDir;
            Init(XLator.XL(Str.PrxUpdate), PXWindow.EFlag.DefaultDlg);

            MinWidth = 600;
            MaxWidth = 750;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // Loading starts the check and closing detaches the process hook and saves the startup
            // checkbox.
            Loaded += (a, b) => RefreshPage();
            Closing += (a, b) => Cleanup();
            Name = "FennozaUpdate";

            // Polling every five seconds reads file sizes on disk, because the download runs in a
            // separate process that reports no progress to this window.
            downloadProgressTimer = new DispatcherTimer();
            downloadProgressTimer.Interval = TimeSpan.FromSeconds(5);
            downloadProgressTimer.Tick += DownloadProgressTimer;
        }

        /// <summary>
        /// Recomputes progress from file sizes: for each pair the temp file counts if present,
        /// otherwise the final file. Example: 40 MB of temp data against a 160 MB build shows
        /// 25.00%.
        /// </summary>
        private void DownloadProgressTimer(object sender, EventArgs e)
        {
            if (mDownloadInProgress)
            {
                long currentBytes = 0L;
                bool isProgressBeingTracked = false;

                foreach (var (tmpPath, filePath) in mTmpFilePaths)
                {
                    var tmpFileInfo = new FileInfo(tmpPath);
                    var fileInfo = new FileInfo(filePath);

                    if (tmpFileInfo.Exists)
                    {
                        currentBytes += tmpFileInfo.Length;
                        isProgressBeingTracked = true;
                    }
                    else if (fileInfo.Exists)
                    {
                        currentBytes += fileInfo.Length;
                        isProgressBeingTracked = true;
                    }
                }

                if (isProgressBeingTracked)
                {
                    var progressPercent = (double)currentBytes / buildFileSizeBytes * 100;
                    UpdateHyperlinkText(mProgressHyperLink0, $"{mDownloadingMsg} ({progressPercent:F2}%)");
                }
                else if (currentBytes >= buildFileSizeBytes)
                {
                    mDownloadInProgress = false;
                    downloadProgressTimer.Stop();
                }
            }
        }

        /// <summary>
        /// The button toggles by its caption: the download caption starts a download, any other
        /// caption means a download is running and asks to cancel it.
        /// </summary>
        private void DownloadBtn_Click(object sender, EventArgs e)
        {
            if (string.Equals(mDownloadBtn.Content.ToString(), XLator.XL(Str.PrxUpdateDownloadUpdate), StringComparison.OrdinalIgnoreCase))
            {
                mDownloadBtn.Content = XLator.XL(Str.PrxUpdateCancelDownload);
                // Clears earlier downloads but keeps Orbiter.txt, which holds the process and
                // check data the next steps read.
                foreach (var filePath in Directory.GetFiles(mDownloadPath))
                {
                    try { if (!Path.GetFileName(filePath).EqualsIC("Orbiter.txt")) File.Delete(filePath); }
                    catch { }
                }
                DownloadUpdates();
                // Progress starts at 0% because the temp files are not yet on disk.
                UpdateHyperlinkText(mProgressHyperLink0, $"{mDownloadingMsg} ({0.0:F2}%)");
                mProgressPanel.Visibility = Visibility.Visible;
            }
            else
            {
                var result = MsgBox.Ask(XLator.XL(Str.PrxUpdate), XLator.XL(Str.PrxUpdateCancel));
                if (result == true)
                {
                    // Kills the tool process recorded in Orbiter.txt before deleting its files, so
                    // partly written files are not held open.
                    IsLastProcessRunning(true);

                    if (Directory.Exists(mDownloadPath))
                    {
                        foreach (var filePath in Directory.GetFiles(mDownloadPath))
                        {
                            try { if (!Path.GetFileName(filePath).EqualsIC("Orbiter.txt")) File.Delete(filePath); }
                            catch { }
                        }
                    }

                    mDownloadInProgress = false;
                    downloadProgressTimer.Stop();
                    mDownloadBtn.Content = XLator.XL(Str.PrxUpdateDownloadUpdate);
                    mProgressPanel.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Raised on a worker thread when the tracked tool process exits; the refresh is marshalled
        /// to the UI thread and skips the checking message.
        /// </summary>
        private void ExitedEventHandler(object sender, EventArgs e)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() => { RefreshPage(true); });
        }

        /// <summary>
        /// After confirmation Explorer opens the download folder and then the downloaded file
        /// itself, and the window closes so the installer can run.
        /// </summary>
        private void UpdateBtn_Click(object sender, EventArgs e)
        {
            if (MsgBox.Ask(XLator.XL(Str.PrxUpdate), XLator.XL(Str.PrxUpdateInstall)) == true)
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = "explorer";
                    process.StartInfo.Arguments = $"\"{mDownloadPath}\"";
                    process.Start();
                }
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = "explorer";
                    process.StartInfo.Arguments = $"\"{mDownloadFilePath}\"";
                    process.Start();
                }
                Close();
            }
        }

        /// <summary>
        /// Loads versions and download state. Reads the check data saved earlier, then either
        /// queries the tool for updates or, when a tool process is still running, rebuilds the temp
        /// file list from Orbiter.txt and resumes progress polling.
        /// </summary>
        private void RefreshData()
        {
            // Throws when the tool is absent; the exception propagates from the dispatcher call in
            // RefreshPage.
            mRunAtStartupValue = RunAtStartupINI() == 1;

            mOrbiterExePath = Path.Combine(mOrbiterDir, "Orbiter.Lite.exe");
            if (!File.Exists(mOrbiterExePath)) throw new FileNotFoundException(mOrbiterExePath);

            var versionInfo = FileVersionInfo.GetVersionInfo(mOrbiterExePath);
            mOrbiterExeVersion = $"{versionInfo.ProductMajorPart}.{versionInfo.ProductMinorPart}";
            mProcessInfoFilePath = Path.Combine(mDownloadPath, "Orbiter.txt");

            {
                var version = mFennozaAssemblyVersion;
                mLocalMajor = version.Build;
                mLocalMinor = version.Revision;
                mLocalVersion = $"{mLocalMajor}{(mLocalMinor != 0 ? "." + mLocalMinor.ToString() : "")}";
                mIni = new INI(mProcessInfoFilePath);
                mIni = mIni.SetSection("CHECK");
                // Server version cached by the previous check, for example "311.2"; a missing
                // minor part parses as 0.
                var s = mIni.GetS("Version");
                if (!string.IsNullOrEmpty(s))
                {
                    var vArr = s.Split('.', StringSplitOptions.RemoveEmptyEntries);
                    int.TryParse(vArr[0], out mServerMajor);
                    int.TryParse(vArr.Length == 2 ? vArr[1] : "0", out mServerMinor);
                }
                mDownloadFilePath = mIni.GetS("DownloadFilePath") ?? "";
                // Also leaves mIni on the PROCESS section and hooks the Exited event of a live
                // tool.
                mIsAlreadySpawned = IsLastProcessRunning();
                if (!mIsAlreadySpawned)
                {
                    CheckForUpdates();
                }
                else
                {
                    mDownloadInProgress = true;
                    // IsLastProcessRunning switched mIni to PROCESS, so CHECK is selected again
                    // before reading the temp list.
                    mIni = mIni.SetSection("CHECK");
                    // Stored as "buffer_Setup.exe.tmp -- 1048576, buffer_Data.bin.tmp -- 2048", as
                    // written by CheckForUpdates.
                    var arr = (mIni.GetS("TempFileNameAndSize") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                    mTmpFilePaths.Clear();
                    for(int i = 0; i < arr.Length; i++)
                    {
                        var s2 = arr[i];
                        if (!string.IsNullOrEmpty(s2))
                        {
                            var tmpAndSize = s2.Split(" -- ");
                            var tmpName = tmpAndSize[0].Trim();
                            long.TryParse(tmpAndSize[1].Trim(), out long tmpSize);
                            buildFileSizeBytes += tmpSize;
                            const int TMP_LEN = 7; // to skip 'buffer_'
                            // Strips the 7-character "buffer_" prefix and the 4-character ".tmp"
                            // suffix, turning "buffer_Setup.exe.tmp" into "Setup.exe".
                            var filePath = tmpName[TMP_LEN..^4];
                            mTmpFilePaths.Add((Path.Combine(mDownloadPath, tmpName), Path.Combine(mDownloadPath, filePath)));
                        }

                        if (!downloadProgressTimer.IsEnabled)
                        {
                            downloadProgressTimer.Start();
                        }
                    }
                }
                mServerVersion = $"{mServerMajor}{(mServerMinor != 0 ? "." + mServerMinor.ToString() : "")}";
                // Newer only when the major is higher, or equal with a higher minor: server 311.2
                // against local 311.0 is newer, 310.9 against 311.0 is not.
                mIsLatestAvailable = (mServerMajor > mLocalMajor) || ((mServerMajor == mLocalMajor) && (mServerMinor > mLocalMinor));
                if (mIsLatestAvailable)
                {
                    // Ready to install only when the file named by the last check is already fully
                    // downloaded on disk.
                    mIsDownloadAvailable = File.Exists(mDownloadFilePath);
                }
                mDownloadingMsg = XLator.XL(Str.PrxUpdateDownloading, mServerVersion, mDownloadPath);
            }
        }

        /// <summary>
        /// Rebuilds every control from scratch, clearing the panel first, so event handlers are
        /// attached anew on each refresh; with isFetching only the checking label is shown.
        /// </summary>
        private void RefreshUI(bool isFetching = false)
        {
            mDock0 = new DockPanel { LastChildFill = true };
            mUpdatePanel = new DockPanel { LastChildFill = false };
            Panel.Children.Clear();
            Panel.SetMargin(8, 2);
            Panel.Add(mDock0, Dock.Top);

            mUpdateLbl0 = MakeLabel();
            mUpdateLbl0.Margin = new Thickness(5, 0, 0, 10);
            mUpdatePanel.Add(mUpdateLbl0, Dock.Top);
            Panel.Add(mUpdatePanel, Dock.Top);

            if (isFetching)
            {
                mUpdateLbl0.Content = XLator.XL(Str.PrxUpdateChecking);
                return;
            }

            if (mIsDownloadAvailable)
            {
                BA.Out(EOut.PopUp, XLator.XL(Str.PrxUpdateDownloaded, mServerVersion));
                mUpdateLbl0.Content = XLator.XL(Str.PrxUpdateReady);
            } else
            {
                mUpdateLbl0.Content = mIsLatestAvailable ? XLator.XL(Str.PrxUpdateAvailable) : XLator.XL(Str.PrxUpdateIsLatest);
            }
            mServerVersionPanel = new DockPanel { LastChildFill = false };
            mServerVersionLbl0 = MakeLabel();
            mServerVersionLbl0.Margin = new Thickness(5, 0, 0, 10);
            mServerVersionLbl0.Content = XLator.XL(Str.PrxUpdateLatestVersion);
            mServerVersionLbl1 = MakeLabel();
            mServerVersionLbl1.Margin = new Thickness(0, 0, 0, 10);
            mServerVersionLbl1.Content = ":";
            mServerVersionLbl2 = MakeLabel();
            mServerVersionLbl2.Margin = new Thickness(0, 0, 0, 10);
            // Bytes to megabytes with one decimal: 157286400 bytes gives 150.0.
            var mb = Math.Round((decimal)buildFileSizeBytes / 1024 / 1024, 1);
            mServerVersionLbl2.Content = $"{mServerVersion} (~{mb} mb)";
            mServerVersionPanel.Add(mServerVersionLbl0, Dock.Left);
            mServerVersionPanel.Add(mServerVersionLbl1, Dock.Left);
            mServerVersionPanel.Add(mServerVersionLbl2, Dock.Left);
            mLocalVersionPanel = new DockPanel { LastChildFill = false };
            mCurrentVersionLbl0 = MakeLabel();
            mCurrentVersionLbl0.Margin = new Thickness(5, 0, 0, 10);
            mCurrentVersionLbl0.Content = XLator.XL(Str.PrxUpdateCurrentVersion);
            mCurrentVersionLbl1 = MakeLabel();
            mCurrentVersionLbl1.Margin = new Thickness(0, 0, 0, 10);
            mCurrentVersionLbl1.Content = ":";
            mCurrentVersionLbl2 = MakeLabel();
            mCurrentVersionLbl2.Margin = new Thickness(0, 0, 0, 10);
            mCurrentVersionLbl2.Content = $"{mLocalVersion}";
            mLocalVersionPanel.Add(mCurrentVersionLbl0, Dock.Left);
            mLocalVersionPanel.Add(mCurrentVersionLbl1, Dock.Left);
            mLocalVersionPanel.Add(mCurrentVersionLbl2, Dock.Left);

            mProgressPanel = new DockPanel() { LastChildFill = false };
            mProgressTxtBlock0 = new TextBlock { Padding = Geo.Thk(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center, Margin = new(5, 0, 0, 10), Focusable = false };
            mProgressHyperLink0 = new Hyperlink { NavigateUri = new Uri(mDownloadPath), Focusable = false };
            var style = new Style(typeof(Hyperlink));
            // A null decoration removes the hyperlink underline.
            style.Setters.Add(new Setter(TextBlock.TextDecorationsProperty, null));
            mProgressHyperLink0.Style = style;
            // Clicking the progress text opens the download folder in Explorer instead of
            // navigating.
            mProgressHyperLink0.RequestNavigate += (s, e) =>
            {
                using (Process process = new Process())
                {
                    process.StartInfo.FileName = "explorer";
                    process.StartInfo.Arguments = $"\"{mDownloadPath}\"";
                    process.Start();
                    e.Handled = true;
                }
            };
            mProgressTxtBlock0.Inlines.Add(mProgressHyperLink0);
            long currentBytes = 0L;
            foreach (var (tmpPath, filePath) in mTmpFilePaths)
            {
                var tmpFileInfo = new FileInfo(tmpPath);
                var fileInfo = new FileInfo(filePath);

                if (tmpFileInfo.Exists)
                {
                    currentBytes += tmpFileInfo.Length;
                }
                else if (fileInfo.Exists)
                {
                    currentBytes += fileInfo.Length;
                }
            }
            // Same summing rule as the timer, so a download already under way shows its current
            // percentage as soon as the window opens.
            var progressPercent = (double)currentBytes / buildFileSizeBytes * 100;
            UpdateHyperlinkText(mProgressHyperLink0, $"{mDownloadingMsg} ({progressPercent:F2}%)");
            mProgressPanel.Add(mProgressTxtBlock0, Dock.Top);
            // Progress is visible only when a tool process from an earlier start is still running.
            mProgressPanel.Visibility = mIsAlreadySpawned ? Visibility.Visible : Visibility.Collapsed;
            Panel.Add(mServerVersionPanel, Dock.Top);
            Panel.Add(mLocalVersionPanel, Dock.Top);
            Panel.Add(mProgressPanel, Dock.Top);
            if (mIsUpdateAuthorized)
            {
                mDownloadPanel = new DockPanel { LastChildFill = false };
                mRunAtStarupCb = new CheckBox()
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Content = XLator.XL(Str.PrxUpdateAutomaticCheck),
                    IsChecked = mRunAtStartupValue
                };
                mDownloadPanel.Add(mRunAtStarupCb, Dock.Left);

                // Install takes precedence over download; when neither applies, only the checkbox
                // is shown.
                if (mIsDownloadAvailable)
                {
                    mUpdateBtn = MakeButton(XLator.XL(Str.PrxUpdateInstallUpdate));
                    mUpdateBtn.Click += UpdateBtn_Click;
                    mDownloadPanel.Add(mUpdateBtn, Dock.Right);
                } else if(mIsLatestAvailable)
                {
                    // A running download shows the cancel caption, which DownloadBtn_Click reads
                    // to pick its branch.
                    mDownloadBtn = MakeButton(mIsAlreadySpawned ? XLator.XL(Str.PrxUpdateCancelDownload) : XLator.XL(Str.PrxUpdateDownloadUpdate));
                    mDownloadBtn.Click += DownloadBtn_Click;
                    mDownloadPanel.Add(mDownloadBtn, Dock.Right);
                }
                

                Panel.Add(mDownloadPanel, Dock.Bottom);
            }
        }

        /// <summary>
        /// The 500 ms delay lets the checking message render before the blocking data refresh runs
        /// on the dispatcher; fromDownload skips that message when called after the tool exits.
        /// </summary>
        private void RefreshPage(bool fromDownload = false)
        {
            if (!fromDownload)
            {
                RefreshUI(true);
            }

            Task.Run(async () =>
            {
                await Task.Delay(500);
                System.Windows.Application.Current.Dispatcher.Invoke(() => { RefreshData(); RefreshUI(); });
            });
        }

        /// <summary>
        /// Runs the tool's check command, parses the version and file list from its output, and
        /// saves them to the CHECK section of Orbiter.txt. Exit code 1 runs the check again, other
        /// codes go to HandleError.
        /// </summary>
        private void CheckForUpdates()
        {
            try
            {
                mIni = mIni.SetSection("CHECK");
                // Demo licenses ask for the latest recommended build instead of the latest one.
                var args = $"check fennoza {(Lic.Demo ? "--latestRecommended" : "")}";
                // Writes Orbiter.txt with only the new PROCESS section, so the CHECK values are
                // set again below.
                var o = RunHiddenOrbiterApp(mOrbiterExePath, args, out int nExit, mProcessInfoFilePath, "", mOrbiterDir);
                if (nExit == 0)
                {
                    // The first output line holds the version, which may be followed by other text
                    // after a space; "311.2 x" yields major 311 and minor 2.
                    var vArr = o[0].Split([".", " "], StringSplitOptions.RemoveEmptyEntries);
                    int.TryParse(vArr[0], out mServerMajor);
                    int.TryParse(vArr.Length >= 2 ? vArr[1] : "0", out mServerMinor);
                    buildFileSizeBytes = 0L;
                    
                    var version = o[0];
                    var lastIdx = o.Count - 1;
                    var lst = new List<string>();
                    mTmpFilePaths.Clear();
                    // Reads lines backward from the end until the "[FILES]" marker; index 0 holds
                    // the version and is never parsed as a file. Each line looks like "Setup.exe
                    // -- 1048576".
                    for (int i = lastIdx; i > 0 && !o[i].StartsWithIC("[FILES]"); i--)
                    {
                        var tmpAndSize = o[i].Split(" -- ");
                        var tmpName = tmpAndSize[0].Trim();
                        var fileName = $"buffer_{tmpName}.tmp";
                        long.TryParse(tmpAndSize[1].Trim(), out long tmpSize);
                        buildFileSizeBytes += tmpSize;
                        lst.Add($"{fileName} -- {tmpSize}");
                        mTmpFilePaths.Add((Path.Combine(mDownloadPath, fileName), Path.Combine(mDownloadPath, tmpName)));
                        // The last output line names the file that the install step opens.
                        if (i == lastIdx)
                        {
                            mDownloadFilePath = Path.Combine(mDownloadPath, tmpName);
                        }
                    }
                    mIni = mIni.Set("Version", version);
                    mIni = mIni.Set("DownloadFilePath", mDownloadFilePath);
                    mIni = mIni.Set("TempFileNameAndSize", string.Join(", ", lst));
                }
                else if(nExit == 1)
                {
                    CheckForUpdates();
                }
                else
                {
                    HandleError($"Unknown ErrorCode {nExit}\n on '{args}'\n{string.Join($" ", o)}");
                }
            }
            catch (Exception e)
            {
                HandleError($"{e}");
            }
        }

        /// <summary>
        /// Starts the tool's download command in the background and begins progress polling. The
        /// recursive flag marks a retry after exit code 1 and bypasses the guard against a second
        /// concurrent download.
        /// </summary>
        private void DownloadUpdates(bool recursive = false)
        {
            if (!recursive && mDownloadInProgress)
            {
                return;
            }
            mDownloadInProgress = true;

            // Refreshes the CHECK section and temp file list so progress and the install path
            // match the build about to be downloaded.
            CheckForUpdates();

            var content = File.ReadAllText(mProcessInfoFilePath);
            if (!recursive)
            {
                if (!downloadProgressTimer.IsEnabled)
                {
                    downloadProgressTimer.Start();
                }
                // Drops the PROCESS section from the saved text so RunHiddenOrbiterApp can write a
                // fresh one ahead of the CHECK data.
                content = content[content.IndexOf("[CHECK]")..];
            }
            Task.Run(() =>
            {
                try
                {
                    var args = $"download fennoza {(Lic.Demo ? "--latestRecommended" : "")} --outputPath \"{mDownloadPath}\"";
                    var output = RunHiddenOrbiterApp(mOrbiterExePath, args, out var nExit, mProcessInfoFilePath, content, mOrbiterDir);
                    mDownloadInProgress = false;
                    // One last poll records final progress before the timer stops.
                    DownloadProgressTimer(null, null);
                    downloadProgressTimer.Stop();
                    if (nExit == 1)
                    {
                        DownloadUpdates(true);
                    } else if (nExit == 0)
                    {
                        BA.Out(EOut.PopUp, XLator.XL(Str.PrxUpdateDownloadComplete, mServerVersion));
                        return;
                    }else if (nExit == -1)
                    {
                        // Exit code -1 cleans up temp files and logs without showing an error or
                        // closing the window.
                        HandleError($"User Cancelled", true);
                    }
                    else
                    {
                        HandleError($"Unknown ErrorCode {nExit}\n on '{args}'\n{string.Join($" ", output)}");
                    }
                }
                catch (Exception e)
                {
                    HandleError($"{e}");
                }
            });
            // Gives the background task time to start the tool and write its PROCESS section, so
            // the call below can find the pid and hook its Exited event.
            Thread.Sleep(100);
            IsLastProcessRunning();
        }

        /// <summary>
        /// Deletes partial .tmp files and logs the message; unless hidden, it reports an error and
        /// closes the window through the dispatcher, since callers may be on a worker thread.
        /// </summary>
        private void HandleError(string msg, bool hideErrorMsg = false)
        {
            foreach (string tmpFilePath in Directory.GetFiles(mDownloadPath, "*.tmp", SearchOption.TopDirectoryOnly))
            {
                try
                {
                    File.Delete(tmpFilePath);
                }
                catch { }
            }
            new DradetorException(msg).LogToFile($"Orbiter ({mOrbiterExeVersion}): {msg}");
            if (!hideErrorMsg)
            {
                BA.Out(EOut.Error, XLator.XL(Str.PrxUpdateError));
                System.Windows.Application.Current.Dispatcher.Invoke(() => { Close(); });
            }
        }

        /// <summary>
        /// Reads the tool's pid from the PROCESS section; 0 or a missing value returns false, and a
        /// pid with no live process returns false through the catch.
        /// </summary>
        private bool IsLastProcessRunning(bool shouldKill = false)
        {
            mIni = mIni.SetSection("PROCESS");
            int.TryParse(mIni.GetS("ProcessID"), out int pid);
            if (pid != 0)
            {
                try
                {
                    try
                    {
                        // Detaches from the previously tracked process so its exit cannot trigger
                        // a second refresh.
                        if (mProcess != null && !mProcess.HasExited) mProcess.Exited -= ExitedEventHandler;
                    }
                    catch { }
                    mProcess = Process.GetProcessById(pid);
                    if (shouldKill)
                    {
                        // Kills only when the process's executable path matches the recorded
                        // ProcessPath, so a reused pid of another program is left alone; up to
                        // five attempts, 100 ms apart.
                        for (int i = 0; i < 5; i++)
                        {
                            try
                            {
                                if (mProcess != null && !mProcess.HasExited
                                    && string.Equals(mProcess.MainModule?.FileName, mIni.GetS("ProcessPath"), StringComparison.OrdinalIgnoreCase))
                                {
                                    mProcess.Kill();
                                    Thread.Sleep(100);
                                }
                            }
                            catch { }
                        }
                        return false;
                    }
                    // Exit of the tool then refreshes the page through ExitedEventHandler.
                    mProcess.EnableRaisingEvents = true;
                    mProcess.Exited += ExitedEventHandler;
                    return mProcess != null && !mProcess.HasExited;
                }
                catch { return false; }
            }
            return false;
        }

        /// <summary>
        /// Starts the tool hidden, records its pid, path and arguments in the PROCESS section
        /// followed by saveContent, waits for exit, and returns stdout and stderr lines in arrival
        /// order.
        /// </summary>
        private static List<string> RunHiddenOrbiterApp(string exe, string args, out int nExit, string saveProcessPath = "", string saveContent = "", string workingDir = "")
        {
            var output = new List<string>();
            ProcessStartInfo processInfo = new ProcessStartInfo
            {
                WorkingDirectory = string.IsNullOrEmpty(workingDir) ? Directory.GetCurrentDirectory() : workingDir,
                CreateNoWindow = true, UseShellExecute = false, Arguments = args,
                WindowStyle = ProcessWindowStyle.Hidden, FileName = exe,
                RedirectStandardError = true, RedirectStandardOutput = true
            };

            void DataReceivedHandler(object s, DataReceivedEventArgs e)
            {
                if (e.Data != null)
                {
                    output.Add(e.Data);
                }
            }

            try
            {
                var process = Process.Start(processInfo);

                var pContent = "[PROCESS]\n";
                pContent += $"ProcessID={process.Id}\n";
                pContent += $"ProcessPath={Path.GetFullPath(exe)}\n";
                pContent += $"ProcessArgs={args}\n";
                Directory.CreateDirectory(Path.GetDirectoryName(saveProcessPath));
                // The file is written before waiting so a later window, or the cancel action, can
                // find and kill the running tool.
                File.WriteAllText(saveProcessPath, pContent + saveContent);

                if (process == null) throw new IOException("Unable to execute {0}".Fmt(exe));
                process.OutputDataReceived += DataReceivedHandler;
                process.ErrorDataReceived += DataReceivedHandler;
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // The parameterless wait also lets the asynchronous output handlers finish, so the
                // returned list is complete.
                process.WaitForExit();
                nExit = process.ExitCode;
                process.Close();

                return output;
            }
            catch (Exception e)
            {
                // Failures are logged with the tool's file version and rethrown as a
                // DradetorException.
                var versionInfo = FileVersionInfo.GetVersionInfo(exe);
                var mOrbExeVersion = $"{versionInfo.ProductMajorPart}.{versionInfo.ProductMinorPart}";
                e.LogToFile($"Orbiter ({mOrbExeVersion}): RunHiddenOrbiterApp: {exe}{args}\n{e}\n{string.Join(" ", output)}");
                Except.OutE(e);
                throw new DradetorException(e.Message, e);
            }
        }

        /// <summary>
        /// Replaces the hyperlink's text runs with a single new run.
        /// </summary>
        private static void UpdateHyperlinkText(Hyperlink hyperlink, string newText)
        {
            hyperlink.Inlines.Clear();
            hyperlink.Inlines.Add(newText);
        }

        /// <summary>
        /// Saves the startup setting only when the checkbox differs from the loaded value; since
        /// both are booleans, writing the inverse of the loaded value stores the checkbox state.
        /// </summary>
        private void Cleanup()
        {
            if (mProcess != null && !mProcess.HasExited) mProcess.Exited -= ExitedEventHandler;
            downloadProgressTimer.Stop();
            if (mRunAtStarupCb?.IsChecked is bool isChecked && isChecked != mRunAtStartupValue)
            {
                RunAtStartupINI(!mRunAtStartupValue ? 1 : 0);
            }
        }
        
        /// <summary>
        /// -1 reads the stored flag; any other value is written and returned.
        /// </summary>
        private int RunAtStartupINI(int setVal = -1)
        {
            BA.Ini.SetSection(mIniSection);
            if (setVal is -1)
            {
                return BA.Ini.GetN(mIniRunAtStartup);
            }
            BA.Ini.Set(mIniRunAtStartup, setVal);
            return setVal;
        }

        /// <summary>
        /// An empty argument reads the stored date; anything else is written and returned.
        /// </summary>
        private string LastCheckedOnINI(string setVal = "")
        {
            BA.Ini.SetSection(mIniSection);
            if (string.IsNullOrEmpty(setVal))
            {
                return BA.Ini.GetS(mIniLastCheckOn);
            }
            BA.Ini.Set(mIniLastCheckOn, setVal);
            return setVal;
        }

        /// <summary>
        /// Runs on the startup path without showing the window; the day is stamped before the
        /// check, so a second start on the same day does not check again.
        /// </summary>
        private async Task ShowNotification()
        {
            if (RunAtStartupINI() == 1 && !LastCheckedOnINI().Equals(mToday))
            {
                LastCheckedOnINI(mToday);

                await Task.Delay(10);

                RefreshData();
                if (mIsDownloadAvailable)
                {
                    BA.Out(EOut.PopUp, XLator.XL(Str.PrxUpdateDownloaded, mServerVersion));
                }
                else if (mIsLatestAvailable)
                {
                    BA.Out(EOut.PopUp, XLator.XL(Str.PrxUpdateReadyNotification, mServerVersion));
                }
            }
        }

        /// <summary>
        /// With runAtStartup the window is never shown and only the background notification runs;
        /// otherwise it opens as a dialog. Errors are logged and reported instead of thrown.
        /// </summary>
        public static void Run(bool runAtStartup = false)
        {
            try
            {
                var version = Assembly.GetEntryAssembly().GetName().Version;
                var dataDir = Path.Combine(PX.DataDir, "Apps", "Orbiter");
                var pup = new UpdaterWindow(version, dataDir);
                if (runAtStartup)
                {
                    _ = Task.Run(async () =>
                    {
                        await pup.ShowNotification();
                    });
                    return;
                }
                PX.RunDialog(pup);
            }
            catch (Exception e)
            {
                e.LogToFile($"Orbiter: {e}");
                Except.OutE(e);
            }
        }
    }
}
