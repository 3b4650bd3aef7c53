// Stands in for the Windows service control manager (advapi32 OpenSCManager, CreateService,
// ChangeServiceConfig(2), QueryServiceConfig, DeleteService, StartService, ControlService). There
// is no such manager here: the services are records in services.xml of the folder named by the
// environment variable SCM_STANDIN_DIR (else a folder in the temp directory). Installing,
// changing, starting, stopping and removing a service change its record.
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Xml.Linq;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Component.Wrappers;

namespace ServiceControlManager
{
	public class TcServiceControlManager : TiServiceInstaller2, TiServiceController
	{
		/// <summary>Binds the stand-in for the service installer and the service controller.</summary>
		public static void Bind(Valdano.Installation.Application.TcContainer container)
		{
			var manager = new TcServiceControlManager();
			container.BindInstance<TiServiceInstaller>(manager);
			container.BindInstance<TiServiceInstaller2>(manager);
			container.BindInstance<TiServiceController>(manager);
		}

		private static string Folder => Environment.GetEnvironmentVariable("SCM_STANDIN_DIR") ?? Path.Combine(Path.GetTempPath(), "scm-stand-in");
		private static string Database => Path.Combine(Folder, "services.xml");

		private static XDocument Load() => File.Exists(Database) ? XDocument.Load(Database) : new XDocument(new XElement("Services"));

		private static void Save(XDocument document)
		{
			Directory.CreateDirectory(Folder);
			document.Save(Database);
		}

		private static XElement Find(XDocument document, string serviceName)
		{
			return document.Root.Elements("Service").FirstOrDefault(s => string.Equals((string)s.Attribute("Name"), serviceName, StringComparison.OrdinalIgnoreCase));
		}

		internal static void SetState(string serviceName, ServiceControllerStatus state)
		{
			var document = Load();
			var service = Find(document, serviceName) ?? throw new InvalidOperationException("Service " + serviceName + " was not found");
			service.SetAttributeValue("State", state);
			Save(document);
		}

		internal static ServiceControllerStatus GetState(string serviceName)
		{
			var service = Find(Load(), serviceName) ?? throw new InvalidOperationException("Service " + serviceName + " was not found");
			return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), (string)service.Attribute("State") ?? "Stopped");
		}

		public TeServiceState GetServiceStatus(string serviceName)
		{
			return Find(Load(), serviceName) == null ? TeServiceState.NotFound : (TeServiceState)(int)GetState(serviceName);
		}

		public bool ServiceIsInstalled(string serviceName) => Find(Load(), serviceName) != null;

		public bool ServiceExistInServiceController(string serviceName) => ServiceIsInstalled(serviceName);

		public bool Uninstall(string serviceName)
		{
			var document = Load();
			var service = Find(document, serviceName);
			if (service == null)
				return false;
			service.Remove();
			Save(document);
			return true;
		}

		private static bool Write(bool create, string serviceName, string displayName, string fileName, string description, string dependencies, string user,
			TeServiceBootFlag bootFlag, int resetPeriod, string rebootMsg, string command, int actionsCount, bool failureActionsOnNonCrashFailures, bool delayed)
		{
			var document = Load();
			var service = Find(document, serviceName);
			if (create == (service != null))
				return false;
			if (service == null)
			{
				service = new XElement("Service", new XAttribute("Name", serviceName), new XAttribute("State", ServiceControllerStatus.Stopped));
				document.Root.Add(service);
			}
			service.SetAttributeValue("DisplayName", displayName);
			service.SetAttributeValue("FileName", fileName);
			service.SetAttributeValue("Description", description);
			service.SetAttributeValue("Dependencies", dependencies);
			service.SetAttributeValue("User", user);
			service.SetAttributeValue("BootFlag", bootFlag);
			service.SetAttributeValue("ResetPeriod", resetPeriod);
			service.SetAttributeValue("RebootMsg", rebootMsg);
			service.SetAttributeValue("Command", command);
			service.SetAttributeValue("FailureActions", actionsCount);
			service.SetAttributeValue("FailureActionsOnNonCrashFailures", failureActionsOnNonCrashFailures);
			service.SetAttributeValue("Delayed", delayed);
			Save(document);
			return true;
		}

		public bool Install2(string serviceName, string displayName, string fileName, string description, string dependencies, string user, string password,
			TeServiceBootFlag bootFlag, int resetPeriod, string rebootMsg, string command, int actionsCount, IntPtr actions, bool failureActionsOnNonCrashFailures, bool delayed)
		{
			return Write(true, serviceName, displayName, fileName, description, dependencies, user, bootFlag, resetPeriod, rebootMsg, command, actionsCount, failureActionsOnNonCrashFailures, delayed);
		}

		public bool Change2(string serviceName, string displayName, string fileName, string description, string dependencies, string user, string password,
			TeServiceBootFlag bootFlag, int resetPeriod, string rebootMsg, string command, int actionsCount, IntPtr actions, bool failureActionsOnNonCrashFailures, bool delayed)
		{
			return Write(false, serviceName, displayName, fileName, description, dependencies, user, bootFlag, resetPeriod, rebootMsg, command, actionsCount, failureActionsOnNonCrashFailures, delayed);
		}

		private static string Get(string serviceName, string attribute) => (string)Find(Load(), serviceName)?.Attribute(attribute);

		public bool GetIsServiceStartDelayed(string serviceName) => string.Equals(Get(serviceName, "Delayed"), "true", StringComparison.OrdinalIgnoreCase);

		public string GetServiceDescription(string serviceName) => Get(serviceName, "Description");

		public SERVICE_CONFIG GetServiceInformation(string serviceName)
		{
			var service = Find(Load(), serviceName);
			if (service == null)
				return new SERVICE_CONFIG();
			return new SERVICE_CONFIG
			{
				dwServiceType = 0x10,
				dwStartType = (int)Enum.Parse(typeof(TeServiceBootFlag), (string)service.Attribute("BootFlag") ?? "DemandStart"),
				lpBinaryPathName = (string)service.Attribute("FileName"),
				lpDependencies = (string)service.Attribute("Dependencies"),
				lpServiceStartName = (string)service.Attribute("User"),
				lpDisplayName = (string)service.Attribute("DisplayName"),
			};
		}

		public SERVICE_FAILURE_ACTIONS GetServiceFailureActions(string serviceName)
		{
			var service = Find(Load(), serviceName);
			if (service == null)
				return new SERVICE_FAILURE_ACTIONS();
			return new SERVICE_FAILURE_ACTIONS
			{
				dwResetPeriod = (int?)service.Attribute("ResetPeriod") ?? 0,
				lpRebootMsg = (string)service.Attribute("RebootMsg"),
				lpCommand = (string)service.Attribute("Command"),
			};
		}

		public bool GetServiceFailureActionsOnNonCrashFailures(string serviceName) =>
			string.Equals(Get(serviceName, "FailureActionsOnNonCrashFailures"), "true", StringComparison.OrdinalIgnoreCase);

		public TiServiceControl GetService(string name) => ServiceIsInstalled(name) ? new TcServiceControl(name) : null;

		/// <summary>Starting or stopping a service changes its state at once.</summary>
		private sealed class TcServiceControl : TiServiceControl
		{
			private readonly string name;

			public TcServiceControl(string name)
			{
				this.name = name;
			}

			public ServiceControllerStatus Status => GetState(name);
			public void Start() => SetState(name, ServiceControllerStatus.Running);
			public void Stop() => SetState(name, ServiceControllerStatus.Stopped);

			public void WaitForStatus(ServiceControllerStatus status, TimeSpan timeout)
			{
				if (Status != status)
					throw new System.ServiceProcess.TimeoutException("Service " + name + " did not reach " + status);
			}
		}
	}
}
