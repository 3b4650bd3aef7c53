/*
 * Entry point of the engine process. With no arguments it runs ProcessAll, which works through
 * every pending document in the import, bend-tooling, cut-tooling and nesting stages. With -SAVEFX
 * it loads a part file and saves it as FX; any other arguments go to Program.Run. The static
 * constructor sets invariant culture and file logging of unhandled exceptions before Main runs.
 */
global using System; global using System.Collections.Generic; 
global using System.Linq;
global using Dradetor; global using Dradetor.Net; global using Dradetor.API;
global using static Dradetor.PX;
using System.Threading;
using System.Globalization;

namespace Dradetor.Engine;

internal class App {
  [STAThread] private static void Main(string[] args) { 
    try {
      if (args.IsBlank()) ProcessAll();
      else if ((args.FirstOrDefault() ?? "").ToUpper() == "-SAVEFX") {
        FX.Init();
        var fx = args.Skip(1).FirstOrDefault();
        var part = Flux.API.Part.Load(fx);
        if (part != null) { 
          var outf = args.Skip(2).FirstOrDefault();
          if (outf.IsBlank()) outf = fx.ChangePathExtn("fx");
          part.SaveFX(outf!, Flux.API.ESaveFX.OccFile);
          Console.WriteLine(outf);
        }
      } else Program.Run(args);
    } catch (Exception e) { Console.WriteLine("Error: " + e.Message); }
  } // Main
  private static void ProcessAll() {
    AgentService.LibInit();
    // Processing stops without a reachable server.
    if (Server.It == null) return;
    Id part;
    // Each pass takes one document in the state and repeats until the query returns 0, so each
    // stage finishes before the next begins.
    while ((part = DB.Query<Id>("SELECT TOP 1 ID FROM Documents WHERE StateID={0} AND ProfileID={1}",
      S.Imported, P.Default)) != 0) {
      Console.WriteLine("Importing part ID: " + part);
      try { PEngine.ImportPart(part); } catch { }
    }
    while ((part = DB.Query<Id>("SELECT TOP 1 ID FROM Documents WHERE StateID={0} AND ProfileID={1}",
      S.BendTooling, P.Default)) != 0) {
      Console.WriteLine("Bend tooling part ID: " + part);
      // DoBending exceptions are not caught here and reach Main's handler, which ends the run.
      PEngine.DoBending(part);
    }
    while ((part = DB.Query<Id>("SELECT TOP 1 ID FROM Documents WHERE StateID={0} AND ProfileID={1}",
      S.CutTooling, P.Default)) != 0) {
      Console.WriteLine("Cut tooling part ID: " + part);
      _ = PEngine.DoBulkCutting(new(EWork.Cutting) { Items = { part } });
    }

    // Passes repeat as long as at least one nesting callback ran in the previous pass.
    while (true) {
      var cancontinue = false;
      Planning.ProcessNestQueue(PX.Settings.Job, (ids, key) => {
        Console.WriteLine("Nesting : " + key);
        PEngine.DoNesting(ids); cancontinue = true;
      }); // Foreach job
      if (!cancontinue) break;
    } // while (true)
  } // ProcessAll
  static App() {
    Lib.Init();
    // Invariant culture on this thread and on threads created later keeps number and date
    // formatting independent of machine settings.
    Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
    CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
    AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
  }
  private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e) {
    if (e.ExceptionObject is Exception x) x.LogToFile();
  }
} // App
