/*
 * Starts an external analytics program, but only if its executable exists at a fixed path. The
 * command line carries the generated NC file path, a configuration file and a fresh instance GUID.
 * The process runs hidden and is not waited on, and any launch exception is only logged to the
 * console.
 */
using System.Diagnostics;
using System;
using BA=Dradetor.BA;  using PX=Dradetor.PX;

namespace Dradetor
{
  /// <summary>Launches the external analytics tool for generated laser code.</summary>
  public class ValdanoAnalytics
  {
    public static string Switch="ValdanoAnalyticsApproval"; 

    public static void LaserCodeGenerated(string ncFilePath)
    { try {
        var prog = @"c:\Program Files\VALDANO\Utils\Iris\Iris.exe";
        var conf = @"c:\Program Files\VALDANO\Utils\Iris\CutLstSelector.json";
        // Let Iris deal with any errors.
        if (prog.IsFile()) System.Diagnostics.Process.Start(
          new ProcessStartInfo(prog,
            $"--analyticsUri http://localhost:12001 --applicationName \"Fennoza\" --applicationVersion {PX.Version} --applicationInstance {Guid.NewGuid()} " +
            $"\"{ncFilePath}\" \"{conf}\"") 
            { WindowStyle=ProcessWindowStyle.Hidden, UseShellExecute=true });
      } catch(Exception e) { BA.Out(EOut.Cons,"Iris launch failed. Error "+e.Message); }

    }

  }

}
