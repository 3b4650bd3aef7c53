/*
 * Static hooks for running external NC post-processors, configured from an ini file. The static
 * constructor reads that file once from the data directory and fills credentials, enable flags and
 * tool folders. If the file is missing, the paths stay null and the flags stay false. Each
 * post-process method checks its folder and then runs an executable hidden, passing the NC code.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

#nullable disable
namespace Flux
{
  public class TechnologyAdapter
  {
    public static string AuthenticationCode;
    public static bool UseMagicCut;
    public static bool UseZelos;
    public static bool UseIris;
    public static string IrisPath = string.Empty;
    private static string UserName = (string) null;
    private static string Password = (string) null;
    private static string ZelosPath = (string) null;
    private static string MagicCutPath = (string) null;

    static TechnologyAdapter() => TechnologyAdapter.LoadCredentials();

    public static void PostProcessNCWithMagicCut(string ncCode)
    {
      // Returns silently when the folder or the executable is missing. The exit code is ignored,
      // and the NC code goes in quotes after -e.
      if (!Directory.Exists(TechnologyAdapter.MagicCutPath))
        return;
      string str = Path.Combine(TechnologyAdapter.MagicCutPath, "magiccut.exe");
      if (!File.Exists(str))
        return;
      int result;
      FX.RunHiddenCommandLineApp(str, "-e \"" + ncCode + "\"", out result);
    }

    public static string PostProcessNCWithZelos(string ncCode, out bool success)
    {
      // When no folder is configured, the input comes back unchanged and success is false.
      if (BStringExtensions.IsBlank(TechnologyAdapter.ZelosPath) || !Directory.Exists(TechnologyAdapter.ZelosPath))
      {
        success = false;
        return ncCode;
      }
      string tempPath = Path.GetTempPath();
      // The file names in the temp folder are fixed, so every call reuses the same input and
      // output files.
      string inputPath = Path.Combine(tempPath, "input.lst");
      string outputPath = Path.Combine(tempPath, "output.lst");
      string exePath = Path.Combine(TechnologyAdapter.ZelosPath, "ApplicationFiles\\Zelos.exe");
      string dataPath = Path.Combine(TechnologyAdapter.ZelosPath, "Data");
      File.WriteAllText(inputPath, ncCode);
      // A stale output is deleted so that, after the run, an output file shows this run produced
      // it.
      if (File.Exists(outputPath))
        File.Delete(outputPath);
      int result;
      FX.RunHiddenCommandLineApp(exePath, FormattableString.Invariant(FormattableStringFactory.Create("\"{0}\" -output \"{1}\" -dynamicFolder \"{2}\"", (object) inputPath, (object) outputPath, (object) dataPath)), out result);
      if (File.Exists(outputPath))
      {
        success = true;
        return File.ReadAllText(outputPath);
      }
      // When no output appears, a warning is logged and the original code is returned.
      FX.Out(EOut.Warning, 6179);
      success = false;
      return ncCode;
    }

    private static void LoadCredentials()
    {
      string path = FX.DataDir + "/System/TA.ini";
      if (!BStringExtensions.IsFile(path))
        return;
      IniFile iniFile = new IniFile(path, "Authentication");
      TechnologyAdapter.UserName = iniFile.GetS("UserName", "");
      TechnologyAdapter.Password = iniFile.GetS("Password", "");
      // Credentials come from the Authentication section; the flags and paths below come from
      // Settings.
      iniFile.Section = "Settings";
      // A flag is enabled only when its value is exactly 1.
      TechnologyAdapter.UseZelos = iniFile.GetN("UseZelos", 0) == 1;
      TechnologyAdapter.ZelosPath = iniFile.GetS("ZelosPath", (string) null);
      TechnologyAdapter.UseMagicCut = iniFile.GetN("UseMagicCut", 0) == 1;
      TechnologyAdapter.MagicCutPath = iniFile.GetS("MagicCutPath", (string) null);
      TechnologyAdapter.UseIris = iniFile.GetN("UseIris", 0) == 1;
      TechnologyAdapter.IrisPath = iniFile.GetS("IrisPath", (string) null);
    }
  }
}
