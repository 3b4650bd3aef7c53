/*
 * Bootstraps the WPF application. The static constructor initializes the library and forces
 * invariant culture before any instance exists. The instance constructor wires Hub and Hook
 * callbacks (fatal error, editor factory, ask dialogs, progress display) and the application
 * lifecycle events. At startup, the arguments are either handed to an instance that is already
 * running, which marks this one with the "SecondInstance" property, or persisted static state is
 * loaded and tile templates are registered. On exit, only the instance without that mark saves the
 * state back. Unhandled dispatcher exceptions are marked handled, filtered, logged, and end the
 * process for license and authentication errors.
 */
using Flux.API;
using Dradetor.API;
using Dradetor.Net;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace Dradetor
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    internal partial class App : Application
    {
        public App()
        {
            Hub.TerminateApp = OnFatalError;
            Hook.ConnectionRestored += OnConnectionRestored;
            UI.App = this;
            PX.Init();
            UI.Init();

            ShutdownMode = ShutdownMode.OnMainWindowClose;
            DispatcherUnhandledException += OnApplicationError;
            Startup += OnAppStartup;
            Exit += OnAppExit;
            Activated += OnActivated;
            Deactivated += OnDeactivated;
            DBEvents.DBChanged += DBEvents_DBChanged;
            // The registered editor accepts either a bare object or a Tuple of object and
            // EditOption; the bare form is opened with EditOption.None.
            Hub.RegisterEditor(o => o is Tuple<object, EditOption> t ? EditorFactory(t.Item1, t.Item2) : EditorFactory(o, EditOption.None));

            // Both ask callbacks run their dialog through UI.UIExec and hand back the dialog's
            // result to the caller.
            Hook.AskFunc = (caption, text) =>
                UI.UIExec(() => MsgBox.Ask(caption, text));

            Hook.AskPartReplaceOrSkipFunc = parts =>
                UI.UIExec(() => AskReplaceParts(parts));

            Hub.ShowProgressFunc = (p, modal) =>
            {
                // A modal request, or a main window that is null or not Ready, gets a dialog: p is
                // reused if it already is a ProgressDlg, otherwise it is wrapped (p may be null
                // here). Otherwise progress is shown inside the main window, and a new
                // ProgressMeter is created when p is null.
                if (modal || Dradetor.MainWindow.It?.Ready != true)
                    return p as ProgressDlg ?? new ProgressDlg(p);

                p ??= new ProgressMeter();
                Dradetor.MainWindow.It?.SetProgress(p);
                return p;
            };
        }

        static App()
        {
            Lib.Init();
            // Sets the invariant culture both for the current thread and as the default for
            // threads created later, so formatting and parsing do not depend on the machine
            // locale.
            System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
            BA.AppName = nameof(Dradetor);
        }

        private void OnConnectionRestored()
        {
            if (Fennoza.ServerHasNewUpdates)
            {
                // A nonzero ESetupError from the update shows the translated error and shuts down
                // with exit code -1; a zero result continues silently.
                if (Fennoza.CheckAndUpdate() is ESetupError setup && setup != 0)
                {
                    MsgBox.Display(MsgBox.EStyle.OK, XLator.XL(Str.strFennozaSetup), XLator.XL(setup));
                    Shutdown(-1);
                }
            }
        }

        private void DBEvents_DBChanged(EventData[] obj)
        {
            // Takes the first ServerMsg event whose Item is not null. Its Op is cast to EOut to
            // choose the output kind, and the item's English text is formatted with the event's
            // Args.
            if (obj.FirstOrDefault(x => x.Event == EventID.ServerMsg) is { Item: { } item } written)
            {
                var itemStr = item.ToString() ?? "";
                if (itemStr == "Str.LicenseExpiresInDays")
                    _ = Lic.Valid;
                BA.Out((EOut)written.Op, XLator.EnglishName(itemStr).Fmt(written.Args));
            }

            // A DBReset on a non-server system tells the user, stops PMonitor and exits with code
            // 0; server systems keep running.
            if (obj.Any(x => x.Event == EventID.DBReset) && !BA.IsServerSystem())
            {
                MsgBox.Display(MsgBox.EStyle.OK, "Database Reset", "Fennoza database has been reset. Please restart.");
                PMonitor.Stop();
                System.Environment.Exit(0);
            }
        }

        /// <summary>
        /// An empty sequence returns Skip without asking. One part "A" gives a YesNo box naming
        /// "A"; three parts give a YesNoCancel box showing the count 3. The MsgBox result is cast
        /// straight to EReplace, so the two enums must keep matching values.
        /// </summary>
        private static EReplace AskReplaceParts(IEnumerable<string> parts)
        {
            var part1 = parts.FirstOrDefault();
            if (part1 == null)
                return EReplace.Skip;

            var cnt = parts.Count();
            var resourceID = cnt > 1 ? Str.strAskReplaceParts : Str.strAskReplacePart;
            var style = cnt > 1 ? MsgBox.EStyle.YesNoCancel : MsgBox.EStyle.YesNo;
            return (EReplace)MsgBox.Display(style, XLator.XL(Str.strAskReplace), XLator.XL(resourceID, cnt > 1 ? cnt : part1));
        }

        /// <summary>
        /// Returns true when the argument was handled. FromDocVM with an ItemVM or Document returns
        /// true without opening anything. Jobs and assemblies go to NewJob.Run, with the NewVersion
        /// option passed as a flag. Parts, components and layouts open a DocEditor, which the
        /// finally block disposes once the Open call has returned. Anything unmatched returns
        /// false.
        /// </summary>
        private bool EditorFactory(object arg, EditOption option)
        {
            if (option == EditOption.FromDocVM && arg is ItemVM or Document)
                return true;

            DocEditor? editor = null;
            try
            {
                if (arg is Document doc)
                {
                    // The type checks run in order and the first match wins.
                    if (arg is Job job)
                    {
                        NewJob.Run(new JobVM(job), option == EditOption.NewVersion);
                        return true;
                    }
                    if (arg is Assy assy)
                    {
                        NewJob.Run(new AssyVM(assy), option == EditOption.NewVersion);
                        return true;
                    }
                    if (arg is Part or Component)
                        return (editor = new DocEditor(doc)).OpenPart();

                    if (arg is Layout)
                        return (editor = new DocEditor(doc)).OpenLayout();
                }
                else if (arg is ItemVM item)
                {
                    if (item is JobVM jobv)
                    {
                        NewJob.Run(jobv, option == EditOption.NewVersion);
                        return true;
                    }
                    if (arg is AssyVM assyv)
                    {
                        NewJob.Run(assyv, option == EditOption.NewVersion);
                        return true;
                    }
                    if (item is PartVM partvm)
                        return (editor = new DocEditor(partvm.Item)).OpenPart(partvm.Machine);

                    if (item is ToolingVM tooling)
                        return (editor = new DocEditor(tooling.Part.Item)).OpenPart(tooling.Machine);

                    if (arg is ComponentVM compvm)
                        return (editor = new DocEditor(compvm.Item)).OpenPart();

                    // Recurses with the same option. Under FromDocVM the recursive call returns
                    // true immediately, because the unwrapped object is a Document.
                    if (item.Obj is Document itemObj)
                        return EditorFactory(itemObj, option);
                }
            }
            finally { editor?.Dispose(); }
            return false;
        }

        private void OnAppExit(object sender, ExitEventArgs e)
        {
            // "SecondInstance" is set in OnAppStartup; only the instance without it runs
            // PX.AppExiting and writes the static state.
            if (!Properties.Contains("SecondInstance"))
            {
                PX.AppExiting();
                using var pstatic = PX.OpenWrite("recent:pstatic.curl");
                PStaticAttribute.Save(pstatic);
            }
        }

        private void OnAppStartup(object sender, StartupEventArgs e)
        {
            // Skip(1) drops the executable path. Arguments naming existing files are made absolute
            // before they are passed on to HandleArgs.
            var args = Environment.GetCommandLineArgs().Skip(1).ToArray();
            for (int i = 0; i < args.Length; i++)
                if (args[i].IsFile())
                    args[i] = Path.GetFullPath(args[i]);

            // When another instance is detected, HandleArgs is supplied as the handler for the
            // arguments. Otherwise the assemblies are registered before Load, so the saved state
            // can be matched to them.
            if (UI.IsAlreadyRunning(this, "meta-" + nameof(Fennoza).ToLower(), args, HandleArgs))
                Properties["SecondInstance"] = true;
            else
            {
                PStaticAttribute.AddAssembly(GetType().Assembly);
                PStaticAttribute.AddAssembly(typeof(UI).Assembly);
                using var pstatic = PX.OpenRead("recent:pstatic.curl");
                if (pstatic != null)
                    PStaticAttribute.Load(pstatic);
                RegisterTemplates();
            }
        }

        private void RegisterTemplates()
        {
            ItemTemplates.Register<Part, PartTile>();
            ItemTemplates.Register<JobItem, PartTileX>();
            ItemTemplates.Register<Job, JobTile>();
            ItemTemplates.Register<Layout, LytTile>();
            ItemTemplates.Register<Component, ComponentTile>();
        }

        /// <summary>
        /// Acts on the first "-monitor=N" whose N parses as an integer: "-monitor=2" gives arg[9..]
        /// = "2" and moves the main window to screen 2. Other arguments are ignored.
        /// </summary>
        public static void HandleArgs(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                if (arg.StartsWith("-monitor=") && int.TryParse(arg[9..], out var monitor))
                {
                    Dradetor.MainWindow.It.SetScreen(monitor);
                    return;
                }
            }
        }

        private static void OnActivated(object? sender, EventArgs e)
        {
            UI.AppActive = true;
        }

        private static void OnDeactivated(object? sender, EventArgs e)
        {
            Glob.ToolTipSrc = null;
            UI.AppActive = false;
        }

        private void OnApplicationError(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled keeps WPF from terminating the application after this
            // handler returns.
            e.Handled = true;

            // A DradetorException decides through CanReport; any other exception is shown only
            // when BA.DeveloperMC is set.
            static bool CanDisplay(Exception ex) =>
                ex is DradetorException p ? p.CanReport : BA.DeveloperMC;

            var ex = e.Exception;

            // The check runs on the exception as raised, before the unwrapping below.
            if (ex is LicenseException lexc)
            {
                MsgBox.Display(MsgBox.EStyle.OK, XLator.XL(Str.strLicense), lexc.Message);
                System.Environment.Exit(-1);
            }

            if (ex is System.Reflection.TargetInvocationException && ex.InnerException is { } ex2)
                ex = ex2;

            if (ex is NullReferenceException && !BA.DeveloperMC) // hide meaningless NREs
                return;

            if (CanDisplay(ex))
                BA.Out(EOut.Error, ex.Message);

            // Logged whether or not it was shown; only the filtered NREs skip logging.
            ex.LogToFile();

            switch (ex)
            {
                case AuthenticationError:
                    System.Environment.Exit(0);
                    break;
            }
        }

        /// <summary>
        /// Installed as Hub.TerminateApp. It always shows a plain MessageBox and exits with -1, and
        /// adds a location hint first when PX.DataDir is not a directory.
        /// </summary>
        private void OnFatalError(string msg)
        {
            if (!PX.DataDir.IsDir()) // better friendlier error message in case of obvious missing resources that will abort MainWindow load
            {
                string location = "Fennoza Wad and Data resources are missing.";
                if (BA.DeveloperMC)
                    location = @"'P:\Data' and 'P:\Wad' folders are missing.";
                msg = location + '\n' + msg;
            }
            msg += " Cannot continue.";

            MessageBox.Show(msg, "Fennoza", MessageBoxButton.OK, MessageBoxImage.Error);
            System.Environment.Exit(-1);
        }
    }
}
