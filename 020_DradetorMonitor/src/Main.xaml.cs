/*
 * Runs as a hidden tray host. On load it checks the install and the license, requires a logged-in
 * user, syncs configuration locally only, starts the engine agents if allowed and not already
 * running, builds the tray menu and starts the monitor service. The tray menu entries depend on
 * App capability flags and vault permissions, and FillMenus rebuilds them again whenever the
 * service's Login runs. Server messages arrive through DBEvents and appear as tray notices through
 * BA.Out, which is routed to Out.
 */
using Dradetor;
using Dradetor.Engine;
using Dradetor.Net;
using System.Drawing;
using System.IO;
using System.Linq;

using System.Windows;
using System.Windows.Controls;

using Image = System.Windows.Controls.Image;
using MenuItem = System.Windows.Controls.MenuItem;

namespace Dradetor.Monitor;

internal partial class MainWindow : Window
{

    /// <summary>
    /// Set at the end of the constructor so that Svc, which holds no window reference, can reach
    /// the dispatcher; it stays null until a window is built.
    /// </summary>
    static MainWindow? It;

    void SyncFluxConfig()
        => DoSyncFluxConfig(false);

    /// <summary>
    /// When iOnlyLocal is true, or the user lacks the sync permission, only the local side is
    /// synced. Otherwise the user must confirm the server-shutdown prompt, and by then iOnlyLocal
    /// is always false.
    /// </summary>
    void DoSyncFluxConfig(bool iOnlyLocal)
    {
        if (!App.CanSyncFlux) return;
        InitFlux();
        if (iOnlyLocal || !Vault.CheckPermissions(EFactoryData.SyncFluxConfig, false)) {
            FX.SyncLocal(); return;
            }
        if (!MsgBox.Ask("Fennoza", XLator.XL(DB.StaticS.TheServerWillBeShutdown), null)) return;
        FX.SyncConfig(iOnlyLocal);
    }

    void InitFlux()
    {
       // Any exception from initialization is swallowed, so callers carry on even if setup failed.
       try {
            FX.Init(PX.MainWin);
            FX.EnsureBTL();
       } catch { }
    }

    void SyncMCAMConfig()
        => DoSyncMCAMConfig(false);

    /// <summary>
    /// Follows the same pattern as the Flux path. It touches the access time of config.dat only if
    /// the file already exists, and then saves the configuration.
    /// </summary>
    void DoSyncMCAMConfig(bool onlylocal)
    {
        if (!App.CanSyncMCAM) return;
        if (onlylocal || !Vault.CheckPermissions(EFactoryData.SyncMCAMConfig, false)) { MCAM.SyncLocal(false); return; }
        if (!MsgBox.Ask("Fennoza", XLator.XL(DB.StaticS.TheMCAMServerWillBeShutdown), null)) return;
        var fi = new FileInfo(Path.Combine(MCAM.Dir, "config.dat"));
        if (fi.Exists) fi.LastAccessTime = DateTime.Now;
        MCAM.SaveConfig();
    }

    static readonly Action sNOP = () => { };

    /// <summary>
    /// Invoking an empty action at Background priority blocks until higher-priority queued
    /// dispatcher work has run, which keeps the UI responsive while Hub operations are
    /// long-running.
    /// </summary>
    void DoPump() => Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, sNOP);

    void Out(EOut eo, string fmt, params object[] args) => PXTray.Show("Fennoza", fmt.Fmt(args), eo);

    public MainWindow()
    {
        InitializeComponent();
        PXToast.CheckAndInstall();
        PX.MainWin = this;
        global::Flux.Hub.MessagePump = DoPump;
        Tray.TrayMouseDoubleClick += OnTrayDoubleClick;
        BA.OutPrinter = Out;
        Loaded += OnStart;
        DBEvents.Watch(EventID.ServerMsg);
        DBEvents.DBChanged += OnServerMsg;
        It = this;
    }

    /// <summary>
    /// Only the first ServerMsg event in a batch is shown, and one with a null Item is skipped. An
    /// ErrorMsg operation maps to Error and every other operation maps to Info.
    /// </summary>
    void OnServerMsg(Dradetor.Net.EventData[] obj)
    {
        var data = obj.FirstOrDefault(x => x.Event == EventID.ServerMsg);
        if (data != null && data.Item != null) BA.Out(data.Op == EventOp.ErrorMsg ? EOut.Error : EOut.Info, XLator.EnglishName(data.Item.ToString() ?? "").Fmt(data.Args));
    }

    class Svc : ServiceBase, IMonitor
    {
        public void Login(UserCredential credential)
        {
            DB.Logout();
            DB.Login(credential.Login, credential.Password);
            // Login is called off the UI thread, so the menus are rebuilt through the
            // dispatcher; a failed login is passed on to the caller and leaves the menus as they were.
            It?.Dispatcher.BeginInvoke(It.FillMenus, []);
        }
    }

    void OnAboutSync(object sender, RoutedEventArgs e)
    {
        string msg = XLator.XL(DB.StaticS.SyncClientMonitor)
                     + $"\nCopyright {(char)0xa9} Lanmetec {DateTime.Now.ToString("yyyy")}\n";
        // When both flags are set, each service name gets a leading space and the two are joined
        // by a comma.
        if (App.CanSyncMCAM || App.CanSyncFlux)
        {
            msg += "\n" + XLator.XL(DB.StaticS.ServicesUsed) + ": ";
            string s = "";
            if (App.CanSyncFlux) s = " Flux";
            if (App.CanSyncMCAM)
            {
                if (s.Length > 0) s += ",";
                s += " MetaCAM";
            }
            msg += s;
        }
        msg += $"\n{XLator.XL(DB.StaticS.ConnectedAs)}: {DB.User.FullName}, {DB.User.Roles.XL()}";
        MsgBox.Display(MsgBox.EStyle.OK, XLator.XL(DB.StaticS.AboutSyncTitle)+" "+PX.BuildNo.ToString(), msg);
    }

    void ShowEngines()
    {
        if (BA.DeveloperMC) Engine.Program.ShowAll();
        else AgentMonitor.Run();
    }

    void OnStart(object sender, RoutedEventArgs e)
    {
        // Unsubscribing makes startup run only once. A failed install or license check exits with
        // code -1, and a blank user name throws.
        Loaded -= OnStart;
        if (!FennozaUI.CheckInstalled()) Environment.Exit(-1);
        if (!Lic.Valid) Environment.Exit(-1);
        if (DB.UserName.IsBlank()) throw new AuthenticationError(XLator.XL(DB.StaticS.LoginRequiredToStartPMonitor));
        Hide();
        // Passing true here keeps startup free of prompts and server shutdowns, because only the
        // local sync runs.
        if (App.CanSyncFlux) DoSyncFluxConfig(true);
        if (App.CanSyncMCAM) DoSyncMCAMConfig(true);
        if (App.CanRunEngine && !PEngine.IsRunning)
        {
            InitFlux();
            AgentService.InitHoops();         
            // Splitting the string yields two arguments, for example "chunks=1" and "agents=4"
            // when AgentCount is 4.
            Engine.Program.Run($"chunks=1 agents={PX.AgentCount}".Split(' '));
            if (Lic.Watch) FolderWatcher.Start();
            AgentMonitor.Run();
        }
        // The menu must exist before FillMenus runs, because FillMenus clears it first.
        Tray.ContextMenu = new ContextMenu();
        FillMenus();
        PMonitor.StartService<Svc>();
        MCAM.RefreshConfig(false);
    }

    void FillMenus()
    {
        // Clearing first lets repeated calls after each login rebuild the menu without duplicating
        // entries.
        Tray.ContextMenu.Items.Clear();
        try
        {
            if (App.CanSyncFlux)
            {
                // The permission changes only the header text; the command is the same either way.
                var id = Vault.CheckPermissions(EFactoryData.SyncFluxConfig, false) ? DB.StaticS.FluxConfigSCS : DB.StaticS.SyncFluxScripts;
                var mi = new MenuItem { Header = XLator.XL(id), Command = new RelayCommand(SyncFluxConfig) };
                Tray.ContextMenu.Items.Add(mi);
            }
            if (App.CanSyncMCAM)
            {
                var id = Vault.CheckPermissions(EFactoryData.SyncMCAMConfig, false) ? DB.StaticS.MetaCAMConfigSC : DB.StaticS.SyncMCAMConfig;
                var mi = new MenuItem { Header = XLator.XL(id), Command = new RelayCommand(SyncMCAMConfig) };
                Tray.ContextMenu.Items.Add(mi);
            }
            if (App.CanRunEngine)
            {
                Hook.AskFunc = null;
                var mi = new MenuItem { Header = XLator.EnglishName("ID_120400_Show_engine_monitor") ?? "Show engine monitor", Command = new RelayCommand(ShowEngines) };
                Tray.ContextMenu.Items.Add(mi);
                mi = new MenuItem { Header = XLator.EnglishName("ID_120410_Restart_Service") ?? "Restart Service", Command = new RelayCommand(Engine.Program.RestartAgents) };
                Tray.ContextMenu.Items.Add(mi);
            }
            if (App.SyncStation)
            {
                Hook.AskFunc = null;
                if (Tray.ContextMenu.Items.Count > 0) Tray.ContextMenu.Items.Add(new Separator());
                var mi = new MenuItem { Header = XLator.XL(DB.StaticS.AboutSync) };
                mi.Click += OnAboutSync;
                Tray.ContextMenu.Items.Add(mi);
            }
        }
        catch { }
        finally
        {
            // Exit is always appended, after a separator if anything precedes it. If an exception
            // occurs partway through, the entries added before it remain and the later ones are
            // skipped.
            if (Tray.ContextMenu.Items.Count > 0) Tray.ContextMenu.Items.Add(new Separator());
            var x = new MenuItem { Header = XLator.XL(DB.StaticS.Exit), Command = new RelayCommand(Close) };
            Tray.ContextMenu.Items.Add(x);
        }
    }

    void OnTrayDoubleClick(object sender, RoutedEventArgs e) => AgentMonitor.Run();

}
