// Dradetor.Tools Runtime protocol for Dradetor3 to manage Tools

namespace Dradetor.Tools;

/// <summary>
/// Loosely follows Mat.CAD Loder 2.0 cmd.exe protocol with some corrections.
/// </summary>
public enum CmdCode
{
	/// <summary>
	/// A value outside the host's result codes.
	/// </summary>
	_ = -1,
	
	/// <summary>
	/// The numbers are part of the host's protocol, so they must not be renumbered.
	/// </summary>
	Success						= 0,
	FileDoesNotExist			= 1,
	UnsupportedFileType			= 2,
	UnsupportedCommand			= 3,
	FailedWithUnknownError		= 4,
	ApplicationExited			= 5,
	InvalidOrDamagedData		= 6,
	InvalidOrMissingCommandFile	= 7,
	ApplicationNotInstalled		= 8,
	NoAPILicense				= 9,
	UnsupportedAPIVersion		= 10,
	ApplicationInstalledButConnectionFailed = 11,
	DriverConnectionFailure     = 12,
	SessionExpired				= 13,
	MetaCAMConnectionFailed		= 14,
}

// meaning of the --op=code from the host
public enum CmdOp
{
	/// <summary>
	/// The members take their values from their order; inserting one shifts the codes the host
	/// sends.
	/// </summary>
	Version,
	GetArgs,
	Ping,
	Reset,
	PreImport,
	ImportTypes,
	CodeFinish,
	CodeSend,
	DeleteOutputs,
	AutoTool,
}
