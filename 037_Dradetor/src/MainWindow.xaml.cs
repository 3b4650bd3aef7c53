/*
 * Main application window, kept as a static singleton in It. The constructor wires menus, the
 * status bar, resize tracking and a handler for user login and logout. Once the window loads,
 * MakeCmdBar picks the monitor and builds the command bar and logo. It also runs startup gates
 * that end the process on failure and registers CmdHandler. Commands arrive either as ECmd values
 * in CmdHandler or as "cmd:"-prefixed tags routed to the CmdSink methods. The workspace hosts the
 * parts, orders or jobs page, and the Mode setter records the choice in sLast so the next login
 * reopens it.
 */
using System.Diagnostics;
using System.Windows.Media.Animation;

namespace Dradetor;

//************
// MainWindow
//************

[PStatic]
partial class MainWindow : IVElement // MainWin
{
   /// <summary>
   /// Frames counted since the stopwatch last started; DisplayFPS sets it back to zero at 250, so
   /// the rate is averaged over runs of at most 250 frames.
   /// </summary>
   int _frameCounter;
   Stopwatch _stopwatch = new Stopwatch();
   /// <summary>
   /// CmdHandler re-issues FileOpen and ShowFactory through this router as "cmd:" tags; the
   /// constructor gives it this window.
   /// </summary>
   readonly CmdRouter mRouter = new CmdRouter();
   readonly MainWinChrome Chrome;
   /// <summary>
   /// Set on the first CloseLogo call so the collapsed logo layout is applied only once.
   /// </summary>
   bool miLogoClosed;

   [PStatic]
   static int snScreen;

   /// <summary>
   /// True while a user session is active; ResetCmds filters by permission only when this is set.
   /// </summary>
   static bool mLoggedIn;

   /// <summary>
   /// Last page chosen through Mode or ShowJobs; after login the session handler reopens jobs,
   /// orders or parts according to it.
   /// </summary>
   [PStatic] static ECmd sLast;

   /// <summary>
   /// Candidate command-bar buttons; ResetCmds keeps this order while dropping unlicensed and, once
   /// logged in, unpermitted entries.
   /// </summary>
   static readonly ECmd[] Cmds = [

      ECmd.Refresh, ECmd.FileOpen, ECmd.ShowFactory, ECmd.FileExit, ECmd.HelpAbout
      ];

   /// <summary>
   /// WorkspaceHeight, WorkspaceWidth and the static Refresh read through this and give 0 or do
   /// nothing while it is null.
   /// </summary>
   public static MainWindow It; // singleton

   /// <summary>
   /// Set only at the end of MakeCmdBar, after the install, license and user gates have passed.
   /// </summary>
   public bool Ready;

   public MainWindow()
   {
      InitializeComponent();
      // Assigned first so that later code in this class reading PX.MainWin, such as MakeCmdBar and
      // CloseLogo, finds this window.
      PX.MainWin = It = this;

      this.SetFont(Theme.EFont.UI);
      mMainMenu.SetFont(Theme.EFont.UI);
      mClosePanel.Child = Chrome = new MainWinChrome();

      // Passing true lets the one-time removal of the next-screen menu happen on a single-monitor
      // system; language changes later call it with false.
      UpdateMenusAndToolbars(true);
      mRouter.SetMainWindow(this);
      mBottom.Add(UI.GetDradetorImage("icons/16/" + PX.Flavor + ".png").ToImage());

      var tb = UI.MakeTextBlock(@"Fennoza " + PX.Version);
      tb.VerticalAlignment = VerticalAlignment.Center;
      tb.Foreground = Theme.InvTextColor.ToBrush(true);
      mBottom.Add(tb.SetMargin(8, 1, 12, 1));
      Focusable = true;

      PX.After(100, () => Focus());
      PX.LanguageChanged += (s, e) => UpdateMenusAndToolbars(false);
      // The admin menu is collapsed first, so only the login branch can show it. Logout clears the
      // workspace and resets commands without permission filtering. Login sets mLoggedIn before
      // ResetCmds so that filtering applies.
      DB.UserSessionChanged += x => {
         menuAdmin.Visibility = Visibility.Collapsed;

         if (x.IsNil())
         {
            UI.KillInspectors(null);
            mLoggedIn = false;
            mWorkspace.Child = null;
            BA.Out(EOut.Info, XLator.XL(366, "User Logged Out"));
            ResetCmds();
         }
         else
         {
            mLoggedIn = true;
            ResetCmds();

            var  user = DB.User;
            var  who  = user.FullName;
            // The case-insensitive comparison appends the login in parentheses only when it
            // differs from the full name, giving a full name followed by (login).
            if (!who.EqualsIC(user.Login))
               who += $" ({user.Login})";

            // The admin menu shows for the developer flag, the Admin role, or a "-admin" argument
            // matched case-insensitively anywhere on the command line.
            var i = BA.DeveloperMC || Vault.IsInRole(user, ERole.Admin) ||
                    Environment.GetCommandLineArgs().Any(x => x.EqualsIC("-admin"));

            menuAdmin.Visibility =  i ? Visibility.Visible : Visibility.Collapsed;

            BA.Out(EOut.Info, XLator.XL(365, "{0} Logged In", who));

            // Any sLast value other than JobList or Orders falls back to the parts page.
            PX.After(() => {
                                if (sLast == ECmd.JobList)
                                   ShowJobs();
                                else if (sLast == ECmd.Orders)
                                   ShowOrders();
                                else
                                   ShowParts();
                             });

            var foo = !BA.DeveloperMC && BA.IsServerSystem() && Vault.IsInRole(DB.User, ERole.Admin);
            menuCheckForUpdate.Visibility = (foo) ? Visibility.Visible : Visibility.Collapsed;

            if (!BA.DeveloperMC)
               UpdaterWindow.Run(true);
         }

         // Drag-and-drop follows the EditParts permission and is re-evaluated on every session
         // change, including logout.
         AllowDrop = Vault.CheckPermissions(EPermit.EditParts);
      };

      // The command bar and logo are built on Loaded rather than here, so the window position they
      // read already exists.
      Loaded             += (s, e) => MakeCmdBar();
      // A closed placeholder meter; LoadFiles replaces the DataContext through SetProgress.
      mProgress.DataContext = new ProgressMeter(100) { IsOpen = false };

      PreviewKeyDown     += OnPreviewKeyDown;
      ShortcutRouter.Register(this);
      // Window bounds are stored twice on every resize; the second form uses corners, so Left 100
      // with Width 800 gives a right edge of 900.
      SizeChanged += (a, c) => {
                       PX.RCMain      = new Rect(Left, Top, Width, Height);
                       Flux.API.Sys.RCMain     = new Flux.API.Bound2(Left, Top, Left + Width, Top + Height);
                    };
   }

   /// <summary>
   /// The post-increment starts the stopwatch on the first frame after each reset. The rate is
   /// frames divided by elapsed seconds, truncated to long, and shows only after more than 10
   /// frames; 120 frames in 2.0 s shows 60.
   /// </summary>
   void DisplayFPS(object sender, EventArgs e)
   {
      // Increment frame counter
      if (_frameCounter++ == 0)
      {
         _stopwatch.Start();
      }
      var capturedFPS = (long)(_frameCounter / _stopwatch.Elapsed.TotalSeconds);
      if (capturedFPS > 0 && _frameCounter > 10)
      {
         mStatus.Content = $"{Math.Round(_stopwatch.Elapsed.TotalSeconds)} s, Frames: {_frameCounter}, FPS: {capturedFPS}";

         if(_frameCounter == 250)
         {
            _frameCounter = 0;
            _stopwatch.Reset();
         }
      }
   }

   CmdBar        mCmdBar;
   DradetorLogo      mLogo;

   void MakeCmdBar()
   {
      // Default to the main window's monitor
      var     x  = (int) (PX.MainWin?.Left ?? 0) + 5;
      var     y  = (int) (PX.MainWin?.Top ?? 0) + 5;
      var     m  = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point(x, y));

      // IOC: PRAXMONITOR tells us which monitor to run on
      var     s  = Environment.GetEnvironmentVariable("PRAXMONITOR");
      {
         // PRAXMONITOR overrides the stored index when it parses as an integer; out-of-range
         // values are ignored, so with two screens 1 selects the second and 2 changes nothing.
         var sn = snScreen;

         if (s != null && int.TryParse(s, out var num))
            sn = num;

         if (sn >= 0 && sn < System.Windows.Forms.Screen.AllScreens.Length)
            SetScreen(sn);
      }

      BA.OutPrinter =  MConsole.Print;
      mLogo         =  new DradetorLogo(PX.Flavor+@".png");
      var  ol       =  WindowState == WindowState.Minimized;
      // The bar starts hidden when the window starts minimized.
      mCmdBar       =  new CmdBar { NeedLabels = PX.Env.CmdBarCaption, Visibility = ol ? Visibility.Hidden : Visibility.Visible , Focusable = true };

      // Each of the three gates ends the process with exit code -1 (install check, license with a
      // message, no user), so Ready stays false and nothing after them runs.
      if(!FennozaUI.CheckInstalled())
		{
			Environment.Exit(-1);
		}

      if(!Lic.Valid)
      {
         MsgBox.Display(MsgBox.EStyle.OK, XLator.XL(446, "Licensing error"), XLator.XL(451, "No valid license found for Fennoza on this machine."));
         Environment.Exit(-1);
      }

		if (DB.User == null)
		{
			Environment.Exit(-1);
      }

      ResetCmds();
      PX.AddCmdHandler(CmdHandler);
      App.HandleArgs(Environment.GetCommandLineArgs());

      // The menu entry is removed unless at least one machine reports IsMCAM.
      if (!Machine.All.Any(x => x.IsMCAM))
         menuView.Items.Remove(menuMetaCAM);

      // The animated end values (width 52, the menu margin, top at 80 plus the window top) match
      // those CloseLogo sets directly.
      PX.After(5000, () => {
                        Duration          t         = new Duration(TimeSpan.FromSeconds(0.3));
                        Duration          m         = new Duration(TimeSpan.FromSeconds(0.4));
                        DoubleAnimation   a1        = new DoubleAnimation(52, t);
                        ThicknessAnimation m1        = new ThicknessAnimation(Geo.Thk(75, -4, 0, 0), t);
                        DoubleAnimation   a2        = new DoubleAnimation(80 + PX.MainWin.Top, m);

                        mLogo.BeginAnimation(WidthProperty, a1);
                        mMainMenu.BeginAnimation(MarginProperty, m1);
                        mCmdBar.BeginAnimation(TopProperty, a2);
                     });

      FX.Init(this);
      Ready = true;
      Dradetor.Net.DBEvents.Watch(Dradetor.Net.EventID.ConfigChanged);
   }

   /// <summary>
   /// The layout change is applied only once, but inspectors are killed on every call.
   /// </summary>
   void CloseLogo()
   {
      if (!miLogoClosed)
      {
         miLogoClosed       = true;
         mLogo.Width   = 52;
         mMainMenu.Margin   = Geo.Thk(75, -4, 0, 0);
         mCmdBar.Top        = 80 + PX.MainWin.Top;
      }

      UI.KillInspectors(null);
   }

   /// <summary>
   /// Static so the session handler can call it; it runs at load and on each login or logout.
   /// </summary>
   public static void ResetCmds()
   {
      var cmds = Cmds.Where(x => Lic.CheckFeature(x)).ToArray();

      if (mLoggedIn)
         cmds = cmds.Where(x => Vault.CheckPermissions(x, false)).ToArray();

      CmdBar.SetCmds(cmds);
   }

   void UpdateMenusAndToolbars(bool firstTime)
   {
      menuFile.Header       = XLator.XL(242, "_File");
      menuExit.Header       = XLator.XL(246, "E_xit");
      menuHelp.Header       = XLator.XL(252, "_Help");
      menuAbout.Header      = XLator.XL(253, "_About [{0}]", @"Fennoza");

      if (firstTime && System.Windows.Forms.Screen.AllScreens.Length < 2)
         menuView.Items.Remove(menuNextScreen);
   }

   /// <summary>
   /// Out-of-range indexes are ignored. MakeCmdBar calls this before mLogo exists, which is why the
   /// logo and command bar are reached through null-conditional calls.
   /// </summary>
   public void SetScreen(int n)
   {
      if(n < 0 || n >= System.Windows.Forms.Screen.AllScreens.Length)
      {
         return;
      }
      PX.ScreenNo  = snScreen = n;
      Chrome.Toggle();
      Chrome.Toggle();
      CmdBar.It?.SetWindowPos();
      mLogo?.SetWindowPos();
      MConsole.SetWindowPos();
   }

   /// <summary>
   /// The setter also writes sLast, so every Mode change decides which page the next login reopens.
   /// </summary>
   ECmd Mode          // Mode corresponds to the toolbar buttons
   {
      get => CmdBar.SelectedCmd;
      set => CmdBar.SelectedCmd = sLast = value;
   }

   /// <summary>
   /// F5 forwards only when the workspace child implements IVElement; otherwise nothing happens.
   /// </summary>
   [Shortcut(Key.F5)]
   void IVElement.Refresh()
   {
      if (mWorkspace.Child is IVElement iv)
         iv.Refresh();
   }

   [CmdSink("cmd:" + nameof(ECmd.FileExit))]    void CmdExit()     => Close();

   /// <summary>
   /// With exec false this only reports that the command is available. With exec true, choices are
   /// filtered by permission and license; none left or a cancelled pick returns false. If only
   /// parts and jobs survive, pick 1 opens JobList.
   /// </summary>
   [CmdSink("cmd:" + nameof(ECmd.FileOpen))]
   bool CmdOpen(bool exec)
   {
      if (!exec)
         return true;

      CloseLogo();

      var  list  = new []
                   {
                     (EGTag.FileOpenParts  , ECmd.Parts   ),
                     (EGTag.FileOpenOrders , ECmd.Orders  ),
                     (EGTag.FileOpenJobs   , ECmd.JobList ),
                     (EGTag.FilePasteClip  , ECmd.ClipBrd ),
                   }.Where(x => Vault.CheckPermissions(x.Item1, false) && Lic.CheckFeature(x.Item1)).ToArray();

      if (list.IsBlank())
         return false;

      var  pick  = UI.PickOne(list.Select(x => XLator.XL(x.Item1)));

      if (pick < 0)
         return false;

      OpenParts(list[pick].Item2);
      return true;
   }

   [CmdSink("cmd:" + nameof(ECmd.ShowFactory))]
   void CmdShowFactory()
   {
      CloseLogo();
      // The CmdMode scope is disposed when the dialog returns.
      using (new CmdMode(ECmd.ShowFactory))
      PX.RunDialog(new FactoryDlg());
    }

   [CmdSink("cmd:" + nameof(ECmd.ViewHelp))]
   void CmdHelp()
   {
      CloseLogo();

      var  url  =  XLator.XL(22, @"https://help.example/fennoza-help/");
      if (!url.StartsWith(@"https://"))
         url = @"https://help.example/fennoza-help/";

      BA.ShellExec(url);
      Thread.Sleep(250); // prevent execution while the website is spinning up
   }

   [CmdSink("cmd:" + nameof(ECmd.HelpAbout))]
   void CmdAbout()
   {
      CloseLogo();

      var v1   = XLator.XL(38, "© Copyright 2000-{0} Lanmetec, LLC", DateTime.Now.Year);
      var msg  = XLator.XL(450, "Invalid license");

      // 0 means auto-renewal and 1 means renewed. Any other value up to 9999 shows days remaining,
      // so 30 gives "License expires in 30 days"; larger values use text 39 or 40 depending on
      // Lic.Developer.
      if (Lic.Expiry == 0)
         msg = XLator.XL(41, "You have auto-renewal");
      else if (Lic.Expiry == 1)
         msg = XLator.XL(42, "License renewed");
      else if (Lic.Expiry <= 9999)
         msg = XLator.XL(43, "License expires in {0} days", Lic.Expiry);
      else if (Lic.Expiry > 0)
         msg = XLator.XL(Lic.Developer ? 39 : 40);

      var v2 = $"{v1}\n\n{msg}";
      if (Lic.Demo)
         v2 += "\n\n" + XLator.XL(37, "DEMO MODE");
      MsgBox.Display(MsgBox.EStyle.OK, XLator.XL(36, @"About Fennoza [{0}]", BA.FennozaBuild), v2);
   }

   [CmdSink("cmd:" + nameof(ECmd.HelpCheckForUpdate))]
	void CmdCheckForUpdate()
   {
      UpdaterWindow.Run(false);
   }
   [CmdSink("cmd:" + nameof(ECmd.OpenDB))]
	void OpenDB()
   {
      // Ctrl in developer mode also opens the database folder; the ini file is opened for editing
      // in every case.
      if(BA.DeveloperMC && UI.CtrlPressed)
      {
         BA.RunHiddenCommandLineApp(@"explorer.exe", BA.DBLocation, out _);
      }
      BA.EditTextFile(BA.Ini.Filename);
   }


   /// <summary>
   /// All four tags share one handler, which receives the tag and decides which action runs.
   /// </summary>
   [CmdSink("cmd:" + nameof(ECmd.ImportSettings), "cmd:" + nameof(ECmd.ExportSettings), "cmd:" + nameof(ECmd.BackupDB), "cmd:" + nameof(ECmd.RestoreDB))]
   bool BackupRestore(string tag, bool exec)
      => Dbg.DoBackupRestore(tag, exec);

	[CmdSink("cmd:" + nameof(ECmd.ResetPX))]
   bool ResetFennoza(bool exec)
      => Dbg.DoReset(exec, "cmd:" + nameof(ECmd.ResetPX));

   [CmdSink("cmd:" + nameof(ECmd.RandomJob))]
   bool CmdJobs(string tag, bool exec)
      => Dbg.MakeRandomJob(exec);

   /// <summary>
   /// The availability check runs before the exec check, so a query reports disabled when MCAM is
   /// not ready or the FX executable is missing.
   /// </summary>
   [CmdSink("cmd:" + nameof(ECmd.StartMCAM), "cmd:" + nameof(ECmd.StartFX))]
   bool StartCAM(string tag, bool exec)
   {
      if (tag == "cmd:" + nameof(ECmd.StartMCAM))
      {
         if (!MCAM.IsReady)
            return false;

         if(!exec)
            return true;

         MCAM.Exec("").Activate();
      }
      else
      {
         if(!FX.EXEPath.IsFile())
            return false;

         if(!exec)
            return true;

         FX.Exec("").Activate();
      }

      return true;
   }

   [CmdSink("cmd:" + nameof(ECmd.NextScreen))]
   void NextScreen()
   {
      var screens = System.Windows.Forms.Screen.AllScreens;

      if(screens.Length <= 1)
      {
         return; // nothing to do <= not a message since Cmd may be assigned to FootPedal
      }
      // Wraps around, so screen 2 of 3 goes to 0.
      var next = (PX.ScreenNo + 1) % screens.Length;
      SetScreen(next);
   }

   /// <summary>
   /// Offered only with the settings permission and an empty part library; exec false just reports
   /// availability.
   /// </summary>
   [CmdSink("cmd:ReplaceMaterials")]
   bool ReplaceMaterials(bool exec)
   {
      if(!Vault.CheckPermissions(EPermit.DradetorSettings))
         return false;

      if(!DB.PartLibraryEmpty)
         return false;

      if(!exec)
         return true;

      FileDialog fd = new FileDialog(FileDialog.Mode.Open, @"PX.FactoryDlg.DoExportImport.ResetMaterials")
      {
         Filters = [@"Text Files|*.txt", @"CSV Files|*.csv"]
      };
      if(!fd.Run(this))
         return false;

      return MtlXfer.ImportSheets(fd.FileName);
   }

   [CmdSink("cmd:ReuseMetaCAMConfig")]
   bool ReuseMetaCAMConfig(bool exec)
   {
      if(!Vault.CheckPermissions(EPermit.DradetorSettings))
         return false;

      if(!DB.PartLibraryEmpty)
         return false;

      if(!exec)
         return true;

      FileDialog fd = new FileDialog(FileDialog.Mode.Open, @"PX.FactoryDlg.DoExportImport.ResetMaterials")
                      {
                         Filters = [@"MetaCAM Configuration File|config*.dat"]
                      };
      if(!fd.Run(this))
         return false;
      if(!fd.FileName.IsFile())
         return false;

      if(!Hook.Ask(XLator.XL(28, @"MetaCAM Configuration Update"), XLator.XL(29, @"This will replace the current Fennoza library, tools, and images.  Continue with replacement?")))
         return false;

      using IProgressMeter    cm = Hub.SetProgress();
      cm.Cancellable      = false;
      cm.ReportOne();

      using TmpDir      dir = TmpDir.New(null);
      var               du  = dir.Combine(@"config.dat");

      System.IO.File.Copy(fd.FileName, du);

      MCAMConfigMaker    cfg = new MCAMConfigMaker(dir.FullPath, @"C:/temp/MetaCAM"){Progress = cm};
      cfg.ResetFactoryData();
      return true;
   }

   /// <summary>
   /// Registered in MakeCmdBar. It returns true for handled commands and false for any command not
   /// listed. HelpAbout is answered before the switch.
   /// </summary>
   bool CmdHandler(ECmd cmd, object[] args)
   {
      if (cmd == ECmd.HelpAbout)
      {
         CmdAbout();
         return true;
      }
      
      switch (cmd)
      {
         case ECmd.FileOpen:
            // Re-issued as a tag so the CmdSink method CmdOpen runs.
            mRouter.IssueCmd("cmd:" + nameof(ECmd.FileOpen));
            break; // continue
         case ECmd.Refresh:
            Refresh();
            break; // continue

         case ECmd.ShowFactory:
            mRouter.IssueCmd("cmd:" + nameof(ECmd.ShowFactory));
            break; // continue
         
         case ECmd.LanguageMenu :
         {
            var langs = PX.Languages;
            var i     = langs.IndexOf(x => x.Item2 == PX.Env.Language);
            // The picker opens on the current language; a cancel (-1) keeps it and still returns
            // true.
            int n     = UI.PickOne(langs.Select(x => x.Item1), i, false);
            Focus();
            if (n == -1)
               break; // continue
            PX.SetLanguage(langs[n].Item2, true);
            break;  
         }

         case ECmd.Parts:
         case ECmd.Orders:
         case ECmd.JobList:
         {
            // Mode is set here and again inside the Show methods; ShowOrders and ShowJobs fall
            // back to parts when unlicensed.
            CloseLogo();
            Mode = cmd;
            if (cmd == ECmd.Parts)
               ShowParts();
            else if (cmd == ECmd.Orders)
               ShowOrders();
            else
               ShowJobs();
            break;
         }
         default:
            return false;
      }

      return true;
   }

   void ShowParts()
   {
      CloseLogo();
      Mode = ECmd.Parts;

      // An existing library page is reset instead of replaced.
      if (mWorkspace.Child is LibraryPage lp)
      {
         lp.ResetView();
         return;
      }

      mWorkspace.Child = new LibraryPage();
   }

   void ShowOrders()
   {
      if (!Lic.Orders)
      {
         ShowParts();
         return;
      }

      CloseLogo();
      _    = Job.OrderID;
      Mode = ECmd.Orders;

      if (mWorkspace.Child is OrdersPage)
         return;

      mWorkspace.Child = new OrdersPage();
   }

   void ShowJobs()
   {
      if (!Lic.Jobs)
      {
         ShowParts();
         return;
      }

      sLast = ECmd.JobList;
      CloseLogo();
      Mode  = ECmd.JobList;

      // An existing jobs page is popped back to its first VS entry instead of being recreated.
      if (mWorkspace.Child is JobsPage jp)
      {
         while (jp.VS.Count > 1)
            jp.VS.Pop();
         return;
      }

      mWorkspace.Child = new JobsPage();
   }

   void OpenParts(ECmd mode)
   {
      // ECmd.None means use the current Mode. Orders or ClipBrd switch the visible Mode to Parts,
      // while mo still picks the job kind in LoadFiles.
      var mo = mode == ECmd.None ? Mode : mode;
      var list = UI.SelectFiles((ESelectFile)mo, true);
      if (list.IsBlank())
         return;

      if (mo != ECmd.Parts && mo != ECmd.JobList)
         Mode = ECmd.Parts;

      LoadFiles(list, mo);
   }

   void LoadFiles(IList<string> files, ECmd cmd)
   {
		// Runs outside the try, so anything it throws is not caught here.
		Vault.AssertPermissions(EPermit.EditParts);
      try
      {
         var newJobKind = cmd == ECmd.Orders  ? ENewJob.NewOrder
                : cmd == ECmd.ClipBrd ? ENewJob.NewClip 
                : ENewJob.Default;

		   // If any file is a supported job file, every file goes through ImportJob; otherwise all
		   // are added as parts with progress, and the count is reported only when positive.
		   if (files.Any(PX.IsSupportedJobFile))
         {
            foreach(var file in files)
				   NewJob.ImportJob(file, newJobKind);
         }
			else
         {
				using ProgressMeter cm = new ProgressMeter(files.Count);
                SetProgress(cm);
                var added = DB.AddParts(files, PX.Settings.Import, cm, newJobKind).Item1;
				if(added > 0)
				   BA.Out(EOut.Info, XLator.XL(560, @"{0} new/updated items", added));
			}
		}
		catch (DradetorException e)
		{
			BA.Out(EOut.Warning, e.Message);
		}
		catch (Exception e)
		{
         e.LogToFile();
         Act.Delay(Refresh, 250, int.MaxValue, true);
		}
	}

   internal void SetProgress(IProgressMeter progress)
   {
      mProgress.DataContext = progress;
   }

   protected override void OnDrop(DragEventArgs e)
   {
      if (!e.Data.GetDataPresent(DataFormats.FileDrop))
         return;

      var src = (string[]) e.Data.GetData(DataFormats.FileDrop);

      if (src.IsBlank())
         return;

      src = src.Where(x => PX.IsSupportedFile(x)).ToArray();

      if (src.IsBlank())
         return;

      // A library page in clipboard mode receives drops as ClipBrd; otherwise the current Mode
      // decides.
      if (mWorkspace.Child is LibraryPage lp && lp.TBCmd == ECmd.ClipBrd)
      {
         LoadFiles(src, lp.TBCmd);
         return;
      }

      LoadFiles(src, Mode);
   }

   void OnPreviewKeyDown(object sender, KeyEventArgs e)
   {
      // Marking the event handled stops WPF from routing the key further when Inject claims it.
      if (KeyNotify.Inject(e.Key))
         e.Handled = true;
   }

   /// <summary>
   /// Return 0 before the window exists.
   /// </summary>
   public static double WorkspaceHeight  => It?.mWorkspace.ActualHeight ?? 0;
   public static double WorkspaceWidth   => It?.mWorkspace.ActualWidth ?? 0;

   public static void Refresh() => ((IVElement)It)?.Refresh();
}
