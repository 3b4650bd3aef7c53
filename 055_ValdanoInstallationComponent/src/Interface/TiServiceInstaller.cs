using System;
using System.Runtime.InteropServices;

namespace Valdano.Installation.Component.Interface.Services
{
	/// <summary>Start type of a Windows service.</summary>
	public enum TeServiceBootFlag
	{
		AutoStart = 2,
		DemandStart = 3,
		DisabledStart = 4,
	}

	public enum TeServiceState
	{
		Unknown = 0,
		Stopped = 1,
		StartPending = 2,
		StopPending = 3,
		Running = 4,
		ContinuePending = 5,
		PausePending = 6,
		Paused = 7,
		NotFound = 8,
	}

	/// <summary>What Windows does after a service fails.</summary>
	public enum TeScActionType
	{
		SC_ACTION_NONE = 0,
		SC_ACTION_RESTART = 1,
		SC_ACTION_REBOOT = 2,
		SC_ACTION_RUN_COMMAND = 3,
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct SC_ACTION
	{
		public TeScActionType type;
		public int dwDelay;
	}

	/// <summary>The configuration of a service as the service control manager reports it.</summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct SERVICE_CONFIG
	{
		public int dwServiceType;
		public int dwStartType;
		public int dwErrorControl;
		public string lpBinaryPathName;
		public string lpLoadOrderGroup;
		public int dwTagId;
		public string lpDependencies;
		public string lpServiceStartName;
		public string lpDisplayName;
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	public struct SERVICE_FAILURE_ACTIONS
	{
		public int dwResetPeriod;
		public string lpRebootMsg;
		public string lpCommand;
		public int cActions;
		public IntPtr lpsaActions;
	}

	/// <summary>Installs and queries Windows services (the service control manager).</summary>
	public interface TiServiceInstaller
	{
		TeServiceState GetServiceStatus(string serviceName);
		bool ServiceIsInstalled(string serviceName);
		bool Uninstall(string serviceName);
	}

	/// <summary>Service installation with description, start delay and failure actions.</summary>
	public interface TiServiceInstaller2 : TiServiceInstaller
	{
		bool ServiceExistInServiceController(string serviceName);
		bool Install2(string serviceName, string displayName, string fileName, string description, string dependencies, string user, string password,
			TeServiceBootFlag bootFlag, int resetPeriod, string rebootMsg, string command, int actionsCount, IntPtr actions, bool failureActionsOnNonCrashFailures, bool delayed);
		bool Change2(string serviceName, string displayName, string fileName, string description, string dependencies, string user, string password,
			TeServiceBootFlag bootFlag, int resetPeriod, string rebootMsg, string command, int actionsCount, IntPtr actions, bool failureActionsOnNonCrashFailures, bool delayed);
		bool GetIsServiceStartDelayed(string serviceName);
		string GetServiceDescription(string serviceName);
		SERVICE_CONFIG GetServiceInformation(string serviceName);
		SERVICE_FAILURE_ACTIONS GetServiceFailureActions(string serviceName);
		bool GetServiceFailureActionsOnNonCrashFailures(string serviceName);
	}
}
