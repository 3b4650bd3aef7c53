namespace Dradetor.Tools;

/// <summary>
/// The task return codes
/// </summary>
public enum CmdCode
{
	/// <summary>
	/// Values start at -1 here, so Success is 0 and every later value is its declaration position
	/// minus one; reordering changes the exit codes.
	/// </summary>
	@_ = -1,

	/// <summary>
	/// Successful running of the function
	/// </summary>
	Success,

	/// <summary>
	/// The file trying to be imported does not exists.
	/// </summary>
	FileDoesNotExist,

	/// <summary>
	/// The import file type is not supported by the Integrator.
	/// </summary>
	UnsupportedFileType,

	/// <summary>
	/// The command given to the Integrator is unknown.
	/// </summary>
	UnsupportedCommand,

	/// <summary>
	/// The command given to the Integrator failed with an unknown error condition.
	/// </summary>
	FailedWithUnknownError,

	/// <summary>
	/// The Integrator application unexpectedly closed.
	/// </summary>
	ApplicationExited,

	/// <summary>
	/// The import command file is corrupt and can not be read.
	/// </summary>
	InvalidOrDamagedData,

	/// <summary>
	/// The import command file does not exist or can not be read.
	/// </summary>
	InvalidOrMissingCommandFile,

	/// <summary>
	/// The CAD software is not installed.
	/// </summary>
	ApplicationNotInstalled,

	/// <summary>
	/// No CAD API license.
	/// </summary>
	NoAPILicense,

	/// <summary>
	/// Unsupported CAD version or install type.
	/// </summary>
	UnsupportedAPIVersion,

	/// <summary>
	/// Application installed but connection to it failed.
	/// </summary>
	ApplicationInstalledButConnectionFailed,

	/// <summary>
	/// The final three entries follow ApplicationInstalledButConnectionFailed in order, so
	/// MetaCAMConnectionFailed has the highest code.
	/// </summary>
	DriverConnectionFailure,
	SessionExpired,
	MetaCAMConnectionFailed,
}
