using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Valdano.Installation.Interfaces;
using Valdano.Installation.Interfaces.Package;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Interfaces.Services.Inventory;

namespace Valdano.Installation.Component.Interface.Services
{
	/// <summary>Installs, commits, rolls back or uninstalls one package.</summary>
	public interface TiPackageInstaller
	{
		TiPackage Package { get; }
		TcInventoryItem InventoryItem { get; }
		TiSystemProperties SystemProperties { get; }
		TiPropertyService Properties { get; }
		TeOperationMode OperationMode { get; }
		bool IsRestarted { get; }

		/// <summary>current, max, message</summary>
		event Action<int, int, string> Progress;

		TeExitCode Install();
		TeExitCode Commit();
		TeExitCode Rollback();
		TeExitCode Uninstall();
	}

	/// <summary>Progress of a plan: overall current/max, message, package index and count, package name.</summary>
	public delegate void Progress2Handler(int progressCurrent, int progressMax, string progressMessage, int packageIndex, int totalPackages, string packageDisplayName);

	/// <summary>Like Progress2Handler with a line about the package action.</summary>
	public delegate void Progress3Handler(int progressCurrent, int progressMax, string progressMessage, int packageIndex, int totalPackages, string packageDisplayName, string packageInfo);

	/// <summary>Runs a plan of several packages.</summary>
	public interface TiMultiPackageInstaller2
	{
		event Progress2Handler Progress2;
		TiSystemProperties SystemProperties { get; }
		TiPropertyService Properties { get; }
		IEnumerable<TcResultItem> InstallationResult { get; }
		TeExitCode Execute(IEnumerable<TcInventoryPlanItem> request, TeDependencyHandling dependencyHandling, bool forceReinstallation);
	}

	public interface TiMultiPackageInstaller3 : TiMultiPackageInstaller2
	{
		event Progress3Handler Progress3;
	}

	public interface TiMultiPackageInstaller4 : TiMultiPackageInstaller3
	{
		TeExitCode Execute(IEnumerable<TcInventoryPlanItem> request, TeDependencyHandling dependencyHandling, bool forceReinstallation, bool checkDependenciesOnly);

		/// <summary>Continues a plan that a reboot interrupted.</summary>
		TeExitCode ResumeExecute();
	}

	/// <summary>The result of one package of a plan.</summary>
	public class TcResultItem
	{
		public TcResultItem(TcInventoryItem item, TeExitCode exitCode)
		{
			Item = item;
			ExitCode = exitCode;
		}

		public TcInventoryItem Item { get; }
		public TeExitCode ExitCode { get; }

		public override string ToString() => string.Format("{0}: {1}", Item, ExitCode);
	}

	/// <summary>The user interface lets the user interrupt, continue or abort an installation.</summary>
	public interface TiInstallationAbortSignal
	{
		void Subscribe(string clientId, TiInstallationAbortCallback callback);
		void Subscribe(string clientId, TiIsAbortPossibleCallback callback);
		void Unsubscribe(string clientId);
		void PublishInterrupt();
		void PublishContinue();
		void PublishAbort();
	}

	public interface TiInstallationAbortCallback
	{
		void ReceiveInterrupt();
		void ReceiveContinue();
		void ReceiveAbort();
	}

	public interface TiIsAbortPossibleCallback
	{
		void ReceiveIsAbortPossible(bool isAbortPossible);
	}

	/// <summary>The installer's side: abort is checked between actions while enabled.</summary>
	public interface TiInstallationAbortSupport
	{
		bool CheckAbortRequested();
		void ThrowIfAborted();
		void Enable();
		void Disable();
	}

	/// <summary>Connects network drives a script path needs.</summary>
	public interface TiNetwork
	{
		void ConnectToNetworkPathIfNeeded(string path);
	}
}

namespace Valdano.Installation.Component.Interface
{
	/// <summary>The component script (component.tcix) of a package.</summary>
	public interface TiComponentConfiguration
	{
		XElement Element { get; }
		TiComponentSummary Summary { get; }
		bool ForceX86 { get; }
	}

	/// <summary>The Summary element of a component script.</summary>
	public interface TiComponentSummary
	{
		string Id { get; }
		Valdano.SemanticVersioning.TcSemanticVersion SemanticVersion { get; }
	}
}
