using System;

namespace Valdano.Installation.Interfaces
{
	/// <summary>Result of an installation step; flags, so results of several steps can be combined.</summary>
	[Flags]
	public enum TeExitCode
	{
		Success = 0,
		ok = Success,
		Error = 1,
		failed = Error,
		RebootRequired = 2,
		rebootPending = RebootRequired,
		DelayReboot = 4 | RebootRequired,
		rebootPendingDelayed = DelayReboot,
		Rebooting = 8,
		/// <summary>A package must restart the machine now: the plan stops and resumes after the restart.</summary>
		Reboot = Rebooting,
		Suspended = 16,
		InstallationAborted = 32 | Error,
		Aborted = InstallationAborted,
		Abort = InstallationAborted,
		Canceled = 64 | Error,
		DependenciesNotFulfilled = 128 | Error,
	}

	public enum TeOperationMode
	{
		Install,
		Uninstall,
		Rollback,
	}

	/// <summary>The buttons a message box offers.</summary>
	[Flags]
	public enum TeUserInteractionChoices
	{
		Ok = 1,
		Cancel = 2,
		Abort = 4,
		Retry = 8,
		Ignore = 16,
		Yes = 32,
		No = 64,
		NoToAll = 128,
		TryAgain = 256,
		Continue = 512,
		Close = 1024,
		OkCancel = Ok | Cancel,
		AbortRetryIgnore = Abort | Retry | Ignore,
		ABORT_RETRY_IGNORE = AbortRetryIgnore,
		ABORT = Abort,
		RetryCancel = Retry | Cancel,
		CancelTryContinue = Cancel | TryAgain | Continue,
		CloseRetry = Close | Retry,
		YesNo = Yes | No,
	}

	/// <summary>The button the user chose.</summary>
	public enum TeUserInteractionResult
	{
		None,
		Ok,
		Cancel,
		Abort,
		Retry,
		Ignore,
		Yes,
		No,
		NoToAll,
		TryAgain,
		Continue,
		Close,
	}

	public enum TeMessageBoxIcons
	{
		None,
		Information,
		Question,
		Warning,
		Error,
		Stop,
	}

	public enum TeInstallState
	{
		NotExecuted,
		Execute,
	}
}
