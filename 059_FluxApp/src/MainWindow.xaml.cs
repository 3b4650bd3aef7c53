/*
 * Main application window. Its constructor builds the menus and the document tab according to
 * licence flags, and wires window, key and command events. It keeps the open document editors in
 * mEditors, whose order matches the tab indexes of mDocTab. A change of tab selection activates
 * the matching editor through OnActiveDocChanged. Commands arrive either through the
 * CmdSink-tagged methods or through OnHandleCmd, and most bool(execute) sinks are called with
 * false to ask whether they are available and with true to run. MakeCmdBar runs on Loaded and
 * creates mCmdBar and mLogo, which the animation and positioning methods use afterwards.
 */
using Flux.API;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Xml.Linq;
using Backstage;
using Flux.Loader;
using Flux.StackCAM;
using Flux.UI;
using Flux.Win32;
using Whistler;
using Screen = System.Windows.Forms.Screen;



namespace Flux.App
{
	public partial class MainWindow : System.Windows.Window, ISheafEditFilter, ISheafEditListener
	{
		/// <summary>
		/// Static handle to the single main window, set in the constructor. CmdOpen reaches
		/// AddEditors through it.
		/// </summary>
		public static MainWindow It;
		/// <summary>
		/// Holds -1 when unset, 0 when restored and 1 when maximized. Starting at -1 means the
		/// first assignment to Maximized always applies bounds. SetScreen resets it to -1 to force
		/// the bounds to be applied again.
		/// </summary>
		int mMaximized = -1;
		/// <summary>
		/// Working-area bounds of the chosen screen, divided by the DPI scale, used when not
		/// maximized.
		/// </summary>
		Bound2 mRCRestore;
		/// <summary>
		/// Full bounds of the chosen screen, divided by the DPI scale, used when maximized.
		/// </summary>
		Bound2 mRCMaximize;
		/// <summary>
		/// Set once the startup animation has run or been cut short. After that, RunAnimations and
		/// SetAnimationValues do nothing.
		/// </summary>
		bool mAnimated;
		/// <summary>
		/// Count of menus currently shown, kept up to date by OnMenuVisible.
		/// </summary>
		static int mcOpenMenus;

		CmdBar mCmdBar;
		FluxLogo mLogo;
		DocumentTab mDocTab;
		CmdRouter mRouter;
		System.Windows.Shell.WindowChrome mWindowChrome;
		/// <summary>
		/// Open editors in tab order. Index i here is tab index i of mDocTab, which was constructed
		/// over this same list.
		/// </summary>
		AList<IFluxDocEditor> mEditors;
		/// <summary>
		/// Editor last activated by OnActiveDocChanged. It is null while no tab is selected.
		/// </summary>
		IFluxDocEditor mCurrentDoc;
		/// <summary>
		/// Guards CmdOpen against re-entry while its dialog is showing. It is set and restored
		/// through PropMemo.
		/// </summary>
		bool mOpeningFile;
		/// <summary>
		/// File-dialog filter index remembered from one open dialog to the next.
		/// </summary>
		int mnDefaultFilter;
		/// <summary>
		/// Index into Screen.AllScreens of the screen the window is placed on.
		/// </summary>
		int mScreenNo;
		/// <summary>
		/// Set when the script console thread starts and not cleared in this class, so
		/// ScriptConsole starts the engine at most once.
		/// </summary>
		bool mScriptConsoleOn;

		//===== Constructor

		public MainWindow()
		{
			// Router and editor list are created before the second-instance check, so these fields
			// are non-null even in an instance that returns early.
			mRouter = new CmdRouter();
			mEditors = new AList<IFluxDocEditor>();
			It = this;
			System.Windows.Application.Current.MainWindow = this;
			// A second instance stops here, before InitializeComponent and all event wiring.
			if (FX.SecondInstance) return;

			System.Threading.Thread.CurrentThread.Name = "UIThread";
			BA.MainWin = this;
			BA.MainWin.Name = "FXMainWin";

			InitializeComponent();

			this.SetFont(Theme.EFont.Regular);
			mMainMenu.SetFont(Theme.EFont.Regular);

			// Outside the two branded flavors, the main menu gets a fixed left offset.
			if (!Permit.Valdano && !Permit.Taldelor)
				mMainMenu.Margin = Geo.Thk(190, -4, 0, 0);

			// Picks the logo resource key by flavor. For example, EFlavor.Taldelor gives
			// "taldelor-logo", and any other flavor with Permit.Valdano false gives "logo".
			string strLogoKey = Permit.Flavor switch
			{
				EFlavor.Taldelor => "taldelor-logo",
				EFlavor.OneCore => "onecore",
				_ => Permit.Valdano ? "valdano-logo" : "logo",
			};

			// The tab control is given mEditors itself. Its title joins the app name, the version
			// and an admin suffix, and the callback opens the about box.
			mDocTabHost.Child = mDocTab =
				new DocumentTab(FX.AppName + " " + FX.Version + (FX.AdminMode ? " (admin)" : ""), strLogoKey, mEditors, () => BA.RunDialog(new AboutBox()));
			// Passing true removes unlicensed menu entries once, before the headers are set.
			UpdateMenusAndToolbars(true);

			// Set up output device.
			FX.OutPrinter = MConsole.Print;

			// Create the main content tiles.
			mWorkspace.Child = LuxPanel.Create();

			// Set up commands.
			mRouter.SetMainWindow(this);

			// State changes are hooked only in window mode. Size and location changes always
			// reposition the floating tool windows.
			if (Experimental.WindowMode) StateChanged += (s, e) => { UI.FireMainWindowMoved(); WindowStateChanged(); };
			SizeChanged += (s, e) => { UI.FireMainWindowMoved(); UpdatePosition(); };
			LocationChanged += (s, e) => { UI.FireMainWindowMoved(); UpdatePosition(); };
			// This work waits for Loaded because MakeCmdBar reads WindowState and creates mCmdBar
			// and mLogo. UpdatePosition, AddEditor and the animation methods rely on both.
			Loaded += (s, e) =>
			{
				ALib.SetMainWindow(this, mMRUList);
				MakeCmdBar();
				mClosePanel.Child = new MainWinChrome();
				// Shop-floor sessions are moved to the full-screen bounds.
				if (Permit.ShopFloor) Maximized = true;
			};

			Fennoza.Init();

			// Every tab selection change goes through OnActiveDocChanged, which activates the
			// selected editor.
			mDocTab.PWatch(OnActiveDocChanged);
			FX.AddCmdHandler(OnHandleCmd);

			// Handle keyboard key.
			Focusable = true;
			// Focus and OnInitOver are both delayed 100 ms. OnInitOver runs through BgrdExec and
			// posts its UI work back with BA.Post.
			BA.After(100, () => Focus());

			BA.After(100, () => BA.BgrdExec(OnInitOver));

			// A language change only retranslates headers. The removal of menu items done on the
			// first call is not repeated.
			FX.LanguageChanged += (s, e) => UpdateMenusAndToolbars(false);

			// Gives the hub a way to list the parts of open part editors.
			Hub.EnumOpenParts = () => mEditors.OfType<PartEditor>().Select(a => a.Part).ToArray();

			AllowDrop = true;

			// Batch runs use a 1000 by 500 window placed at Left -1000, out of sight and out of
			// the taskbar.
			if (FX.BatchRun)
			{
				WindowState = System.Windows.WindowState.Normal;
				ShowActivated = ShowInTaskbar = false;
				Width = 1000;
				Height = 500;
				Left = -1000;
			}

			// A full interactive Boost command starts minimized. StopMaximizing then pushes every
			// later state change back to minimized.
			if (FBoost.IsInteractiveCommand(BA.BoostCmd, out bool full) && full)
			{
				WindowState = System.Windows.WindowState.Minimized;
				StateChanged += StopMaximizing;
			}

			// KeyNotify passes keys to KeyWatch. OnPreviewKeyDown first offers raw keys to
			// KeyNotify.Inject.
			KeyNotify.Listen(KeyNotify.EClient.FXMainWin, KeyWatch);
			PreviewKeyDown += OnPreviewKeyDown;
			MouseHook.Init();

			// Load icon containing multiple frames with different resolutions
			if (System.Reflection.Assembly.GetExecutingAssembly() == System.Reflection.Assembly.GetEntryAssembly())
			{
				// A branded icon is loaded only when this assembly is the entry assembly and one
				// of the two branded flags is set. Otherwise the prefix stays empty and the
				// default icon is kept.
				string strPrefix = Permit.Taldelor ? "Taldelor" : Permit.Valdano ? "Valdano" : "";
				if (strPrefix != "")
					Icon = System.Windows.Media.Imaging.BitmapFrame.Create(
						new Uri("pack://application:,,,/" + strPrefix + ".ico", UriKind.RelativeOrAbsolute));
			}

			BA.BoostFlavor = Permit.Boost;
			Title = Permit.AppName;

			// Alt+F4 is routed to CmdExit, so modified documents are offered for saving before the
			// window closes.
			CommandBindings.Add(new System.Windows.Input.CommandBinding(
				new RoutedCommand("ExitFX", typeof(MainWindow), new InputGestureCollection { new KeyGesture(Key.F4, ModifierKeys.Alt) }),
				(object a, ExecutedRoutedEventArgs b) => CmdExit(),
				(object a, CanExecuteRoutedEventArgs b) => b.CanExecute = true));

			// Window mode replaces the standard frame with custom chrome: a 34-pixel caption
			// strip, a 7-pixel resize border, square corners, no glass, and a maximized start.
			if (Experimental.WindowMode)
			{
				mWindowChrome = new System.Windows.Shell.WindowChrome
				{
					CaptionHeight = 34,
					CornerRadius = new System.Windows.CornerRadius(0, 0, 0, 0),
					UseAeroCaptionButtons = false,
					ResizeBorderThickness = new System.Windows.Thickness(7),
					GlassFrameThickness = new System.Windows.Thickness(0, 0, 0, 0),
				};

				System.Windows.Shell.WindowChrome.SetWindowChrome(this, mWindowChrome);


				WindowStyle = System.Windows.WindowStyle.SingleBorderWindow;
				ResizeMode = System.Windows.ResizeMode.CanResizeWithGrip;
				WindowState = System.Windows.WindowState.Maximized;

				if (!Permit.Valdano && !Permit.Taldelor)
					mMainMenu.Margin = mMainMenu.Margin = Geo.Thk(190, 5, 0, 0);
				else
					mMainMenu.Margin = mMainMenu.Margin = Geo.Thk(240, 5, 0, 0);

				// Negative side margins let the tab host run under the resize border.
				mDocTabHost.Margin = Geo.Thk(-6, 0, -6, 1);
			}
		}

		/// <summary>
		/// Subscribed only in window mode, where mWindowChrome has been created.
		/// </summary>
		void WindowStateChanged()
		{
			if (WindowState == WindowState.Maximized)
			{
				// Clearing the margin animation first lets the fixed margin take effect even if
				// the startup animation still holds the property.
				mMainMenu.BeginAnimation(MarginProperty, null);
				mMainMenu.Margin = Geo.Thk(75, 5, 0, 0);
				mDocTabHost.Margin = Geo.Thk(-6, 0, -6, 1);
				mWindowChrome.CornerRadius = new CornerRadius(0);
			}
			else
			{
				// A restored window sitting at the screen corner gets shrunk so it doesn't cover the screen.
				if (RestoreBounds.Left == 0 && RestoreBounds.Top == 0)
				{
					// For example, a restore box of 1920 by 1080 at the origin becomes 1720 by 880
					// placed at 100, 100.
					Top += 100;
					Left += 100;
					Width -= 200;
					Height -= 200;
				}
				mMainMenu.Margin = Geo.Thk(75, 0, 0, 0);
				mDocTabHost.Margin = Geo.Thk(-6, 0, -6, -6);
				mWindowChrome.CornerRadius = new CornerRadius(6);
			}
			(mClosePanel.Child as MainWinChrome).SetButton();
		}

		/// <summary>
		/// Moves the separate tool windows that follow the main window. It returns early until
		/// CmdBar.It exists, that is, before MakeCmdBar has run.
		/// </summary>
		void UpdatePosition()
		{
			if (CmdBar.It is null)
				return;
			CmdBar.It.SetWindowPos();
			MConsole.SetWindowPos();
			mLogo.SetWindowPos();
			Navigator.SetWindowPos();
			CutNavigator.SetWindowPos();
			JobBar.SetWindowPos();
			ToolTray.Update();
		}

		/// <summary>
		/// Keeps an interactive Boost session minimized. Any change away from minimized is
		/// reverted, and the topmost modal dialog, if any, is reactivated after 50 ms so it stays
		/// usable.
		/// </summary>
		void StopMaximizing(object sender, EventArgs e)
		{
			if (WindowState != WindowState.Minimized)
			{
				WindowState = WindowState.Minimized;
				if (BA.ModalDlgs.Count > 0)
					BA.After(50, () => BA.ModalDlgs.Peek().Activate());
			}
		}

		/// <summary>
		/// With firstTime true, entries are first removed or hidden according to licence flags. On
		/// every call, headers are then resolved from numeric string IDs through XL, so a language
		/// change retranslates them.
		/// </summary>
		void UpdateMenusAndToolbars(bool firstTime)
		{
			if (firstTime)
			{
				if (!Permit.Report)
					menuNew.Items.Remove(menuNewReport);
				if (!Permit.Edit2D)
					menuNew.Items.Remove(menuNewPart);
				// The whole New submenu goes when neither reports nor 2D CAD are licensed.
				if (!Permit.Report && !Permit.CAD2D)
					menuFile.Items.Remove(menuNew);
				if (!Permit.Bend && !Permit.Fold)
				{
					menuNew.Items.Remove(menuNewTSO);
					menuExport.Items.Remove(menuExportNC);
				}
				if (!Permit.BendTSO)
					menuNewTSO.Hide();
				if (!Permit.Bend)
				{
					menuExport.Items.Remove(menuExportSetup);
					menuImport.Items.Remove(menuImportBTool);
					menuImport.Items.Remove(menuImportBComponent);
				}
				if (!Permit.BendCell)
				{
					menuImport.Items.Remove(menuImportBGripper);
					menuImport.Items.Remove(menuImportBCup);
					menuImport.Items.Remove(menuImportBSeparator);
				}
				if (!Permit.TruDev)
					menuExport.Items.Remove(menuExportTestData);
				if (Permit.Flavor != EFlavor.Valdano)
					menuETraining.Hide();
				if (Permit.ValdanoTZBend && !Permit.ShopFloor || Permit.Taldelor)
					menuSamples.Show();
				// The next-screen entry needs at least two monitors and is dropped in window mode.
				if (Screen.AllScreens.Length < 2 || Experimental.WindowMode)
					menuView.Items.Remove(menuNextScreen);
				if (!FX.AdminMode && !BA.DeveloperMC)
					menuExperimental.Hide();
				if (Permit.Flavor == EFlavor.Valdano || Permit.Flavor == EFlavor.ValdanoOEM || !Permit.Script)
					menuView.Items.Remove(menuScript);
				if (Permit.Valdano && !Permit.ShopFloor)
					menuAnalytics.Show();
				if (Permit.Boost)
				{
					menuFile.Items.Remove(menuSaveAs);
					menuFile.Items.Remove(menuMirror);
				}
				// Viewer licences lose editing, saving, export and tool entries. The database
				// entry is also removed from the Edit menu.
				if (Permit.Viewer)
				{
					mMainMenu.Items.Remove(menuEdit);
					menuFile.Items.Remove(menuExport);
					menuFile.Items.Remove(menuSave);
					menuFile.Items.Remove(menuSaveAs);
					menuFile.Items.Remove(menuTools);
					menuEdit.Items.Remove(menuDatabase);
					menuHelp.Items.Remove(menuDocumentation);
				}
				if (!Experimental.MCAnalysis)
					menuView.Items.Remove(menuToggleShowCrashModel);

				// Database entries are built from CmdBar.DBCmds. Each carries its EGTag, which the
				// click handler and the later header updates read back.
				if (CmdBar.DBCmds.Length == 0)
					menuDatabase.Hide();
				else
				{
					foreach (EGTag tag in CmdBar.DBCmds)
					{
						var item = new MenuItem { Header = tag.XL(), Tag = tag };
						menuDatabase.Items.Add(item);
						item.Click += (sender, args) =>
						{
							if (sender is MenuItem menuItem && menuItem.Tag is EGTag dbTag)
								ShowDatabaseDlg(dbTag);
						};
					}
				}

				if (Permit.BoostTZLaser)
					menuOpen.Visibility = Visibility.Collapsed;
			}

			menuNew.Header = 737.XL();
			menuNewPart.Header = 738.XL();
			menuSave.Header = 739.XL();
			menuSaveAs.Header = 740.XL();
			menuMirror.Header = 2020.XL();
			menuFile.Header = 242.XL();
			menuOpen.Header = 243.XL();
			mNewJobMenu.Header = 9048.XL();
			menuClose.Header = 245.XL();
			menuExit.Header = 246.XL();
			menuView.Header = 247.XL();
			menuZoomExtents.Header = 248.XL();
			menuNextWindow.Header = 249.XL();
			menuCloseAllWindows.Header = 250.XL();
			menuDeselectAll.Header = 251.XL();
			menuHelp.Header = 252.XL();
			menuAbout.Header = 253.XL(FX.AppName);
			menuViewOrientation.Header = 4728.XL();
			menuDatabase.Header = ECmd.Database.XL();
			menuTools.Header = 382.XL();
			menuConnectExternal.Header = 383.XL();
			menuNewTSO.Header = 1092.XL();
			menuNextScreen.Header = 792.XL();
			menuMessageHistory.Header = 6400.XL();
			menuImport.Header = 4227.XL();
			menuImportBTool.Header = 5026.XL();
			menuImportBGripper.Header = 5027.XL();
			menuImportBComponent.Header = 4921.XL();
			menuImportBSeparator.Header = 2021.XL();
			menuImportBCup.Header = 4704.XL();
			menuImportMC.Header = 3047.XL();
			menuDocumentation.Header = 408.XL();
			menuSamples.Header = 409.XL();
			menuExport.Header = 244.XL();
			menuExport2D.Header = 948.XL();
			menuExportNC.Header = 949.XL();
			menuCreateJobfromOpenFiles.Header = 9039.XL();
			menuExportSetup.Header = 950.XL();
			menuETraining.Header = 932.XL();
			menuExportFXDiag.Header = 1096.XL();
			// The licence-lock entry is hidden whenever ShowAegisLicense(true) returns false. It
			// is checked on every call, not only the first.
			if (!Permit.ShowAegisLicense(true))
				menuAegisLock.Hide();
			else
				menuAegisLock.Header = 4000.XL();
			menuAnalytics.Header = 3040.XL();
			menuEdit.Header = 844.XL();
			menuNewReport.Header = 3009.XL();
			menuCut.Header = 4228.XL();
			menuCopy.Header = 4229.XL();
			menuPaste.Header = 4230.XL();
			menuSelectAll.Header = 3021.XL();
			menuExportMCConfig.Header = 4325.XL();

			// Database entries take their text from their tag, so they follow language changes
			// like the fixed entries.
			foreach (MenuItem item in menuDatabase.Items)
				item.Header = MiscExtensions.XL(item.Tag);
		}

		//===== Properties

		public Bound2 Bound => mMaximized == 1 ? mRCMaximize : mRCRestore;

		/// <summary>
		/// Setting this moves the window to mRCMaximize or mRCRestore and publishes the chosen
		/// rectangle as BA.RCMain. Assigning the current value again does nothing, because
		/// mMaximized is compared first.
		/// </summary>
		public bool Maximized
		{
			get => mMaximized == 1;
			set
			{
				int n = value ? 1 : 0;
				if (mMaximized != n)
				{
					mMaximized = n;
					Bound2 rc = BA.RCMain = Bound;
					// The window is placed with Left at XMin, Top at YMin, and the rectangle's
					// width and height.
					Left = rc.XMin;
					Top = rc.YMin;
					Width = rc.Width;
					Height = rc.Height;
				}
			}
		}

		//===== Public Methods

		public System.Collections.Generic.IEnumerable<PartEditor> PartEditors =>
			mEditors.OfType<PartEditor>();

		/// <summary>
		/// Appends an editor and selects its tab. The selection change then activates it through
		/// OnActiveDocChanged.
		/// </summary>
		public void AddEditor(IFluxDocEditor editor)
		{
			if (!BA.DeveloperMC)
			{
				// Except on developer machines, a diagnostic document must be the only one open.
				// For example, with one part already open, adding a diagnostic editor stops its
				// diagnostic, shows message 1028, and adds nothing.
				if (mEditors.Any(a => a.Diagnostic) || (mEditors.Count > 0 && editor.Diagnostic))
				{
					// Warn that you can have only one diagnostic document, and don't open.
					editor.StopDiagnostic();
					FX.Out(EOut.Error, 1028);
					return;
				}
			}

			mEditors.Add(editor);
			// The new editor is always last, so selecting Count - 1 makes it current.
			mDocTab.SelectedIndex = mEditors.Count - 1;

			// Nip ongoing animation if any, and assure complete logo doc.
			PreemptAnimations();

			// Remove shadow of the Logo.
			if (mLogo.Img.Effect is DropShadowEffect shadow)
				shadow.Opacity = 0.25;

			// A part opened from Boost marks this as a Boost session.
			if (editor is PartEditor partEd)
				FX.BoostSession |= !partEd.Part.Info.BoostResp.IsBlank();
		}

		/// <summary>
		/// Adds several part editors at once. All but the last are appended with tab notifications
		/// muted. The last goes through AddEditor, so only it is selected and activated. The
		/// diagnostic check here covers the open and the new editors together and has no developer
		/// exemption.
		/// </summary>
		public void AddEditors(IList<PartEditor> editors)
		{
			if (editors.Count == 0)
				return;

			if ((mEditors.Concat(editors)).Any(a => a.Diagnostic))
			{
				FX.Out(EOut.Error, 1028);
				return;
			}

			// RemoveLast takes the final editor out of the caller's list.
			var active = editors.RemoveLast();
			mDocTab.MuteNotifications = true;

			mEditors.AddRange(editors);

			mDocTab.MuteNotifications = false;
			AddEditor(active);
		}

		/// <summary>
		/// Closes Boost parts whose response-file id matches the job, or every Boost part when job
		/// is "*". It returns 0 when none matched, 1 when closed, 2 when the part was saved during
		/// the closing prompt, and 3 when a close was declined.
		/// </summary>
		public int ClosePartByJobID(string job, bool force)
		{
			int n = 0;
			bool cancel = false;

			var editors = mEditors.OfType<PartEditor>().ToList();
			foreach (PartEditor e in editors)
			{
				PartInfo info = e.Part.Info;
				if (!info.BoostResp.IsBlank())
				{
					string id = System.IO.Path.GetFileNameWithoutExtension(info.BoostResp);
					// The id is the response file name up to its first dot. For example,
					// "ABC.part.flxr" loses ".flxr", then splits to "ABC". The comparison below
					// ignores case through ToUpper.
					id = id.Split('.')[0];

					if (id.ToUpper() == job.ToUpper()	// job -> id: 123 -> 123.flxr
						|| job == "*")					// Close all the parts.
					{
						var part = e.Part;
						n = 1;
						bool dirty = part.IsDirty;			// Remember this because e.Closing() will reset it.

						// Unless forced, Closing() may prompt. A false result means the user kept
						// the document open.
						if (!force && !e.Closing())
							cancel = true;
						else
						{
							if (dirty && !part.IsDirty)     // Doc has been saved, so this doesn't have to prompt on closing.
								n = 2;

							CloseEditor(e, true);
						}
						if (job != "*")			// Break at the first one when the job is to close a single part.
							break;
					}
				}
			}

			// A declined close anywhere overrides the result with 3.
			if (cancel)
				n = 3;

			return n;
		}

		/// <summary>
		/// Closes a given set of part editors together. The selection is cleared first so no editor
		/// stays active. Each editor is notified and removed, and then the first remaining tab is
		/// selected.
		/// </summary>
		public void CloseEditors(IList<PartEditor> editors)
		{
			IFluxDocEditor editor = mEditors[mDocTab.SelectedIndex];
			mDocTab.SelectedIndex = -1;

			// Editors are notified before they leave mEditors.
			editors.ForEach(a => a.Closed());

			mEditors.RemoveIf(a => editors.Contains(a));

			if (mEditors.Count > 0)
				mDocTab.SelectedIndex = 0;

			TSOBatchDlg.Shutdown();
		}
		/// <summary>
		/// With no editor given, the selected one is closed. force skips the Closing prompt.
		/// </summary>
		public void CloseEditor(IFluxDocEditor editor = null, bool force = false)
		{
			// Close the current doc if editor is null.
			if (editor is null)
				editor = mEditors.SafeGet(mDocTab.SelectedIndex);

			int index = mEditors.IndexOf(editor);
			// An editor not in the list, or no editor at all, leaves everything unchanged.
			if (index == -1 || editor is null)
				return;

			// Check the doc is modified and then decide to close the doc.
			if (!force && !editor.Closing())
				return;

			// Index might be changed after the user decision, so recalculate it.
			index = mEditors.IndexOf(editor);
			if (index == -1)    // Cancel
				return;

			// The editor is deactivated and notified before it is removed from the list.
			editor.Activate(false);
			editor.Closed();
			mEditors.RemoveAt(index);       // Should be after the savechanges because this has to find the parent sheafroot while searching the ancestors.

			// The selection moves to the left neighbour. For example, closing tab 2 of 4 selects
			// tab 1 of the remaining 3, and closing tab 0 of 3 selects the new tab 0.
			if (index > 0)
				index--;

			// Resetting to -1 first makes the following assignment of 0 a real change even when
			// the tab already showed 0, so the new first editor gets activated.
			if (index == 0 && mEditors.Count > 0)
				mDocTab.SelectedIndex = -1;

			// When no editor remains, the scene is cleared and the command bar goes back to its
			// default commands.
			if (index < mEditors.Count)
				mDocTab.SelectedIndex = index;
			else
			{
				Lux.UIScene = null;
				mDocTab.SelectedIndex = -1;
				CmdBar.SetDefaultCmds();
			}

			// Close main window if there is no document opened from Boost (TZBend, TZBender or TZFold).
			if (mEditors.Count == 0 && FX.BoostSession)
				Close();

			if (mEditors.Count == 0)
				TSOBatchDlg.Shutdown();
		}

		/// <summary>
		/// Replaces the current part with one editor per exploded child. The surface model is used
		/// if present, otherwise the model.
		/// </summary>
		public void ExplodeAssembly()
		{
			Part part = PartEditor.Current?.Part;
			if (part is null)
				return;
			Model3 model = part.SurfaceModel ?? part.Model;
			if (model is not null && model.CanExplode)
			{
				CloseEditor(null, false);
				using (new Hourglass())
				{
					Part[] kids = model.ExplodeModel();
					// n totals the assembly quantities. For example, children with QtyInAssy 3 and
					// 1 report n 4 for 2 kids in message 1003.
					int n = kids.Sum(a => a.Info.QtyInAssy);
					foreach (var child in kids)
						AddEditor(new PartEditor(child));
					FX.Out(EOut.Normal, 1003, n, kids.Length);
				}
			}
		}

		/// <summary>
		/// Opens the dialog for a database tag. Tags not listed here do nothing.
		/// </summary>
		public void ShowDatabaseDlg(EGTag cmd)
		{
			switch (cmd)
			{
				case EGTag.BTools: // Bend tools
					Hub.RunDialog(EDlg.BTools, null);
					break;

				case EGTag.BendMachine: // Bend machines
					MachineDBDlg.Run();
					break;

				case EGTag.Material: // Materials
					Hub.RunDialog(EDlg.MaterialDB, null);
					break;

				case EGTag.BGripper: // BGripper
					BToolsDlg.Run(null);
					break;

				case EGTag.UserBendDB:      // User Bend DB
					UserBendDBDlg.Run();
					break;

				case EGTag.MiniLaserForming: // ML Database
					FormsDlg.Run();
					break;
			}
		}

		internal void SetBoostSession()
		{
			// Both save entries are disabled together.
			menuSave.IsEnabled =
			menuSaveAs.IsEnabled = false;
		}

		protected override void OnStateChanged(EventArgs e)
		{
			// Keeps Maximized in step with WindowState. Minimizing counts as not maximized, so the
			// window is moved to the working-area bounds.
			Maximized = WindowState == WindowState.Maximized;
			base.OnStateChanged(e);
		}

		/// <summary>
		/// Only SelectedIndex changes matter. With -1 the scene, the current editor and the unit
		/// are reset. Otherwise the previous editor is deactivated before the new one is activated
		/// and its unit applied.
		/// </summary>
		void OnActiveDocChanged(object obj, EProp prop)
		{
			if (prop == EProp.SelectedIndex)
			{
				if (mDocTab.SelectedIndex == -1)
				{
					Lux.UIScene = null;
					mCurrentDoc = null;
					UI.UnitX = FX.DefaultUnit;
				}
				else
				{
					mCurrentDoc?.Activate(false);
					mCurrentDoc = mEditors[mDocTab.SelectedIndex];
					mCurrentDoc.Activate(true);
					UI.UnitX = mCurrentDoc.Unit;
				}

				ToolTray.Update();
			}
		}

		protected override void OnDrop(DragEventArgs e)
		{
			// Every dropped file is opened in turn. Dropping is ignored under the laser Boost
			// licence.
			if (e.Data.GetDataPresent(DataFormats.FileDrop) && !Permit.BoostTZLaser)
			{
				var filenames = (string[])e.Data.GetData(DataFormats.FileDrop);
				using (new Hourglass())
					foreach (var f in filenames)
						ALib.OpenForEditing(f, true);
			}
		}

		/// <summary>
		/// Runs on a background thread through BgrdExec. Everything that touches the UI is posted
		/// back with BA.Post.
		/// </summary>
		void OnInitOver()
		{
			if (BA.DeveloperMC)
				BA.Post(() => mDebugMenu.Show());

			if (Permit.Layout && !Permit.BoostTZLaser)
				BA.Post(() => mNewJobMenu.Show());

			var args = FX.CmdLineArgs;

			BA.Post(() =>
			{
				// The greeting is skipped when any argument ends with .FXCMD, compared ignoring
				// case.
				if (!args.Any(a => a.EndsWithIC(".FXCMD")))
					FX.Out(EOut.Normal, 257, FX.AppName);

				if (Permit.Trial)
				{
					FX.Out(EOut.Diag, 346);
				}

				new MachineSync().Exec();

				// Touchpoint optional modules
				if (Permit.SFTouchpoint)
				{
					new B23Init().Exec();
					DocumentTab.Title = "TecZone Bend (" + B23Init.MachineTypeDesc + ") " + FX.Version;
					menuNewTSO.Show();
				}
				if (Permit.SFSyrerel)
				{
					new SyrerelInit().Exec();
					DocumentTab.Title = "TecZone Bend (" + SyrerelInit.MachineTypeDesc + ") " + FX.Version;
				}

				if (FX.ValdanoAnalyticsOn)
					System.Threading.Tasks.Task.Run(ValdanoAnalytics.AppStarted);

				// Message for TZFab OEM users during trial
				if (Permit.Flavor == EFlavor.Trial)
				{
					// Days left until the licence end. For example, 10 days gives a diagnostic
					// message, and 5 days gives an error-styled one. An expired licence, or more
					// than 14 days left, shows nothing.
					int n = (Permit.LastDate - DateTime.Now.Date).Days;
					if (n >= 0 && n <= 14)
					{
						var style = n <= 7 ? EOut.Error : EOut.Diag;
						FX.Out(style, 2615.XL(n));
					}
				}
			});

			// The first argument is skipped. Of the rest, only the first one that exists and can
			// be read is posted for opening, after which the method returns.
			if (args.Length > 1)
			{
				bool anyMatched = false;
				foreach (var file in args.Skip(1))
				{
					if (BA.ExistsRead(file))
					{
						BA.Post(() => ALib.OpenForEditing(file, file.IsFile()));
						anyMatched = true;
					}

					if (anyMatched)
						return;
				}
			}
		}

		/// <summary>
		/// Each menu reports showing and hiding here. The shared count sets UI.IsSomeMenuOpen.
		/// </summary>
		void OnMenuVisible(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
                mcOpenMenus++;
            else
                mcOpenMenus--;

            UI.IsSomeMenuOpen = mcOpenMenus > 0;
        }

        void OnFileMenuOpened(object sender, RoutedEventArgs e)
        {
            // Mirroring needs a current part with a model. It is allowed in Model view, or in
            // Surface view when BendTech exists and is not robotic. A null BendTech gives null,
            // not false, so it is refused.
            bool AllowMirror()
            {
                var part = PartEditor.Current?.Part;
                if (part is null)
                    return false;
                if (part.Model is null)
                    return false;
                if (PartEditor.Current.Skin == EPartView.Model)		// Allow mirroring for now !!
                    return true;
                if (PartEditor.Current.Skin == EPartView.Surface && part.BendTech?.Robotic == false)
                    return true;
                return false;
            }

            // Visibility is decided again each time the File menu opens.
            menuMirror.Visibility = AllowMirror() ? Visibility.Visible : Visibility.Collapsed;
        }

        void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys that KeyNotify consumes are marked handled, so WPF does not process them
            // further.
            if (KeyNotify.Inject(e.Key))
                e.Handled = true;
        }

        // ISheafEditFilter defaults (moved here from the interface)
        public string GetName(SH sh) { return null; }
        /// <summary>
        /// No range is imposed on any setting.
        /// </summary>
        public bool GetRange(SH sh, ref double min, ref double max) { return false; }

        /// <summary>
        /// Decides how each settings entry is shown. A fixed set is always hidden, some entries
        /// depend on the licence, and the spline entries depend on the current spline settings.
        /// Everything else is left to CutMachine.GetStateX, whose MissingType answer is treated as
        /// Normal.
        /// </summary>
        public Sheaf.EState GetState(SH sh, string path)
        {
            switch (sh)
            {
                // Always hidden
                case SH.BGM_Flavor:
                case SH.BGM_Revs:
                case SH.BGM_Locked:
                case SH.BGM_Files:
                case SH.BGM_File:
                case SH.BGM_Base:
                case SH.BGM_Work:
                case SH.BGM_Options:
                case SH.BGM_HTTPS:
                case SH.BMachine_HTTPS:
                case SH.HsFolder:
                case SH.HsConfiguration:
                case SH.Files_Q:
                    return Sheaf.EState.Hidden;

                case SH.RQ_Boost: return Permit.Boost ? Sheaf.EState.Hidden : Sheaf.EState.Normal;

                case SH.Analytics_Q:
                    return Permit.Flavor != EFlavor.Valdano || !BA.GetEnvSwitch(ValdanoAnalytics.Switch) ? Sheaf.EState.Hidden : Sheaf.EState.Normal;
            }

            // Shopfloor
            if (sh == SH.ShopFloor_On && Permit.ShopFloor)
                return Sheaf.EState.Hidden;

            // Report settings
            if (sh.IsRepoSheafKey())
                return Permit.Report ? Sheaf.EState.Normal : Sheaf.EState.Hidden;

            // Spline options:
            var io = FX.IO;
            // The spline entries form a chain. SplineConvertN shows only while conversion is on,
            // the tolerance only when the style is Deviation, and the minimum count only when it
            // is not. For example, conversion on with Deviation shows SplineConvertN and the
            // tolerance and hides the minimum count.
            bool bDecurve = io.SplineConvert == Sheaf.ESplineConvert.Off;
            bool bDecurveN = io.SplineConvertN == Sheaf.ESplineDecurveStyle.Deviation;
            switch (sh)
            {
                case SH.SplineConvertN:
                    if (bDecurve) return Sheaf.EState.Hidden;
                    break;
                case SH.IO_SplineConvertTol:
                    if (bDecurve || !bDecurveN) return Sheaf.EState.Hidden;
                    break;
                case SH.IO_SplineConvertMinN:
                    if (bDecurve || bDecurveN) return Sheaf.EState.Hidden;
                    break;
			}

			Sheaf.EState state = CutMachine.GetStateX(sh, path);
			return state == Sheaf.EState.MissingType ? Sheaf.EState.Normal : state;
        }

        public bool IsSubtreeValid(string path)
        {
            // A subtree is rejected by one of three path prefixes or by an exact match on ".Info".
            return !path.StartsWith(".Fold.ZBWConfig")
                    && path != ".Info"
                    && !path.StartsWith(".Bend.OpDefault")
                    && !path.StartsWith(".Cut.Layout.Support");
        }

        /// <summary>
        /// Reacts to three kinds of setting change and ignores all others.
        /// </summary>
        public void OnSheafModified(SH sh)
        {
            switch (sh)
            {
                case SH.BToolSetup_Holder:
                    BendMachine.BendToolsChanged();
                    break;
                case SH.SplineConvert:
                case SH.SplineConvertN:
                    Hub.RefreshSheafUI();
                    break;
                case SH.ReverseMouseWheel:
                    BA.ReverseMouseWheel = FX.Env.ReverseMouseWheel;
                    break;
            }
        }

        public List<object> GetValues(SH sh)
        {
            // Only BLegacy_Type gets its own value list. Null leaves the default values.
            if (sh == SH.BLegacy_Type)
                return new List<object> { Sheaf.EMicrojointType.Completely, Sheaf.EMicrojointType.Partially };
            return null;
        }

        /// <summary>
        /// Chooses the monitor: the primary screen, replaced by the FLUXMONITOR variable and then
        /// by a -monitor= argument, each only when in range. It then computes both bounds
        /// rectangles, creates the command bar and logo, and schedules the startup animation.
        /// </summary>
        void MakeCmdBar()
        {
            bool minimized = WindowState == WindowState.Minimized;

            // Initialize screen no to primary.
            Screen screen = Screen.PrimaryScreen;
            string env = Environment.GetEnvironmentVariable("FLUXMONITOR");
            int n = 0;
            if (env != null && int.TryParse(env, out n) && n >= 0 && n < Screen.AllScreens.Length)
                screen = Screen.AllScreens[n = n];
            env = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("-monitor="));
            if (env != null)
            {
                string str = env;
                // Substring(9) drops the nine characters of "-monitor=". For example, "-monitor=1"
                // selects the second screen when at least two exist.
                if (int.TryParse(str.Substring(9, str.Length - 9), out n) && n >= 0 && n < Screen.AllScreens.Length)
                    screen = Screen.AllScreens[n = n];
            }

            // Pixel rectangles are divided by the DPI scale. For example, scale 1.5 turns a
            // working area 2880 pixels wide into 1920 units.
            float scale = BA.DPIScale;
            System.Drawing.Rectangle r = screen.WorkingArea;

            mRCRestore = new Bound2(r.Left / scale, r.Bottom / scale, r.Right / scale, r.Top / scale);
            r = screen.Bounds;
            mRCMaximize = new Bound2(r.Left / scale, r.Bottom / scale, r.Right / scale, r.Top / scale);
            if (Permit.ShopFloor)
            {
                Maximized = true;
            }
            else
                BA.RCMain = mRCRestore;

            mScreenNo = Array.IndexOf(Screen.AllScreens, screen);

            // The bar is created hidden when the window starts minimized.
            mCmdBar = new CmdBar { NeedLabels = FX.Env.CmdBarCaption, Visibility = minimized ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible};
            if (FX.BatchRun)
            {
                // Batch runs stop here, so no logo, animation or tool tray is created.
                mCmdBar.Left = -3000;       // Off screen
                return;
            }

            // Create the logo drawing.
            mLogo = new FluxLogo { Visibility = minimized ? System.Windows.Visibility.Hidden : System.Windows.Visibility.Visible };

            // Start animation within 5 seconds.
            if (!BA.SkipAnimation) BA.After(5000, RunAnimations);
            else SetAnimationValues();

            UI.Unit = FX.DefaultUnit;

            ToolTray.Init(minimized);
        }

        /// <summary>
        /// Returns true when the key is consumed. X explodes the current assembly without consuming
        /// the key. Ctrl+Left moves to the previous tab without consuming it, while Ctrl+Right or
        /// Ctrl+Tab moves to the next and consumes it.
        /// </summary>
        bool KeyWatch(Key key)
        {
            switch (key)
            {
                case Key.X:
                    ExplodeAssembly();
                    break;
                case Key.F12:
                    return CmdNextScreen(true);

                case Key.F9:
                    if (BA.DeveloperMC)
                    {
                        // Developer machines switch the display unit between millimetres and
                        // inches with F9.
                        UI.Unit = UI.Inch ? EUnit.MM : EUnit.Inch;
                        return true;
                    }
                    break;

                // The system key only refocuses the window and is passed on.
                case System.Windows.Input.Key.System:
                    Focus();
                    return false;

                case System.Windows.Input.Key.Left:
                    if (UI.CtrlPressed) PrevWindow();
                    break;
                case System.Windows.Input.Key.Right:
                case System.Windows.Input.Key.Tab:
                    if (UI.CtrlPressed)
                    {
                        CmdNextWindow(true);
                        return true;
                    }
                    break;

            }
            return false;
        }

        /// <summary>
        /// Handles commands raised through FX. CmdBarMode and PropMemo scopes mark the command as
        /// selected only while its dialog runs.
        /// </summary>
        bool OnHandleCmd(ECmd cmd, params object[] args)
        {
            switch (cmd)
            {
                case ECmd.Settings:
                using (new PropMemo(CmdBar.It, "SelectedCmd", cmd))
                    Hub.RunDialog(EDlg.AppSettings, null);
                    break;

                case ECmd.Close:
                    // Without arguments the current document closes. Otherwise each argument is a
                    // document, and the editor whose Doc equals it is closed.
                    if (args.Length == 0)
                        CloseEditor(null, false);
                    else
                        foreach (var doc in args)
                        {
                            var editor = DocumentTab.It.AllEditors.FirstOrDefault(a => a.Doc == doc);
                            if (editor != null)
                                CloseEditor(editor, false);
                        }
                    break;

                case ECmd.Database:
                    var dbCmds = CmdBar.DBCmds;
                    // With no database commands nothing happens. With one, its dialog opens
                    // directly. With several, a picker is shown with BGripper and UserBendDB
                    // appended as extra choices.
                    if (dbCmds.Length == 0)
                        break;
                    using (new CmdBarMode(cmd))
                    {
                        EGTag tag;
                        if (dbCmds.Length == 1)
                            tag = dbCmds[0];
                        else
                        {
                            var tags = dbCmds.ToList();
                            tags.AddM(EGTag.BGripper, EGTag.UserBendDB);		// EGTag.BGripper is being processed in DatabaseDlg::OnClickOK, so being a valid choice instead of giant if...
                            tag = UI.PickOne(tags.ToArray());
                        }

                        ShowDatabaseDlg(tag);
                    }
                    break;

                case ECmd.Open:
                    using (new CmdBarMode(cmd))
                    {
                        mRouter.IssueCmd("cmd:FileOpen");
                    }
                    break;

                case ECmd.NewJob:
                {
                    using (new CmdBarMode(cmd))
                        mRouter.IssueCmd("cmd:NewJob");
                    break;
                }

                case ECmd.Minimize:
                    WindowState = System.Windows.WindowState.Minimized;
                    break;

                case ECmd.PrimaryScreen:
                    SetScreen(Screen.AllScreens.IndexOf(Screen.PrimaryScreen));
                    break;

                case ECmd.Info:
                    using (new CmdBarMode(cmd))
                    {
                        mRouter.IssueCmd("cmd:HelpAbout");
                    }
                    break;

                case ECmd.Language:
                    using (new CmdBarMode(cmd))
                    {
                        var list = FX.Languages;
                        // The picker preselects the current language. A result of -1 means
                        // cancelled, and the language is left as is.
                        int n = list.IndexOf(a => a.Item1 == FX.Env.Language);
                        int i = UI.PickOne(list.Select(a => a.Item2), n, true);
                        if (i != -1)
                            FX.SetLanguage(list[i].Item1);
                        Focus();
                    }
                    break;

                default:
                    return false;
            }
            return false;
        }

        /// <summary>
        /// On close, each part editor is notified. Parts with a Boost response also tell the
        /// mediator PartClosed and unregister their job id.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            foreach (var editor in mEditors.OfType<PartEditor>())
            {
                editor.Closed();
                var resp = editor.Part.Info.BoostResp;
                if (resp != null)
                {
                    // Call mediator
                    // CMD=PartClosed
                    new FBoost(resp, "PartClosed").CallMediator();

                    FBoost.Unregister(editor.Part.Info.BoostJobId);
                }
            }
        }

        /// <summary>
        /// Jumps the startup animation to its end. Assigning a null animation releases each
        /// property, so the plain values set after it take effect.
        /// </summary>
        void PreemptAnimations()
        {
            mAnimated = true;
            mLogo.BeginAnimation(FrameworkElement.WidthProperty, null);
            mMainMenu.BeginAnimation(MarginProperty, null);
            mCmdBar.BeginAnimation(Window.TopProperty, null);

            // 52 is the same width LogoAnimationWidth gives.
            mLogo.Width = 52;
            if (Experimental.WindowMode)
            {
                mMainMenu.SetMargin(75, 5, 0, 0);
            }
            else
            {
                mMainMenu.SetMargin(75, -4, 0, 0);
            }
            if (!Experimental.WindowMode)
            {
                // Outside window mode the command bar sits 80 units below the top of the main
                // rectangle.
                mCmdBar.Top = BA.RCMain.YMin + 80;
            }
        }

        /// <summary>
        /// Final values shared by RunAnimations and SetAnimationValues, so both end in the same
        /// layout.
        /// </summary>
        static double LogoAnimationWidth => 52;
        static Thickness MainMenuAnimationMargin => Geo.Thk(75, -4, 0, 0);
        static double CmdBarAnimationTopPosition => BA.RCMain.YMin + 80;
        double LogoAnimationOpacity
        {
            get => 0.25;
        }

        /// <summary>
        /// Animates the logo width and menu margin over 0.3 s and the command bar top over 0.4 s.
        /// For the default flavor it also fades the logo shadow to 0.25 over 1 s. It does nothing
        /// once preempted.
        /// </summary>
        void RunAnimations()
        {
            if (mAnimated) return;

            // Inflate Logo image.
            var dur0_3 = new Duration(TimeSpan.FromSeconds(0.3));
            var dur0_4 = new Duration(TimeSpan.FromSeconds(0.4));
            DoubleAnimation animLogoW = new DoubleAnimation(LogoAnimationWidth, dur0_3);
            ThicknessAnimation animMainMenuM = new ThicknessAnimation(MainMenuAnimationMargin, dur0_3);
            if (Experimental.WindowMode)
            {
                animMainMenuM = new ThicknessAnimation(Geo.Thk(75, 5, 0, 0), dur0_3);
            }
            DoubleAnimation animCmdBarT = new DoubleAnimation(CmdBarAnimationTopPosition, dur0_4);
            if (Experimental.WindowMode)
            {
                // In window mode the bar goes 62 units below the window top, that is 40 plus 22,
                // instead of relative to the screen rectangle.
                animCmdBarT = new DoubleAnimation(BA.MainWin.Top + 40 + 22, dur0_4);
            }
            mLogo.BeginAnimation(FrameworkElement.WidthProperty, animLogoW);
            mMainMenu.BeginAnimation(MarginProperty, animMainMenuM);
            mCmdBar.BeginAnimation(Window.TopProperty, animCmdBarT);

            // Remove the shadow of the Logo so make clean.
            Duration dur1_0 = new Duration(TimeSpan.FromSeconds(1));
            DoubleAnimation dblshadowOpacity = new DoubleAnimation(LogoAnimationOpacity, dur1_0);
            if (!Permit.Valdano && !Permit.Taldelor && !Permit.OneCore)
                mLogo.Img.Effect.BeginAnimation(DropShadowEffect.OpacityProperty, dblshadowOpacity);

            mAnimated = true;
        }

        /// <summary>
        /// Use this when the animation would take too long on a slow machine
        /// or when it should stay hidden from users.
        /// </summary>
        void SetAnimationValues()
        {
            if (mAnimated) return;

            mLogo.SetValue(FrameworkElement.WidthProperty, LogoAnimationWidth);
            mMainMenu.SetValue(MarginProperty, MainMenuAnimationMargin);
            mCmdBar.SetValue(Window.TopProperty, CmdBarAnimationTopPosition);
            if (!Permit.Valdano && !Permit.Taldelor && !Permit.OneCore)
                mLogo.Img.Effect.SetValue(DropShadowEffect.OpacityProperty, LogoAnimationOpacity);

            mAnimated = true;
        }

        /// <summary>
        /// Shows a multi-select open dialog. The filter list is built, then adjusted for the DWG
        /// converter, viewer, admin and Boost modes. More than five files load as one batch; fewer
        /// open one by one.
        /// </summary>
        [CmdSink("cmd:FileOpen")]
        void CmdOpen()
        {
            if (mOpeningFile)
                return;
            // Both PropMemo scopes restore their properties on dispose, so the guard flag and the
            // command bar come back even if opening throws.
            using (new PropMemo(this, "mOpeningFile", true))
            using (new PropMemo(CmdBar.It, "IsEnabled", false))
            {
                var filters = new System.Collections.Generic.List<string>();
                filters.AddM(
                    "All files|*.obj;*.sat;*.sab;*.iam;*.ipt;*.dlv;*.exp;*.model;*.session;*.CATDrawing;*.CATPart;*.CATProduct;*.CATShape;*.CGM;*.3dxml;*.dxf;*.fx;*.fxdiag;" +
                        "*.fxjob;*.fxlyt;*.fxsheet;*.arc;*.mf1;*.unv;*.pkg;*.igs;*.iges;*.ifc;*.ifczip;" +
                        "*.3d;*.pdg;*.mech;*.x_t;*.x_b;*.xmt;*.xmt_txt;*.jt;*.prc;*.asm;*.neu;*.prt;*.prt.*;*.xas;*.xpr;*.rdm;*.asm;*.asm.*;*.par;*.pwd;*.psm;" +
                        "*.sldasm;*.sldprt;*.stp;*.step;*.stp.z;*.stpz;*.stpx;*.stpxz;*.geo;*.geox;*.wzg;*.u3d;*.vda;*.vrml;*.wrl;*.fxprf;*.ftrep;*.mesh;" +
                    "*.fxmcconfig;*.fxjobdiag;*.fxlytdiag",
                    "All 3D files|*.sat;*.sab;*.iam;*.ipt;*.dlv;*.exp;*.model;*.session;*.CATDrawing;*.CATPart;*.CATProduct;*.CATShape;*.CGM;*.3dxml;*.arc;*.mf1;*.unv;*.pkg;*.igs;*.iges;*.ifc;*.ifczip;" +
                        "*.3d;*.x_t;*.x_b;*.xmt;*.xmt_txt;*.jt;*.prc;*.asm;*.neu;*.prt;*.prt.*;*.xas;*.xpr;*.rdm;*.asm;*.asm.*;*.par;*.pwd;*.psm;" +
                        "*.sldasm;*.sldprt;*.stp;*.step;*.stp.z;*.u3d;*.vda;*.vrml;*.wrl;*.fx;*.fxprf;*.fxdiag",
                    "All 2D files|*.dxf;*.geo;*.geox;*.fx;*.pdg;*.fxdiag",
                    "3D Object files|*.obj",
                    "ACIS files|*.sat;*.sab",
                    "Autodesk Inventor files|*.iam;*.ipt",
                    "CATIA V4 files|*.dlv;*.exp;*.model;*.session",
                    "CATIA V5 files|*.CATDrawing;*.CATPart;*.CATProduct;*.CATShape;*.CGM",
                    "CATIA V6 files|*.3dxml",
                    "DXF files|*.dxf",
                    "Flux Layout files|*.fxjob;*.fxlyt;*.fxjobdiag;*.fxlytdiag",
                    "Flux Native files|*.fx;*.fxjob;*.fxlyt;*.fxsheet;*.fxdiag;*.fxjobdiag;*.fxlytdiag",
                    "I-deas files|*.arc;*.mf1;*.unv;*.pkg",
                    "IGES files|*.igs;*.iges",
                    "Industry foundation class files|*.ifc;*.ifczip",
                    "Machine configuration files|*.fxmcconfig",
                    "GarriLio files|*.3d;*.pdg;",
                    "Mechanism files|*.mech",
                    "Parasolid files|*.x_t;*.x_b;*.xmt;*.xmt_txt",
                    "Report templates|*.ftrep",
                    "Siemens PLM files|*.jt",
                    "PDF-3D files|*.pdf",
                    "PRC files|*.prc",
                    "Pro/E files|*.asm;*.neu;*.prt;*.xas;*.xpr;*.prt.*;*.asm.*",
                    "Rhino 3D files|*.3dm",
                    "Siemens NX files|*.prt",
                    "Solid Edge files|*.asm;*.par;*.pwd;*.psm",
                    "Solidworks files|*.sldasm;*.sldprt",
                    "STEP files|*.stp;*.step;*.stp.z",
                    "STEP/XML files|*.stpx;*.stpxz",
                    "Valdano GEO files|*.geo;*.wzg;*.geox",
                    "TSO Batch files|*.tso",
                    "Universal 3D files|*.u3d",
                    "VDA-FS files|*.vda",
                    "VRML files|*.vrml;*.wrl");

                // Check if DWG converter is available
                if (!FX.IO.TeighaPath.IsBlank())
                {
                    // Entry 0 is all files and entry 2 is all 2D files. Inserting at 5 puts the
                    // DWG filter just after the ACIS entry.
                    filters[0] += ";*.dwg";
                    filters[2] += ";*.dwg";
                    filters.Insert(5, "AutoCAD DWG files|*.dwg");
                }
                if (Permit.Viewer)
                {
                    filters.Clear();            // Doesn't matter the order of filters because TZViewer is directly launched with Flux Native files.
                    filters.Add("Flux Native file|*.fx");
                }

                if (FX.AdminMode)
                {
                    // In viewer mode, after Clear, entry 0 is the native-file filter, so that is
                    // where .ini is appended.
                    filters[0] += ";*.ini";
                    filters.Add("BMachine files|*.ini");
                }

                if (Permit.Boost)
                {
                    // Boost replaces the whole list with a shorter one, so the earlier changes to
                    // the list are discarded.
                    filters.Clear();
                    filters.Add("All files | *.dxf;*.fx;*.fxjob;*.fxlyt;*.fxsheet;*.fxdiag;*.fxjobdiag;*.fxlytdiag;*.ftrep;*.geo;*.wzg;*.geox;*.tso;*.sat;*.ipt;*.sldprt;*.igs;*.iges;*.stp;*.step;*.x_t;*.par;*.prt");
                    filters.AddM(
                        "ACIS files|*.sat",
                        "Autodesk Inventor files|*.ipt",
                        "DXF files|*.dxf",
                        "Flux Native files|*.fx;*.fxjob;*.fxlyt;*.fxsheet;*.fxdiag;*.fxjobdiag;*.fxlytdiag",
                        "IGES files|*.igs;*.iges",
                        "Parasolid files|*.x_t",
                        "Report templates|*.ftrep",
                        "Pro/E files|*.prt",
                        "Solidworks files|*.sldprt",
                        "Solid Edge files|*.par;",
                        "STEP files|*.stp;*.step",
                        "Valdano GEO files|*.geo;*.wzg;*.geox",
                        "TSO Batch files|*.tso");
                }

                var fd = new FileDialog(FileDialog.Mode.Open, FileDialog.EPath.Sample)
                {
                    RenderThumbnail = OpenFileThumbnails.Render,
                    Filters = filters.ToArray(),
                    FilterIndex = mnDefaultFilter,
                    MultiSelect = true,
                };

                if (fd.Run(this))
                {
                    mnDefaultFilter = fd.FilterIndex;

                    // For example, 990 editors open plus 11 selected files is 1001, which is
                    // refused with message 1058.
                    if (fd.FileNames.Count + mEditors.Count > 1000)
                        FX.Out(EOut.Error, 1058);
                    else
                    {
                        // Files are sorted ignoring case, so they open in alphabetical order.
                        fd.FileNames.Sort(StringComparer.OrdinalIgnoreCase);
                        using (new Hourglass())
                        {
                            if (fd.FileNames.Count > 5)
                            {
                                var timer = Stopwatch.StartNew();

                                var parts = new List<Part>();
                                // OpenForEditing gets the parts list here. The non-null parts then
                                // become editors added in a single AddEditors call.
                                fd.FileNames.ForEach(f => ALib.OpenForEditing(f, true, parts));
                                var editors = parts.NonNull().Select(p => new PartEditor(p)).ToList();
                                It.AddEditors(editors);

                                timer.Stop();
                                FX.Out(EOut.Normal, 625, parts.Count, timer.Elapsed.TotalSeconds.ToString("F1"));

                                // Files that produced no part are reported. For example, 8 chosen
                                // and 6 parts gives 2.
                                var notLoaded = fd.FileNames.Count - parts.Count;
                                if (notLoaded > 0)
                                    FX.Out(EOut.Diag, 1088.XL(notLoaded));
                            }
                            else foreach (string str in fd.FileNames)
                                {
                                    bool opened = ALib.OpenForEditing(str, true);		// File.Exists(str) verified by OpenForEditing
                                    // These file types count as opened even when OpenForEditing
                                    // returns false, so no not-opened message is shown for them.
                                    if (str.EndsWithIC(".tso") || str.EndsWithIC(".fxjob") || str.EndsWithIC(".fxlyt") || str.EndsWithIC("bmachine.ini") || (Permit.Viewer && str.EndsWithIC(".fx")))
                                        opened = true;

                                    if (!opened)
                                        FX.Out(EOut.Diag, 621.XL(str));
                                }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Clears the stored converter path and asks for a new one. The new path is kept only if it
        /// names an existing file. Settings are saved in every case before the result is reported.
        /// </summary>
        [CmdSink("cmd:ConnectExternal")]
        static void CmdConnectExternal()
        {
            bool bSuccess = false;
            FX.IO.TeighaPath = null;

            string strFilename = FX.GetTeighaPath();
            if (strFilename != null)
            {
                if (!strFilename.IsFile())
                    FX.Out(EOut.Diag, 3516);
                else
                {
                    FX.IO.TeighaPath = strFilename;
                    bSuccess = true;
                }
            }
            FX.SaveSettings();

            if (bSuccess)
                FX.Out(EOut.Normal, 3517);
            else
                FX.Out(EOut.Diag, 384);
        }

        /// <summary>
        /// Opens a mirrored copy of the current part. For a Boost part the original editor is
        /// closed first, with its response cleared and BoostSession false during the close, so
        /// closing the last editor does not close the window.
        /// </summary>
        [CmdSink("cmd:Mirror")]
        void CmdMirror()
        {
            PartEditor editor = PartEditor.Current;
            if (editor is null)
                return;

            var part = editor.Part;
            bool boost = !part.Info.BoostResp.IsBlank();

            // For isolated surface model, mirror only the surface (DG-161110-01141)
            var mirrored = part.Mirrored(editor.Skin == EPartView.Surface | boost);		// Should replace with EPartView.Surface after TofuSurface quit providing surface model

            if (boost)		// Shadow editor before mirror
            {
                part.Info.BoostResp = null;
                FX.BoostSession = false;
                CloseEditor(null, false);
                FX.BoostSession = true;
            }
            Hub.Edit(mirrored);
        }

        /// <summary>
        /// Available only while some document is open.
        /// </summary>
        [CmdSink("cmd:FileClose")]
        bool CmdClose(bool execute)
        {
            if (mEditors.Count == 0) return false;
            if (execute)
                CloseEditor();
            return true;
        }

        [CmdSink("cmd:FileExit")]
        public void CmdExit()
        {
            if (CanClose())
                Close();
        }
        /// <summary>
        /// With modified documents, asks once. Yes saves each one, falling back to SaveAs, and a
        /// failed save or cancelled SaveAs aborts. No closes without saving. The OutputDisabled
        /// debug flag skips the prompt.
        /// </summary>
        bool CanClose()
        {
            var mod = mEditors.Where(a => a.Modified).ToList();
            if (mod.Count == 0 || Debug.GetBool(EDbg.OutputDisabled))
                return true;

            // The message depends on whether every modified document is a part, and is followed by
            // one bullet line per document name.
            string strMsg = mod.All(a => a is PartEditor) ? 1063.XL() : 6287.XL();
            strMsg += "\n\n" + mod.Select(a => "• " + a.DocName).ToCSV("\n");
            MsgBox.EResult nRes = MsgBox.Display(MsgBox.EStyle.YesNoCancel, 835.XL(), strMsg, null);
            switch (nRes)
            {
                case MsgBox.EResult.Yes:
                    foreach (var doc in mod)
                        if (!doc.Save() && doc.SaveAs() is null)
                            return false;
                    break;

                case MsgBox.EResult.Cancel:
                    return false;
            }
            return true;
        }

        [CmdSink("cmd:New2DPart")]
        static void CmdNew2D() =>
            Hub.Edit(new Part { Dwg = new Drawing2(), Info = { Unit = FX.DefaultUnit } });

        /// <summary>
        /// A new job needs at least one cut machine. Without one, a diagnostic is shown whose
        /// action opens the machine database.
        /// </summary>
        [CmdSink("cmd:NewJob")]
        static void CmdNewPlan()
        {
            if (MCIndex.AnyCut)
                using (new CmdBarMode(ECmd.NewJob))
                    new NewJobDlg(null).Run();
            else
            {
                FX.Out(EOut.Diag, 6416.XL(), new Action(() => Hub.RunDialog(EDlg.MachineDB, null)));
            }
        }

		[CmdSink("cmd:NewReport")]
		static void CmdNewReport()
		{
			ALib.OpenForEditing(new Report(new Dictionary<string, object>()));
		}


		[CmdSink("cmd:NewTSO")]
        static void CmdNewTSOBatch() => Hub.Edit(new TSOBatch());

        [CmdSink("cmd:ImportBGripper")]
        void ImportVacuumGrippers() => BGripperImportDlg.Run();

        [CmdSink("cmd:ImportBCup")]
        void ImportSuctionCups() => BCupImportDlg.Run();

        [CmdSink("cmd:ImportBComponent")]
        void ImportBComponent() => BFloorComponentGlob.ImportFurniture();

        /// <summary>
        /// An import error is reported as an error. On success the separator name is shown. When
        /// both are null, nothing is shown.
        /// </summary>
        [CmdSink("cmd:ImportBSeparator")]
        void ImportBSeparator()
        {
            var (sep, err) = BSeparator.ImportFromDWG(null);
            if (err != null)
            {
                FX.Out(EOut.Error, err);
                return;
            }
            if (sep != null)
                FX.Out(EOut.Diag, 4940.XL(sep.Name));
        }

        [CmdSink("cmd:ImportBTool")]
        void ImportBendToolsArv()
        {
            if (FX.GetOpenFilenames(this, FileDialog.EPath.BToolArv, out var strs))
            {
                BToolArvDlg.Run(strs);
                DocumentTab.It.BendToolsChanged();
            }
        }

		/// <summary>
		/// Available only in diagnostic mode, where it imports the machine from the current part's
		/// file.
		/// </summary>
		[CmdSink("cmd:ImportMC")]
		bool ImportMCFromFXDiag(bool execute)
		{
			if (!FX.Diagnostic)
				return false;

			if (execute)
			{
				DiagnosticMode.ImportMC(PartEditor.Current.Part.Info.FileName);
			}

			return true;
		}


		/// <summary>
		/// Save falls back to SaveAs when Save returns false. Only a path returned by SaveAs is
		/// added to the recent files. A current part that cannot be saved makes the command report
		/// unavailable when executed.
		/// </summary>
		[CmdSink("cmd:FileSave")]
        bool CmdSave(bool execute)
        {
            if (mCurrentDoc is null)
                return false;

            if (execute)
            {
                if (Part.Current != null && Part.Current.Info.CannotSave)
                    return false;

                if (!mCurrentDoc.Save())
                {
                    string str = mCurrentDoc.SaveAs();

                    if (str != null)
                        ALib.AddRecentFile(str);
                }
            }
            return true;
        }

        [CmdSink("cmd:FileSaveAs")]
        bool CmdSaveAs(bool execute)
        {
            if (mCurrentDoc is null)
                return false;

            if (execute)
            {
                if (Part.Current != null && Part.Current.Info.CannotSave)
                    return false;

                string str = mCurrentDoc.SaveAs();

                if (str != null)
                    ALib.AddRecentFile(str);
            }
            return true;
        }

        /// <summary>
        /// Available for a part with bend technology outside diagnostic mode. The suggested name is
        /// "mc" followed by the machine id.
        /// </summary>
        [CmdSink("cmd:MCConfigExport")]
        bool CmdExportMCConfig(bool execute)
        {
            var tech = PartEditor.Current?.Part.BendTech;
            if (tech is null || FX.Diagnostic)
                return false;

            if (execute)
            {
                var machine = tech.BMachine;
                var fd = new FileDialog(FileDialog.Mode.Save, FileDialog.EPath.KB40Pallet)
                {
                    FileName = "mc" + machine.Id + ".fxmcconfig",
                    Filters = new string[] { "Machine Configuration|*.fxmcconfig" },
                };
                if (fd.Run(this))
                    machine.ExportConfig(fd.FileName);
            }
            return true;
        }

		/// <summary>
		/// Writes the part in the TestData subset and, beside it, a text file with the same name
		/// and a .txt extension holding the bend dump.
		/// </summary>
		[CmdSink("cmd:TestDataExport")]
		bool CmdExportTestData(bool execute)
		{
			if (PartEditor.Current is not PartEditor editor)    
                return false;
			if(editor.Part.BendTech == null && editor.Part.FoldTech == null)
				return false;
            if (execute == false)  
				return true;

			var part = editor.Part;
			if(part.Info.CannotSave)  
				return false;

			if (FX.GetSaveFilename(this, FileDialog.EPath.TData, out var name, part.Info.Name))
			{
				using (var stm = new FileStream(name, FileMode.Create))
					part.SaveFX(stm, ESaveFX.TestData);			// Need subset to load setup only.

				using (var writer = new StreamWriter(Path.ChangeExtension(name, ".txt")))
					part.BendTech?.Dump(writer);
			}
			FX.Out(EOut.Normal, 1097, name);

			return true;
		}


		/// <summary>
		/// NC export is allowed only in Surface or FoldModel view. Fold writes XML built by
		/// FoldCodeGenerator. Bend uses the machine's NC extension, and for example root "bracket"
		/// with "DLD" becomes "prd.bracket.DLD".
		/// </summary>
		[CmdSink("cmd:NCExport")]
		bool CmdExportNC(bool execute)
		{
			if (PartEditor.Current is not PartEditor editor)    // From part editor.
                return false;

			if (editor.Skin != EPartView.Surface && editor.Skin != EPartView.FoldModel)
				return false;

			if (execute == false)                               // Early out to enable UI.
				return true;

			var part = editor.Part;
			if (part.Info.CannotSave)  
				return false;

			bool fold = editor.Skin == EPartView.FoldModel;
			// The machine of the chosen technology must allow NC output, or message 1074 is shown.
			if (!(fold ? part.FoldTech.FMachine.IsNCAllowed : part.BendTech.BMachine.IsNCAllowed))
			{
				FX.Out(EOut.Error, 1074);
				return false;
			}

			var ePath = fold ? FileDialog.EPath.FoldNC : FileDialog.EPath.BendNC;
			string strNCExt = fold ? "xml" : part.BendTech.BMachine.NCExtension;
			string filename = part.Info.RootFileName + "." + strNCExt;
			if (strNCExt.EqualsIC("DLD"))		// The batch command needs the "prd." prefix.
				filename = "prd." + filename;

			var fd = new FileDialog(FileDialog.Mode.Save, ePath)
			{
				FileName = filename,
				Filters = new string[] { "NC code|*." + strNCExt }
			};
			// A cancelled dialog still reports the command as available.
			if (!fd.Run(this))
                return true;

            if (fold)
            {
                var doc = new FoldCodeGenerator(part.FoldTech).Generate();
				doc.Save(fd.FileName);
            }
            else
            {
	            ProgOutput.GenBendCode(part, fd.FileName);
	            OEMDemoOption.BumpNCCounter();
			}
			return true;
		}


		/// <summary>
		/// Writes setup sheets from Surface view. The HTML filter is offered only outside shop
		/// floor, and the PDF entry is preselected when the report format is PDF.
		/// </summary>
		[CmdSink("cmd:SetupExport")]
		bool CmdExportSetup(bool execute)
		{
			if (PartEditor.Current is not PartEditor editor)    // From part editor.
                return false;
			if (editor.Skin != EPartView.Surface)
				return false;
			if (execute == false)                               // Early out to enable UI.
				return true;
			var part = editor.Part;
			var tech = part.BendTech;
			var settings = tech.Settings.Outputs;
			if (part.Info.CannotSave)  
				return false;

			bool pdfOn = settings.BendRepFormat == Sheaf.ERepFormat.PDF;
			var fd = new FileDialog(FileDialog.Mode.Save, FileDialog.EPath.BendSetupSheet) { FileName = part.Info.RootFileName + (pdfOn ? ".pdf" : ".html") };
			var filters = new List<string>();
			filters.Add("HTML setup sheet|*.html", !Permit.ShopFloor);
			filters.Add("PDF setup sheet|*.pdf");
			fd.Filters = filters.ToArray();
			fd.FilterIndex = pdfOn ? 1 : 0;

			if (!fd.Run(this))
				return true;

			int n = tech.NCCount;
			// One report per NC program when there are several, otherwise one report with -1. For
			// example, NCCount 3 calls with 0, 1, 2, and NCCount 0 calls once with -1.
			for (int i = 0; i < Math.Max(n, 1); i++)
			{
				// The format follows the extension of the chosen name, and the base path without
				// extension is passed on.
				var fmt = Path.GetExtension(fd.FileName).EqualsIC(".PDF") ? Sheaf.ERepFormat.PDF : Sheaf.ERepFormat.HTML;
				ProgOutput.GenBendReport(part, n <= 1 ? -1 : i, Path.ChangeExtension(fd.FileName, null), fmt);
			}
			return true;
		}


		/// <summary>
		/// Same file as the test-data export, without the text dump.
		/// </summary>
		[CmdSink("cmd:FXDiagExport")]
		bool CmdExportFXDiag(bool execute)
		{
			if (PartEditor.Current is not PartEditor editor)    // From part editor.
                return false;
			if(editor.Part.BendTech == null && editor.Part.FoldTech == null)
				return false;
            if (execute == false)                               // Early out to enable UI.
                return true;

			var part = editor.Part;
			if(part.Info.CannotSave)  
				return false;

			if(FX.GetSaveFilename(this, FileDialog.EPath.TData, out var name, part.Info.Name))
			{
				using (var stm = new FileStream(name, FileMode.Create))     
					part.SaveFX(stm, ESaveFX.TestData);
			}
			FX.Out(EOut.Normal, 1097, name);

			return true;
		}

		/// <summary>
		/// Makes sure a flat drawing exists: a surface-only part is sheet-metalized, sequencing
		/// stops, and a model without a drawing is unfolded. With no drawing after that, the
		/// command is unavailable.
		/// </summary>
		[CmdSink("cmd:FlatExport")]
        bool CmdExportFlat(bool execute)
        {
            if (PartEditor.Current is not PartEditor editor)  // From part editor.
                return false;
            var part = editor.Part;
            if (execute == false)							// Early out to enable UI.
                return true;

            if (part.Model == null && part.Dwg == null && part.SurfaceModel != null)
                part.DoSheetMetalize(EDoFlags.None);

            part.BendTech?.StopSequencing();
            if (part.Model != null && part.Dwg == null)
                part.DoUnfold(EDoFlags.None);

            var geo = part.Dwg;
            if (geo == null) return false;

            var filterList = new List<string> { "GEO files|*.geo", "DXF files|*.dxf" };
            if (!Permit.Valdano) filterList.Add("PDG files|*.pdg");

            var fd = new FileDialog(FileDialog.Mode.Save, FileDialog.EPath.FlatFile)
            {
                Filters = filterList.ToArray(),
            };
            var format = FX.IO.FlatFormat;
            // The stored format's numeric value minus one picks the filter, so value 1 selects the
            // first entry.
            fd.FilterIndex = (int)format - 1;
            if (!part.Info.Name.IsBlank())
                fd.FileName = FX.SanitizeFilename(part.Info.Name + "." + format.ToString().ToLower());

            if (fd.Run(this))
            {
                var info = editor.Part.Info;
                editor.Part.GetInfo(out Dictionary<string, object> dic);
                // The writer is chosen by the extension in the chosen file name, not by the filter
                // index.
                var ext = Path.GetExtension(fd.FileName)?.ToLower();
                switch (ext)
                {
                    case ".dxf":
                        DXFWriter.Save(geo, fd.FileName, info.Unit, dic);
                        break;

                    case ".geo":
                        GEOWriter.Save(geo, fd.FileName, dic);
                        break;

                    case ".pdg":
                        FX.SaveToPDG(part, fd.FileName, dic, false);
                        break;

                    default:
                        FX.Out(EOut.Error, 621, ext);
                        break;
                }
                return true;
            }

            return true;
        }

        [CmdSink("cmd:CreateJobfromOpenFiles")]
        bool CmdCreateJobfromOpenFiles(bool execute)
        {
            // This query is lazy. Count() and the later foreach each run it again, so DoUnfold can
            // run for a part on each pass.
            var editors = PartEditors.Where(a => a.Part.Dwg != null || a.Part.Model != null && a.Part.DoUnfold(EDoFlags.None) == EResult.OK);
            if (editors.Count() == 0)
                return false;
            if (execute)
            {
                if (MCIndex.AnyCut)			// Don't allow when there is no cut machine.
                {
                    var fd = new FileDialog(FileDialog.Mode.Save, FileDialog.EPath.FXJob)
                    {
                        Filters = new string[] { "Flux nest job|*.fxjob" },
                    };

                    // Run file dialog for *.fxjob
                    if (!fd.Run(this))
                        return true;

                    // Create new job.
                    var cfg = new CutConfig(FX.Env.RecentMatl, FX.Env.RecentThickness, CutMachine.Default, Sheaf.EFilm.None, Sheaf.ETreatment.None);
                    var job = new NestJob("", cfg);
                    var sheet = cfg.Settings.Layout.Sheet;
                    // The job gets one sheet from the cut configuration's layout, with priority 1
                    // and quantity 100.
                    job.Sheets.Add(new NestSheet { Size = sheet.SheetSize, Margin = sheet.SheetMargin, Priority = 1, Qty = 100 });
                    List<string> files = new List<string>();
                    foreach (var editor in editors)
                    {
                        var part = editor.Part;
                        PartInfo info = part.Info;
                        string path = info.FileName;
                        // Parts that were never saved are written next to the job file as their
                        // name plus ".fx", so the job can refer to a path.
                        if (path.IsBlank())
                        {
                            path = Path.Combine(Path.GetDirectoryName(fd.FileName), info.Name + ".fx");
                            part.SaveFX(path);
                        }
                        files.Add(path);
                    }

                    Hub.Edit(job);

                    // Parts are added one tick later, after Hub.Edit has opened the job. If no
                    // JobBar exists by then, nothing is added and the job is not saved.
                    BA.After(1, () =>
                    {
                        if (JobBar.It is null)
                            return;
                        JobBar.It.AddParts(files, true);

                        job.Filename = fd.FileName;
                        job.SaveFX(ESaveFX.Default);
                    });
                }
                else
                {
                    FX.Out(EOut.Diag, 6416.XL(), new Action(() => Hub.RunDialog(EDlg.MachineDB, null)));
                }
            }

            return true;
        }


        [CmdSink("cmd:DeselectAll")]
        static bool CmdDeselectAll(bool execute)
        {
            if (BHub.Selection is null)
                return false;

            if (execute)
            {
                BHub.ClearSelection();
                Glob.Current = null;
                Glob.ToolTipSrc = null;
            }

            return true;
        }

        /// <summary>
        /// Runs on edit-menu visibility changes. It updates the open-menu count and shows the undo
        /// and redo descriptions trimmed to 40 characters.
        /// </summary>
        void OnUpdateEditMenu(object sender, DependencyPropertyChangedEventArgs e)
        {
            OnMenuVisible(sender, e);
            menuUndo.Header = 825.XL() + " " + Undo.UndoDescription.TrimWithEllipsis(40);
            menuRedo.Header = 826.XL() + " " + Undo.RedoDescription.TrimWithEllipsis(40);
        }

        [CmdSink("cmd:Undo")]
        bool CmdUndo(bool execute)
        {
            // Undo is unavailable while a glob is active or nothing has been recorded.
            if (Glob.Current != null || Undo.UndoDescription == null)
                return false;
            if (execute)
                Undo.DoUndo();
            return true;
        }
        [CmdSink("cmd:Redo")]
        bool CmdRedo(bool execute)
        {
            if (Glob.Current != null || Undo.RedoDescription == null)
                return false;
            if (execute)
                Undo.DoRedo();
            return true;
        }

        [CmdSink("cmd:SelectAll")]
        bool CmdSelectAll(bool execute) => mCurrentDoc?.HandleEditCmd(EEditCmd.SelectAll, execute) == true;
        [CmdSink("cmd:Cut")]
        bool CmdCut(bool execute) => mCurrentDoc?.HandleEditCmd(EEditCmd.Cut, execute) == true;
        [CmdSink("cmd:Copy")]
        bool CmdCopy(bool execute) => mCurrentDoc?.HandleEditCmd(EEditCmd.Copy, execute) == true;
        [CmdSink("cmd:Paste")]
        bool CmdPaste(bool execute) => mCurrentDoc?.HandleEditCmd(EEditCmd.Paste, execute) == true;

        [CmdSink("cmd:NextWindow")]
        bool CmdNextWindow(bool execute)
        {
            // Needs at least two tabs. Moving forward wraps, so with 3 editors index 2 goes to 0.
            if (mEditors.Count < 2)
                return false;
            Glob.ToolTipSrc = null;
            if (execute)
                mDocTab.SelectedIndex = (mDocTab.SelectedIndex + 1) % mEditors.Count;
            return true;
        }
        void PrevWindow()
        {
            if (mEditors.Count < 2)
                return;
            Glob.ToolTipSrc = null;
            // Count is added before the modulo so index 0 goes to the last tab, for example 0
            // becomes 2 with 3 editors.
            mDocTab.SelectedIndex = (mDocTab.SelectedIndex + mEditors.Count - 1) % mEditors.Count;
        }

        /// <summary>
        /// Closes every document after CanClose. The selected editor is deactivated and the
        /// selection cleared before all editors are notified and the list emptied.
        /// </summary>
        [CmdSink("cmd:CloseAllWindows")]
        public bool CloseAllWindows(bool execute)
        {
            if (mEditors.Count == 0)
                return false;

            if (execute)
            {
                if (!CanClose()) return false;

                Lux.UIScene = null;

                int n = mDocTab.SelectedIndex;
                if (n >= 0 && n < mEditors.Count)
                    mEditors[n].Activate(false);

                mDocTab.SelectedIndex = -1;

                mEditors.ForEach(a => a.Closed());
                mEditors.Clear();
                CmdBar.SetDefaultCmds();

                TSOBatchDlg.Shutdown();
            }
            return true;
        }

        [CmdSink("cmd:NextScreen")]
        bool CmdNextScreen(bool execute)
        {
            var screens = Screen.AllScreens;
            if (screens.Length <= 1)
                return false;
            if (execute)
            {
                // The animation is cut short before switching, so its targets do not refer to the
                // old screen.
                PreemptAnimations();
                int i = (mScreenNo + 1) % screens.Length;
                SetScreen(i);
            }
            return true;
        }

        [CmdSinkAttribute(new string[] { "cmd:ShowMessageHistory" })]
        void CmdShowMessages()
        {
            // The history goes to a temporary text file that is then opened. The greeting is
            // printed first when the history is empty, so the file has content.
            var file = Path.GetTempPath() + "fxmsgs.txt";
            if (MConsole.IsHistoryEmpty)        // Show the greeting if there's no history
            {
                FX.Out(EOut.Normal, 257, FX.AppName);
            }
            MConsole.DumpHistory(file);
            FX.EditDoc(file);
        }

        /// <summary>
        /// Recomputes both bounds for screen n. Resetting mMaximized to -1 and assigning the old
        /// state again makes the Maximized setter apply the new bounds even though the state did
        /// not change.
        /// </summary>
        public void SetScreen(int n)
        {
            mScreenNo = n;
            if (n < 0 || n >= Screen.AllScreens.Length)
                return;

            var screen = Screen.AllScreens[n];

            float scale = BA.DPIScale;
            System.Drawing.Rectangle r = screen.WorkingArea;

            mRCRestore = new Bound2(r.Left / scale, r.Bottom / scale, r.Right / scale, r.Top / scale);
            r = screen.Bounds;
            mRCMaximize = new Bound2(r.Left / scale, r.Bottom / scale, r.Right / scale, r.Top / scale);
            BA.RCMain = mRCRestore;
            bool max = Maximized;
            mMaximized = -1;
            Maximized = max;

            ModeBar.It.SetWindowPos();
            GlobHost.SetWindowPos();
        }

        [CmdSink("cmd:ViewOrientation")]
        static bool ViewOrientation(bool execute)
        {
            // Offered only for a 3D projection. A picked view sets a fixed angle pair around the
            // current rotation centre, and a cancelled or unlisted pick changes nothing.
            if (Lux.UIScene?.Is3DProjection != true)
                return false;
            if (execute)
            {
                var tag = UI.PickOne(true, EGTag.View3DLeft, EGTag.View3DRight, EGTag.View3DBack, EGTag.View3DFront, EGTag.View3DTop,
                    EGTag.ViewISONE, EGTag.ViewISOSE, EGTag.ViewISOSW, EGTag.ViewISONW);
                int a, b;
                switch (tag)
                {
                    case EGTag.View3DLeft: (a, b) = (-90, 0); break;
                    case EGTag.View3DFront: (a, b) = (-90, 90); break;
                    case EGTag.View3DRight: (a, b) = (-90, -90); break;
                    case EGTag.View3DBack: (a, b) = (-90, 180); break;
                    case EGTag.View3DTop: (a, b) = (0, 0); break;
                    case EGTag.ViewISONE: (a, b) = (-60, 45); break;
                    case EGTag.ViewISOSE: (a, b) = (-60, -45); break;
                    case EGTag.ViewISOSW: (a, b) = (-60, -135); break;
                    case EGTag.ViewISONW: (a, b) = (-60, 135); break;
                    default: return true;
                }
                Lux.UIScene.SetViewpoint(new Viewpoint(a, b), Lux.UIScene.RotationCenter);
            }
            return true;
        }

        /// <summary>
        /// Zooms the first current editor among part, KB40 and job editors. It is unavailable when
        /// none is current.
        /// </summary>
        [CmdSink("cmd:ZoomExtents")]
        static bool ZoomExtents(bool execute)
        {
            var partEd = PartEditor.Current;
            if (partEd != null)
            {
                if (execute)
                    partEd.Agent.ZoomExtents(0.2);
                return true;
            }
            var kbEd = KB40Editor.Current;
            if (kbEd != null)
            {
                if (execute)
                    kbEd.ZoomExtents();
                return true;
            }
            var jEd = JobEditor.Current;
            if (jEd != null)
            {
                if (execute)
                    Lux.UIScene?.ZoomExtents(0.2);
                return true;
            }
            return false;
        }

        [CmdSink("cmd:HelpAbout")]
        static void HelpAbout() => BA.RunDialog(new AboutBox());

        [CmdSink("cmd:Experimental")]
        static void CmdExperimental() => BA.RunDialog(new EditExperimental());

        /// <summary>
        /// Opens a training page chosen by licence and, for the laser licence, by language.
        /// </summary>
        [CmdSink("cmd:HelpETraining")]
        void CmdETraining()
        {
            if (Permit.ValdanoTZLaser)
            {
                if (FX.Env.Language == ELanguage.DE)
                    FX.EditDoc("http://laser-tutorials.example/DE/Tutorials.html");
                else FX.EditDoc("https://easy-programming.example/course/flux-cut-introduction");
            }
            else FX.EditDoc("https://bend-training.example/de_AT/know-how/biegen/bend-etraining");
        }

        [CmdSink("cmd:HelpSamples")]
        void CmdHelpSamples()
        {
            // Set DirPath
            string strDirPath = Path.Combine(FX.DataDir, "Samples");
            // The SFTouchpoint licence uses a fixed samples folder instead of the data directory.
            // The folder is opened only if it exists.
            if (Permit.SFTouchpoint)
                strDirPath = @"C:\Flux\Samples";
            if (Directory.Exists(strDirPath))
                FX.EditDoc(strDirPath);
        }

        [CmdSink("cmd:ValdanoAnalytics")]
        static void CmdAboutAnalytics()
        {
            // Set file name
            string strLocale = FX.Env.Language == ELanguage.DE ? "DE" : "EN";
            string strFName = BA.GetLocalFile($@"..\Documents\{strLocale}_ValdanoAnalytics.pdf");

            // Open pdf file
            if (strFName.IsFile())
                FX.EditDoc(strFName);
            else
                FX.Out(EOut.Diag, "File not found: {0}", strFName);
        }

        [CmdSink("cmd:UpdateAegisLock")]
        static void CmdUpdateAegis()
        {
            Permit.ShowAegisLicense(false);
        }
		[CmdSink("cmd:DumpCounters")]
		static void DumpCounters()
		{
			// Writes one "key = value" line per counter and opens the file. Holding Shift resets
			// the counters afterwards.
			var filename = FX.TmpTxtFile;
			File.WriteAllLines(filename, Debug.Counters.Select(a => $"{a.Key} = {a.Value}"));
			FX.EditDoc(filename);
			if (UI.ShiftPressed)
				Debug.ResetCounters();
		}

		[CmdSink("cmd:ShowCapturedCollision")]
		static void ShowCapturedCollision()
		{
			var list = Collider.CapturedCollisions;
			// Shows the latest captured collision model as a new part and takes it off the list.
			if (list is not null && list.Count > 0)
			{
				var model = list.RemoveLast();
				Hub.Edit(new Part { Model = model });
			}
		}

        [CmdSink("cmd:DumpPropHandlers")]
        static void DumpPropChanged()
        {
            BA.DumpPropChangedHandlers(UI.ShiftPressed);
        }

        [CmdSinkAttribute(new string[] { "cmd:OpenInGarriLio" })]
        static void OpenInGarriLio()
        {
            // Saves the current flat drawing as a millimetre DXF temp file and starts an external
            // program with it.
            var geo = PartEditor.Current?.Part.Dwg;
            if (geo != null)
            {
				DXFWriter.Save(geo, FX.TmpDXFFile, EUnit.MM, null);
                Process.Start("garrilio.exe", FX.TmpDXFFile);
            }
        }

		[CmdSink("cmd:ToggleCrashModel")]
		void ToggleCrashModel()
		{
			// Switching the view away and back forces the current view to rebuild with the new
			// crash setting. Each branch ends on the view it began with, so the later checks do
			// not fire again.
			Debug.ShowBendCrash = !Debug.ShowBendCrash;
			var editor = PartEditor.Current;
			if (editor != null && editor.Skin == EPartView.Surface)
			{
				editor.Skin = EPartView.Model;
				editor.Skin = EPartView.Surface;
			}
			if (editor != null && editor.Skin == EPartView.FoldModel)
			{
				editor.Skin = EPartView.Model;
				editor.Skin = EPartView.FoldModel;
			}
			if (editor != null && editor.Skin == EPartView.Model)
			{
				editor.Skin = EPartView.Geo;
				editor.Skin = EPartView.Model;
			}
			FX.Out(EOut.Debug, "ShowBendCrash = {0}", Debug.ShowBendCrash);
		}

		[CmdSink("cmd:ScriptConsole")]
		void ScriptConsole()
		{
			// Starts the script engine on a background thread named Scripting, and only the first
			// time.
			if (!mScriptConsoleOn)
			{
				mScriptConsoleOn = true;
				new Thread(() =>
					new FluxScriptEngine(null, App.APIRawBytes).Run()) { Name = "Scripting", IsBackground = true }
						.Start();
			}
		}

		[CmdSink("cmd:DebugTestHook")]
		void DebugTestHook()
        {
        }
    }
}
