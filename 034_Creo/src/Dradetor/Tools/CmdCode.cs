// ReSharper disable InconsistentNaming

namespace Dradetor.Tools;

/// <summary>
/// Defines the exit codes shared among all Dradetor tool command-line applications
/// </summary>
public enum CmdCode
{
    /// <summary>
    /// Placeholder value for undefined exit codes
    /// </summary>
    _ = -1,

    /// <summary>
    /// The process has completed sucessfully
    /// </summary>
    Success = 0,

    /// <summary>
    /// The specified source file could not be found
    /// </summary>
    FileDoesNotExist = 1,

    /// <summary>
    /// The given source file is not supported by the host application
    /// </summary>
    UnsupportedFileType = 2,

    /// <summary>
    /// The given command-line command is not supported by the tool
    /// </summary>
    UnsupportedCommand = 3,

    /// <summary>
    /// The operation has failed for an unknown reason
    /// </summary>
    FailedWithUnknownError = 4,

    /// <summary>
    /// The host application exited before the operation could be completed
    /// </summary>
    ApplicationExited = 5,

    /// <summary>
    /// The specified source file is corrupted or does not contain the
    /// expected data
    /// </summary>
    InvalidOrDamagedData = 6,

    /// <summary>
    /// The specified command file does not exist or does not contain the
    /// expected content
    /// </summary>
    InvalidOrMissingCommandFile = 7,

    /// <summary>
    /// The host application is not installed on this system
    /// </summary>
    ApplicationNotInstalled = 8,

    /// <summary>
    /// No valid API license was found to operate the application
    /// </summary>
    NoAPILicense = 9,

    /// <summary>
    /// The installed API version is incompatible with this command-line tool
    /// </summary>
    UnsupportedAPIVersion = 10,

    /// <summary>
    /// The host application is installed but the tool was unable to connect to it
    /// </summary>
    ApplicationInstalledButConnectionFailed = 11,

    /// <summary>
    /// Unable to connect to MetaCAM driver
    /// </summary>
    DriverConnectionFailure = 12,

    /// <summary>
    /// Command file specified is for a session that has already completed
    /// or is no longer valid. (Ping is the only command that should allow
    /// for obsolete command files)
    /// </summary>
    SessionExpired = 13,

    /// <summary>
    /// MetaCAM was unable to connect the operation
    /// </summary>
    MetaCAMConnectionFailed = 14,
}
