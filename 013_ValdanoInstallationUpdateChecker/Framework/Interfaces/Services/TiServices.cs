using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Valdano.SemanticVersioning;

namespace Valdano.Installation.Interfaces.Services
{
	/// <summary>
	/// Named installation properties of one package. A package installed as part of another
	/// has a parent service: Import copies a property from it, Export copies one to it.
	/// </summary>
	public interface TiPropertyService
	{
		void Set(string name, object value);
		T Get<T>(string name);
		bool TryGetValue<T>(string name, out T value);
		void SetParent(TiPropertyService parent);
		bool HasParent();
		bool Import(string name);
		void Export(string name);
		XElement ToXElement();
	}

	/// <summary>Expands property references ([NAME], [%ENVIRONMENT_VARIABLE]) in script values.</summary>
	public interface TiStringExpander
	{
		string ExpandString(string value, TiPropertyService properties);

		/// <summary>Expands the text and evaluates it as a condition; null or empty is false.</summary>
		bool ExpandBool(string value, TiPropertyService properties);
	}

	/// <summary>Folders and facts of the running installation.</summary>
	public interface TiSystemProperties
	{
		void Initialize(bool forceX86 = false);
		bool ForceX86 { get; }
		string LogPath { get; set; }
		string InstallerFolder { get; set; }
		string CustomActionsFolder { get; set; }
		string RollbackFolder { get; set; }
		string TemporaryFolder { get; set; }
		string PackageRoot { get; set; }
		bool IsUpgrade { get; set; }
		bool IsDowngrade { get; set; }
		bool IsRestarted { get; set; }
		bool IsUnattended { get; set; }
		TcSemanticVersion PreviousVersion { get; set; }
		XElement PreviousMetadata { get; set; }
	}

	/// <summary>Asks the user; an unattended installation answers without asking.</summary>
	public interface TiUserDialogMediator
	{
		TeUserInteractionResult MessageBox(string title, string message, string details, TeUserInteractionChoices choices, TeMessageBoxIcons icon = TeMessageBoxIcons.None);
		void RegisterMessageBoxHandler(TiMessageBoxHandler handler);
	}

	/// <summary>Shows a message box (the user interface registers one with the mediator).</summary>
	public interface TiMessageBoxHandler
	{
		TeUserInteractionResult MessageBox(string title, string message, string details, TeUserInteractionChoices choices, TeMessageBoxIcons icon);
	}

	/// <summary>Keeps data across a reboot.</summary>
	public interface TiPersistenceManager
	{
		void PutData<T>(string key, T data);
		T GetData<T>(string key);
		void Persist();
		void Load();
	}

	/// <summary>The stored install state (the component script as installed) of each package.</summary>
	public interface TiInstallStateReader
	{
		XDocument GetInstallStateXml(string packageId);
		bool TryGetPropertyValue(string propertyName, string packageId, out object value);
	}

	public interface TiInstallStateWriter
	{
		void SetInstallStateXml(string packageId, XDocument installState, bool onlyTemporary = false);
	}

	/// <summary>Turns a package source into a local path.</summary>
	public interface TiSourceResolver
	{
		string Resolve(Uri source);
	}

	/// <summary>Helps loading assemblies that packages bring along.</summary>
	public interface TiAssemblyResolver
	{
		void AddHandler(ResolveEventHandler handler);
		void AddSearchPath(string path);
	}

	/// <summary>Something that checks itself before it runs.</summary>
	public interface TiValidatable
	{
		void Validate();
	}
}
