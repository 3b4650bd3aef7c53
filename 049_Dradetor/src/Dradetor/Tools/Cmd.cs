/*
 * Command names accepted as first argument, and the result codes returned as exit values; Success
 * is zero, the unnamed member minus one.
 */
namespace Dradetor.Tools {
   internal enum CmdOp : int {
      Version = 0,
      GetArgs,
      Ping,
      Reset,
      PreImport,
      CodeFinish,
   }
   internal enum CmdCode {
      _ = -1,
      Success = 0,
      FileDoesNotExist,
      UnsupportedFileType,
      UnsupportedCommand,
      FailedWithUnknownError,
      ApplicationNotInstalled,
      NoAPILicense,
      UnsupportedAPIVersion,
      ApplicationInstalledButConnectionFailed,
      SessionExpired,
   }
} // Dradetor.Tools
