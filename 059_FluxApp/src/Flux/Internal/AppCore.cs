using Flux.API;
using Flux.App;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using System.Reflection;
using System.IO;
using system = System.Windows.Forms;
using System.Runtime.CompilerServices;

namespace Flux.Internal
{
	internal class AppCore
	{
		private static bool sDisplaying;
		private static Assembly sHoops;

		public AppCore( Application app )
		{
			UI.App = mApp = app;

			FX.Init();
			UI.Init();

			Library.Init( ELib.Gui | ELib.Toolpath | ELib.IO );

			AppDomain.CurrentDomain.AssemblyResolve += HoopsLibResolve;

			// wire commands into Flux App
			FX.AddCmdHandler( WorkflowPanel.HandleCmd );

			// make this application a UI user of library
			BA.FatalMessage = DoTerminateApp;
			Hub.DescribeBToolListFilter = DoDescribeBToolList;
			Hub.RegisterEditor( EditorFactory );
			Hub.RegisterEditor( ExistingEditors );
			Hub.RunDialog = (EDlg e, object p) => ALib.RunDialog( e, p );
			Hub.SetUIUnit = u => UI.Unit = u;
			Hub.GetUIUnit = () => UI.Unit;
			Hub.DisplayMessage = s => MsgBox.Display( MsgBox.EStyle.Info, FX.AppName, s );
			Hub.ClosePartByJobID = DoClosePartByJobID;
			Hub.ConfigureMachine = DoConfigureMachine;
			Hub.TriggerExternal = DoTriggerExternal;

			GatherExternalInfo();
			// Developer builds leave unhandled exceptions uncaught so they reach the debugger.
			if ( !BA.DeveloperMC )
			{
				AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
				mApp.DispatcherUnhandledException += OnUnhandledException;
			}

			mApp.Deactivated += OnDeactivated;
			mApp.Activated += OnActivated;
			mApp.Startup += OnAppStartup;
			mApp.Exit += OnAppExit;
		}
		private void OnAppExit( object sender, ExitEventArgs e )
		{
			if ( !FX.SecondInstance )
			{
				using ( Stream stream = BA.OpenWrite( "recent:pstatic.curl" ) )
				{
					PStaticAttribute.Save( stream );
				}
			}
			if ( Permit.Flavor == EFlavor.TaldelorFM )
			{
				TaldelorLock.It.Release();
			}
		}

		private void PickLanguage()
		{
			// The language dialog can be the first window to close; OnExplicitShutdown stops that
			// close from ending the application before the main window exists.
			mApp.ShutdownMode = ShutdownMode.OnExplicitShutdown;

			PickLanguage dlg = new PickLanguage();
			BA.RunDialog( dlg );

			mApp.ShutdownMode = ShutdownMode.OnMainWindowClose;
		}

		private void OnAppStartup( object sender, StartupEventArgs e )
		{
			// Get command line state here and pass this down to static invoker
			string[] args = Environment.GetCommandLineArgs().Skip( 1 ).ToArray();

			for ( int idx = 0 ; idx < args.Length ; ++idx )
			{
				if ( args[ idx ].IsFile() )
				{
					args[ idx ] = Path.GetFullPath( args[ idx ] );
				}
			}

			CmdProcessor.HandleFXCmd( args, out bool batchRun, out bool oneShot );

			string match = "meta-flux";

			if ( Permit.ValdanoTZLaser )
				match = "tzlaser";
			if ( Permit.BoostTZLaser )
				match = "boostlaser";

			// A second launch hands its arguments to the running copy and marks itself
			// SecondInstance, so its exit handler skips saving pstatic.curl and cannot overwrite
			// the first copy's state.
			if ( UI.IsAlreadyRunning( mApp, match, args, HandleArgs ) )
			{
				FX.SecondInstance = true;
				return;
			}
			if ( args.Contains( "-refreshconfig" ) )
			{
				batchRun = true;
			}

			// if batchRun is true, exit the app after processing commands
			if ( batchRun )
			{
				// Batch runs also set SecondInstance so that shutting down does not write
				// pstatic.curl back to disk.
				FX.SecondInstance = true;
				mApp.Shutdown( -1 );
				return;
			}

			// Ordinal string comparison, so versions compare character by character; for example
			// "4.10" sorts below "4.7.2" because '1' precedes '7'.
			if ( string.CompareOrdinal( FX.NetVersion, "4.7.2" ) < 0 )
			{
				FX.SecondInstance = true;
				MessageBox.Show( "Microsoft .Net Framework 4.7.2 is required.\n" +
					"(Framework " + FX.NetVersion + " is installed).", "Flux", MessageBoxButton.OK, MessageBoxImage.Error );
				mApp.Shutdown( -1 );
				return;
			}

			Permit.Enforce( true );
			var lastDate = DateTime.Now.Date;
			// Compares whole days only, so the licence still works on the day that equals
			// Permit.LastDate and fails from the next day.
			if ( lastDate > Permit.LastDate )
			{
				FX.SecondInstance = true;
				MessageBox.Show( 2617.XL(),//"Your Flux license seems to have expired.\n\nPlease contact your reseller to renew it.", 
					"Flux" );
				mApp.Shutdown( -1 );
				return;
			}


			// If language isn't defined, ask user - this is a pragmatic approach to internationalization
			if ( FX.Env.Language == ELanguage.Unk && !FX.BatchRun )
			{
				if ( Permit.ShopFloor )
				{
					FX.Env.Language = ELanguage.ES;
				}
				else if ( args.Any( a => a.EndsWithIC( ".fxcmd" ) ) )
				{
					FX.Env.Language = ELanguage.EN;
				}
				else
					PickLanguage();
			}

			// Every assembly holding PStatic members must be registered before Load, or their
			// saved values are not restored.
			PStaticAttribute.AddAssembly( GetType().Assembly );
			PStaticAttribute.AddAssembly( typeof( BA ).Assembly );
			PStaticAttribute.AddAssembly( typeof( UI ).Assembly );
			PStaticAttribute.AddAssembly( typeof( Material ).Assembly );

			using ( Stream stream = BA.OpenRead( "recent:pstatic.curl" ) )
			{
				PStaticAttribute.Load( stream );
			}
		}

		private static void OnActivated( object sender, EventArgs e )
		{
			UI.AppActive = true;
		}

		private static void OnDeactivated( object sender, EventArgs e )
		{
			Glob.ToolTipSrc = null;
			UI.AppActive = false;
		}

		// List of command-lines that can be passed to Flux:
		//
		// -refreshconfig:- refresh Flux to reload all config files along folloiwng build over build customization policy
		// -monitor=<0 | 1>:- show Flux on monitor 0 or 1 or any positive integer value
		// -script:- run script file at given path.
		private static void HandleArgs( string[] args )
		{
			// Captured before processing, because -refreshconfig clears it so a refresh does not
			// bring the window to the front.
			bool wasVisible = BA.MainWin?.IsVisible ?? false;

			using ( new Hourglass() )
			{
				FX.CmdLineArgs = args;
				string prev = null;
				foreach ( string arg in args )
				{
					// Anything that is not an option, or is an existing file even if it starts
					// with "-", is opened as a document unless it is the path after "-script";
					// opening is posted so it runs after the current UI work.
					if ( ( !arg.StartsWith( "-" ) || arg.IsFile() ) && prev != "-script" )
					{
						BA.UIPost( () => ALib.OpenForEditing( arg, arg.IsFile() ) );
					}
					else if ( arg.StartsWith( "-monitor=" ) )
					{
						// 9 is the length of "-monitor="; "-monitor=1" yields index 1, and a
						// non-numeric value is ignored.
						if ( int.TryParse( arg.Substring( 9, (arg.Length - 9) ), out int index ) )
						{
							MainWindow.It.SetScreen( index );
						}
					}
					else if ( arg.StartsWith( "-refreshconfig" ) )
					{
						FBoost.RefreshConfig();
						wasVisible = false;
					}
					else if ( arg == "-script" )
					{
						// The script path is the argument after "-script"; if it is absent or not
						// a file, nothing runs.
						var dmy = args.IndexOf( arg );
						if ( args.Length > ( dmy + 1 ) && args[ dmy + 1 ].IsFile() )
						{
							string sc = File.ReadAllText( args[ dmy + 1 ] );

							var engine = new FluxScriptEngine( new NullScriptShell() );
							engine.RunSubmission( sc );
						}
					}
					prev = arg;
				}
			}

			if ( wasVisible )
			{
				if ( BA.MainWin.WindowState == WindowState.Minimized )
				{
					BA.MainWin.WindowState = WindowState.Normal;
				}
				BA.MainWin.Activate();
			}
		}

		private void OnDomainUnhandledException( object sender, UnhandledExceptionEventArgs e )
		{
			ShowException( (Exception)e.ExceptionObject );
		}

		private static void ShowException( Exception e )
		{
			// prevent recursive exceptions
			if ( !sDisplaying )
			{
				sDisplaying = true;
				string stack = Debug.GetStackTrace( e );

				if ( FX.ValdanoAnalyticsOn )
				{
					Flux.ValdanoAnalytics.Exception( e, stack );
				}

				MessageBox.Show( stack, "Flux encountered a problem", MessageBoxButton.OK );
				sDisplaying = false;
			}
		}

		private static void OnUnhandledException( object sender, DispatcherUnhandledExceptionEventArgs e )
		{
			ShowException( e.Exception );
			// Marking the dispatcher exception handled keeps the application running after the
			// report.
			e.Handled = true;
		}

		static AppCore()
		{
			ResBinder.Bind( typeof( Library ) );
		}

		private static Assembly HoopsLibResolve( object sender, ResolveEventArgs args )
		{
			// when running Mc using the Hoops lib, resolve assembly through local dll copy
			string aname = args.Name.ToLower();
			// Only developer builds load Flux.hula64 from the local hoops folder; the assembly is
			// loaded once and cached in sHoops.
			if ( aname.StartsWith( "flux.hula64," ) && BA.DeveloperMC )
			{
				if ( sHoops == null )
					sHoops = Assembly.LoadFrom( BA.GetLocalFile( "hoops\\Flux.hula64.dll" ) );

				return sHoops;
			}
			// Returning null lets normal assembly probing continue.
			return null;
		}

		// describe BToolList filter for renderer
		private string DoDescribeBToolList( BToolList list )
		{
			if ( list.Unfiltered )
				return 1032.XL();//"All";

			return new App.BToolListFilter( list ).GetFilterDesc();
		}

		// confirm if part with job ID has unsaved changes and close. Part does not close in all cases.
		private int DoClosePartByJobID( string job, bool force )
		{
			// if MainWindow doesn't exist we don't care...
			// this can happen during testing and other headless workflows.
			if ( MainWindow.It == null )
				return 0;

			return MainWindow.It.ClosePartByJobID( job, force );
		}

		// pop-up MachineDBDlg
		private bool DoConfigureMachine( string idMC, CancelEventHandler handler )
		{
			MachineDBDlg.Run( idMC, handler );
			return true;
		}

		// check to see if external tools have been defined
		private record ExternalToolInfo( string ExeName );

		private List<ExternalToolInfo> mExtToolInfo;
		private readonly Application mApp;

		/// <summary>
		/// Reads EXE from the Header section of each *.ext file in DataDir\System; entries whose
		/// executable does not exist are skipped, and mExtToolInfo stays null when none are found.
		/// </summary>
		private void GatherExternalInfo()
		{
			string folder = Path.Combine( FX.DataDir, "System" );

			if ( !Directory.Exists( folder ) )
				return;

			string[] extFiles = Directory.GetFiles( folder, "*.ext" );

			if ( extFiles.Length == 0 )
				return;

			mExtToolInfo = new List<ExternalToolInfo>();

			foreach ( string extName in extFiles )
			{
				IniFile ini = new IniFile( extName, "Header" );

				string exeName = ini.GetS( "EXE" );

				if ( !exeName.IsFile() )
					continue;

				mExtToolInfo.Add( new ExternalToolInfo( exeName ) );
			}
		}

		private void DoTriggerExternal( object o, ETrigger trigger )
		{
			if ( mExtToolInfo == null || mExtToolInfo.Count == 0 )
				return;

			// Only ToolpathComplete passes arguments, the trigger name and the quoted part file
			// name; every other trigger runs the tools with an empty command line.
			string cmdLineArgs = trigger == ETrigger.ToolpathComplete ? $"{trigger} \"{( o as Part )?.Info.FileName}\"" : "";

			foreach ( ExternalToolInfo info in mExtToolInfo )
			{
				string exeName = info.ExeName;
				// Checked again at trigger time because the executable may have been removed after
				// start-up.
				if ( !exeName.IsFile() )
					continue;

				int exit;
				foreach ( string msg in FX.RunHiddenCommandLineApp( info.ExeName, cmdLineArgs, out exit ) )
				{
					var (sev, message) = GetSeverityAndMessage( msg );
					FX.Out( sev, "{0}", message );
				}
			}
		}

		static (EOut, string) GetSeverityAndMessage( string line )
		{
			EOut sev = EOut.Debug;

			// A line such as "2:text" uses the digit before the colon as the EOut severity, giving
			// (2, "text"); undefined values, or lines without the prefix, are reported whole at
			// Debug.
			if ( line.Length > 2 && line[ 1 ] == ':' )
			{
				if ( Enum.TryParse( $"{line[ 0 ]}", out sev ) && Enum.IsDefined( sev ) )
					return (sev, line[ 2.. ].Trim());
			}

			return (EOut.Debug, line);
		}

		private void DoTerminateApp( string msg )
		{
			if ( MainWindow.It != null )
			{
				MainWindow.It.Close();
			}

			MessageBox.Show( msg, "Flux Stopped", MessageBoxButton.OK, MessageBoxImage.Error );

			// Exits at once with code -1, without the normal Exit event processing.
			Environment.Exit( -1 );
		}

		/// <summary>
		/// Returns false when there is no valid permit or the object type is not recognised, so the
		/// caller knows nothing was opened.
		/// </summary>
		private static bool EditorFactory( object obj )
		{
			if ( !Permit.Valid )
				return false;

			MainWindow win = MainWindow.It;

			switch ( obj )
			{
				case TSOBatch tsobatch:
					TSOBatchDlg.Run( tsobatch );
					break;
				case Model3 m3: // create new part from Model3
					Part prt = new Part();
					// A model with any thick entity becomes the part's solid model; otherwise it
					// is treated as a surface model.
					if ( m3.Entities.Any( a => a is E3Thick ) )
						prt.Model = m3;
					else
						prt.SurfaceModel = m3;

					win.AddEditor( new PartEditor( prt ) );
					break;
				case Drawing2 d2: // create new part using drawing
					win.AddEditor( new PartEditor( new Part() { Dwg = d2 } ) );
					break;
				case Pline pl: // create new part from Pline
					Drawing2 dwg = new Drawing2();
					dwg.Add( pl );
					win.AddEditor( new PartEditor( new Part() { Dwg = dwg } ) );
					break;
				case Profile p: // create new part from plain profile
					dwg = new Drawing2();
					dwg.Entities.Add( new E2Profile( p ) );
					win.AddEditor( new PartEditor( new Part() { Dwg = dwg } ) );
					break;
				case Part p: // create new editor from existing part (New)
					win.AddEditor( new PartEditor( p ) );
					break;
				case NestJob j: // Create new nest editor for job
					win.AddEditor( new JobEditor( j ) );
					break;
				case Layout l: // create new layout editor for layout
					win.AddEditor( new LayEditor( l ) );
					break;
				case KB40Pallet pallet: // create new KB40 editor for pallet
					win.AddEditor( new KB40Editor( pallet ) );
					break;
				case Forming form: // create new Forming dlg for form
					FormsDlg.Edit( form );
					break;
				case Component c: // create new Forming dlg for form component
					FormsDlg.Edit( c );
					break;
				case Tuple<BendMount, EGTag> mount: // open bend tools dlg for mount
					BToolsDlg.Run( mount.Item1 );
					break;
				default:
					return false;
			}
			return true;
		}

		private static bool ExistingEditors( object ed )
		{
			if ( !Permit.Valid )
				return false;

			MainWindow win = MainWindow.It;

			if ( ed is IFluxDocEditor idoc )
			{
				win.AddEditor( idoc );
				return true;
			}
			return false;
		}
	}
}
