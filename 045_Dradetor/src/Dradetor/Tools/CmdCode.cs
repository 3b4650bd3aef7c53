/*
 * Result codes that Program returns as process exit codes. Values count up from Success at zero,
 * so the member order fixes each number.
 */
namespace Dradetor.Tools
{
    internal enum CmdCode
    {
        _ = -1,
        Success = 0,
        FileDoesNotExist,
        UnsupportedFileType,
        UnsupportedCommand,
        FailedWithUnknownError,
        ApplicationNotInstalled,   // 5
        NoAPILicense,
        UnsupportedAPIVersion,
        ApplicationInstalledButConnectionFailed,
        SessionExpired, // 9
    }
}
