/*
 * Exit codes of the command-line program; ToInt returns a code's declared position, so Success is
 * 0 and Waiting is 1.
 */
namespace Dradetor.Tools;

public enum CmdCode
{
    Success,
    Waiting,
    Interrupted,
    FailedWithUnknownError,
    SetComputeToCommon,
    UnsupportedCommand,
    FailedOpenInputFile,
    FailedOpenOutputFile,
    PartsOut,
    FailedWrite,
    MemoryAllocFailure,
    BadMetafileVersion,
    FileExists,
    InvalidInput,
    BackupError,
    FileDoesNotExist,
    NoPartsSelected,
    InvalidLicense,
}

public static class CmdExtensions
{
    public static int ToInt(this CmdCode code) => (int)code;
}
