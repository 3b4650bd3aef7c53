using Flux.API;
using Dradetor.API;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

using static Dradetor.PX;

#pragma warning disable SYSLIB1054
using DllImportAttribute = System.Runtime.InteropServices.DllImportAttribute;

namespace Dradetor.API{
/// <summary>The main API class for initializing and starting the GUI.</summary>
public class Lib {

static Application sApp;
static readonly string RootDir;

static Lib() {
  // Missing dependencies are looked up in this directory.
  RootDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
  Resolvers.NameSpace = "Dradetor.API";
  AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
  DoInit();
  void DoInit() { BA.Init(); }
}

static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args) {
  // We assume dependencies are avaliable in same dir as this assembly
  string dllPath = Path.Combine(RootDir, args.Name.Split(',', System.StringSplitOptions.None).FirstOrDefault() + ".dll");
  if(!File.Exists(dllPath)) return null;
  try {
    // Unhooked during the load so that a nested resolve does not call back into this handler;
    // it is always hooked back in the finally block.
    AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
    return Assembly.LoadFrom(dllPath);
  } catch { } finally {
    AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
  }
  return null;
}

/// <summary>
/// Reuses the host's WPF application if there is one; otherwise it creates one that does not shut
/// down when windows close.
/// </summary>
static Application App => sApp ?? (sApp = Application.Current ?? new() { ShutdownMode = ShutdownMode.OnExplicitShutdown });

/// <summary>Initialize the libraries without a window</summary>
public static void Init() => InitLibs();

/// <summary>Initialize using the handle of the host's main window</summary>
public static void Init(nint hWndMain) { mhWin = hWndMain; InitUI(); }

/// <summary>Initialize using a WPF window</summary>
public static void Init(Window win) {
  // Handler for fatal errors, which takes no action.
  Hub.TerminateApp = OnFatalError;
  Hook.ConnectionRestored += OnConnectionRestored;

  InitLibs(win);
  var app = App; UI.App = app;
  if(win is not null && app.MainWindow is null) app.MainWindow = win;
  app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
}

static void InitUI() {
  if(MainWin is not null) return;
  // Hidden owner window kept off screen at Left -25000 and out of the taskbar; it gives the UI a
  // main window inside a host that is not WPF.
  var win = new Window() {
    Title = "DradetorAddin", ShowInTaskbar = false, ShowActivated = false,
    Focusable = false, WindowStyle = WindowStyle.ToolWindow, ResizeMode = ResizeMode.NoResize, Width = 300, Height = 200, Top = 0, Left = -25000
  };
  MainWin = win;
  RCMain = new Rect(0, 0, ScreenWidth, ScreenHeight);

  Init(win);
  win.Show();
  BA.OutPrinter = MConsole.Print;
  App.DispatcherUnhandledException += App_DispatcherUnhandledException;
  SetRootWindow();
}

static nint mhWin;
static void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
  // Marks every dispatcher exception as handled, so the host process keeps running and the message
  // is only logged.
  e.Handled = true; SetRootWindow(); // even if not expected, we try
  BA.Out(EOut.Error, e.Exception.Message);
}

internal static void SetRootWindow() {
  var mw = MainWin;
  // A set Tag marks that the owner has already been attached, so this runs at most once.
  if(mw is null || mw.Tag is not null) return;
  var h = Process.GetCurrentProcess().MainWindowHandle;
  // The process may not have a main window yet; the owner is attached on a later call.
  if(h == IntPtr.Zero) return;
  mw.Tag = new WindowInteropHelper(mw) { Owner = mhWin = h };
}

#pragma warning disable 1591
public static bool SuppressHoops { set => FX.SuppressHoops = value; }

/// <summary>
/// Trailing all-zero components are trimmed, e.g. "24.1.0" becomes "24.1" and "20.0" becomes
/// "20", while "130.10" stays.
/// </summary>
public static string FennozaBuild => System.Text.RegularExpressions.Regex.Replace(BA.FennozaBuild, @"(\.0+)+$", "");

static void OnConnectionRestored() { }

static void InitLibs(Window win = null) {
  PX.Init(false, false, false);
  UI.Init(win);
}

static void OnFatalError(string obj) { }
#pragma warning restore 1591
} // Lib
} // Dradetor.API
