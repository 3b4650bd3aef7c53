using System;
using System.Xml.Linq;

namespace Valdano.Installation.Component.Interface.Actions
{
	/// <summary>An action of a component script: one element of Prepare or Execute.</summary>
	public interface TiAction
	{
		XElement Self { get; }

		/// <summary>False when the element's Condition evaluates to false.</summary>
		bool CheckCondition();
	}

	/// <summary>Runs in the Prepare sequence.</summary>
	public interface TiPreparableAction : TiAction
	{
		void Prepare();
	}

	/// <summary>Runs in the Execute sequence; Cost is its share of the progress.</summary>
	public interface TiExecutableAction : TiAction
	{
		int Cost { get; }
		void PerformCosting();
		void Execute(Action<double, string> progressCallback);
		void Rollback(Action<double, string> progressCallback);
	}

	public interface TiCommittableAction : TiAction
	{
		void Commit();
	}

	public interface TiUninstallableAction : TiAction
	{
		void Uninstall(Action<double, string> progressCallback);
	}

	/// <summary>A custom action class loaded from a package.</summary>
	public interface TiCustomAction
	{
	}

	/// <summary>The phases a custom action takes part in.</summary>
	[Flags]
	public enum TeCustomActionType
	{
		None = 0,
		Install = 1,
		Rollback = 2,
		Commit = 4,
		Uninstall = 8,
		CommitOnly = 16 | Commit,
		UninstallOnly = 32 | Uninstall,
	}
}

namespace Valdano.Installation.Component.Interface
{
	/// <summary>Outcome of one action.</summary>
	public enum TeActionResult
	{
		Success,
		Failure,
		Aborted,
		/// <summary>The machine must restart now; the remaining actions run after the restart.</summary>
		Reboot,
		/// <summary>The action succeeded, a restart is needed at the end.</summary>
		RebootRequired,
		Success_Reboot = Reboot,
		Success_Reboot_Delayed = RebootRequired,
	}

	/// <summary>What the user wants after an error.</summary>
	public enum TeHandleErrorResult
	{
		Abort,
		Retry,
		Ignore,
	}

	/// <summary>How the multi package installer treats dependencies of the plan.</summary>
	public enum TeDependencyHandling
	{
		/// <summary>Run the plan as given, without asking.</summary>
		Ignore,
		/// <summary>Run the plan as given; ask the user when dependencies are broken.</summary>
		AutoSolve,
		/// <summary>Let the resolver complete the plan.</summary>
		AutoResolve,
		/// <summary>Let the resolver complete the plan, leaving dependencies no package fulfils.</summary>
		AutoResolveIgnoreMissing,
	}

	/// <summary>Marks an action class with the element name it handles in a component script.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class TcActionAttribute : Attribute
	{
		public TcActionAttribute(string name)
		{
			Name = name;
		}

		public string Name { get; }
	}

	/// <summary>
	/// Describes an XML attribute an action (or child element) reads. The optional name is an
	/// older name of the attribute that is still accepted. Values are expanded unless Expand is
	/// false; a missing optional attribute gives Default (or the type's default).
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class TcixAttribute : Attribute
	{
		public TcixAttribute()
		{
		}

		public TcixAttribute(string alternativeName)
		{
			AlternativeName = alternativeName;
		}

		public string AlternativeName { get; }
		public bool Required { get; set; }
		public bool Expand { get; set; } = true;
		public bool Internal { get; set; }
		public string Default { get; set; }
		public string DefaultDescription { get; set; }
	}

	/// <summary>Marks a child element class (with its element name) or a property that reads child elements.</summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
	public sealed class TcixChildElementAttribute : Attribute
	{
		public TcixChildElementAttribute()
		{
		}

		public TcixChildElementAttribute(string elementName)
		{
			ElementName = elementName;
		}

		public string ElementName { get; }
	}
}
