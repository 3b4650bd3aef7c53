namespace Dradetor.Tools;

/// <summary>
/// The operations a machine helper tool (X.Cmd.exe, X.Cmd.CF.exe, X.Cmd.CS.exe...) is started
/// with, passed by name as its first argument.
/// </summary>
public enum CmdOp
{
	Version = 0,
	GetArgs = 1,
	Ping = 2,
	Reset = 3,
	PreImport = 4,
	ImportTypes = 5,
	CodeFinish = 6,
	CodeSend = 7,
	DeleteOutputs = 8,
	AutoTool = 9,
}

/// <summary>
/// The exit code of a machine helper tool.
/// </summary>
public enum CmdCode
{
	_ = -1,
	Success = 0,
	FileDoesNotExist = 1,
	UnsupportedFileType = 2,
	UnsupportedCommand = 3,
	FailedWithUnknownError = 4,
	ApplicationExited = 5,
	InvalidOrDamagedData = 6,
	InvalidOrMissingCommandFile = 7,
	ApplicationNotInstalled = 8,
	NoAPILicense = 9,
	UnsupportedAPIVersion = 10,
	ApplicationInstalledButConnectionFailed = 11,
	DriverConnectionFailure = 12,
	SessionExpired = 13,
	MetaCAMConnectionFailed = 14,
	Succeeded = Success,
}
