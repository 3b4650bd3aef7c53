/*
 * Helpers over CmdCode; AppNotAvailable relies on declared order, so the four codes
 * ApplicationNotInstalled through ApplicationInstalledButConnectionFailed count as unavailable.
 */
namespace Dradetor.Tools {
   internal static class CmdExtensions {
      public static bool OK(this CmdCode code) => code == CmdCode.Success;
      public static bool AppNotAvailable(this CmdCode cmd) => cmd >= CmdCode.ApplicationNotInstalled && cmd <= CmdCode.ApplicationInstalledButConnectionFailed;
      public static int ToInt(this CmdCode code) => (int)code;
   }
} // Dradetor.Tools
