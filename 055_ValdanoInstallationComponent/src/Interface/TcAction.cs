using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Interfaces;
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Interfaces.XmlHelpers;
using Valdano.Installation.Log;

namespace Valdano.Installation.Component.Interface
{
	/// <summary>
	/// Base of the actions of a component script. The action reads its element (Self) through
	/// the Get...FromTcix helpers, which follow the [Tcix...] attributes on the calling property.
	/// </summary>
	public abstract class TcAction : TiAction
	{
		private readonly TiPackageInstaller installer;

		protected TcAction(TiLogger logger, TiPackageInstaller installationController, TiStringExpander stringExpander, XElement self)
		{
			Logger = logger;
			installer = installationController;
			StringExpander = stringExpander;
			Self = self;
		}

		public XElement Self { get; }

		protected TiLogger Logger { get; }

		protected TiStringExpander StringExpander { get; }

		/// <summary>The component installer running the script.</summary>
		internal TcUifPackageInstaller InstallationController => (TcUifPackageInstaller)installer;

		protected TiPropertyService Properties => installer.Properties;

		protected TiSystemProperties SystemProperties => installer.SystemProperties;

		/// <summary>An action may finish without an exception and still report another result.</summary>
		public TeActionResult Result { get; protected set; } = TeActionResult.Success;

		public virtual bool CheckCondition()
		{
			var condition = Self.Attribute("Condition");
			return condition == null || StringExpander.ExpandBool(condition.Value, Properties);
		}

		private static XAttribute FindAttribute(XElement element, string name)
		{
			return element.Attributes().FirstOrDefault(a => string.Equals(a.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>The Condition attribute of an element below the action's element.</summary>
		protected bool CheckCondition(XElement element)
		{
			var condition = element.Attribute("Condition");
			return condition == null || StringExpander.ExpandBool(condition.Value, Properties);
		}

		/// <summary>The conditions of the element and of all its ancestors up to the action's element hold.</summary>
		protected bool CheckConditionRecursive(XElement element)
		{
			for (var current = element; current != null && current != Self; current = current.Parent)
			{
				if (!CheckCondition(current))
					return false;
			}
			return true;
		}

		/// <summary>The errors the script lets this action ignore (attribute IgnoreErrors).</summary>
		public TeIgnoreErrors IgnoreErrors => Self.Attribute("IgnoreErrors").AsEnum<TeIgnoreErrors>();

		/// <summary>
		/// Runs the step. True when it succeeded. When it fails: an error covered by the given
		/// kind (All and NoException always, others when the script's IgnoreErrors has them) is
		/// logged and false returned; otherwise the user chooses retry (the step runs again),
		/// ignore (false) or abort (the error is passed on).
		/// </summary>
		protected bool Try(Action step, TeIgnoreErrors ignore = TeIgnoreErrors.IE_NONE)
		{
			while (true)
			{
				try
				{
					step();
					return true;
				}
				catch (TcInstallationAbortedException)
				{
					throw;
				}
				catch (Exception exception)
				{
					if (ignore == TeIgnoreErrors.All || ignore == TeIgnoreErrors.NoException
						|| (ignore != TeIgnoreErrors.IE_NONE && CompatibilityHelpers.TcEnum.HasFlag(IgnoreErrors, ignore)))
					{
						Logger.Warn(exception, "Ignoring error ({0})", ignore);
						return false;
					}

					switch (InstallationController.HandleError(exception, true))
					{
						case TeHandleErrorResult.Retry:
							continue;
						case TeHandleErrorResult.Ignore:
							Logger.Warn(exception, "Error ignored by the user");
							return false;
						default:
							throw;
					}
				}
			}
		}

		/// <summary>The attribute's text as written; a missing needed attribute throws.</summary>
		protected string GetAttribute(string name, bool needed = false)
		{
			return GetAttribute(Self, name, needed);
		}

		protected string GetAttribute(XElement element, string name, bool needed = false)
		{
			var attribute = FindAttribute(element, name);
			if (attribute == null && needed)
				throw new TcConfigurationError(string.Format("The element {0} needs the attribute {1}", element.Name.LocalName, name));
			return attribute?.Value;
		}

		/// <summary>The attribute's text with its property references expanded.</summary>
		protected string GetExpandedAttribute(string name, bool requirePresent = false)
		{
			return GetExpandedAttribute(Self, name, requirePresent);
		}

		protected string GetExpandedAttribute(XElement element, string name, bool requirePresent = false)
		{
			var value = GetAttribute(element, name, requirePresent);
			return value == null ? null : StringExpander.ExpandString(value, Properties);
		}

		protected T GetAttributeFromTcix<T>(string name, [CallerMemberName] string property = null)
		{
			return TcixReader.Read<T>(this, Self, GetType(), name, property);
		}

		protected TcLocalizedString GetLocalizedStringFromTcix(string name)
		{
			return TcixReader.ReadLocalizedString(this, Self, name);
		}

		protected List<T> GetElementsFromTcix<T>() where T : TcixChildElement
		{
			return TcixReader.ReadElements<T>(this, Self, typeof(T));
		}

		protected List<TBase> GetElementsFromTcix<TBase, T1, T2, T3>() where TBase : TcixChildElement where T1 : TBase where T2 : TBase where T3 : TBase
		{
			return TcixReader.ReadElements<TBase>(this, Self, typeof(T1), typeof(T2), typeof(T3));
		}

		protected T GetSingleElementFromTcix<T>(string elementName) where T : TcixChildElement
		{
			var element = Self.Elements().FirstOrDefault(e => e.Name.LocalName == elementName);
			return element == null ? null : TcixReader.Create<T>(this, element, typeof(T));
		}

		internal string Expand(string value) => value == null ? null : StringExpander.ExpandString(value, Properties);

		/// <summary>A child element of an action's element, read like the action itself.</summary>
		public abstract class TcixChildElement
		{
			internal TcAction Action { get; set; }

			public XElement Element { get; internal set; }

			protected T GetAttributeFromTcix<T>(string name, [CallerMemberName] string property = null)
			{
				return TcixReader.Read<T>(Action, Element, GetType(), name, property);
			}

			protected void SetAttributeInTcix<T>(T value, string name)
			{
				Element.SetAttributeValue(name, value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture));
			}

			protected TcLocalizedString GetLocalizedStringFromTcix(string name)
			{
				return TcixReader.ReadLocalizedString(Action, Element, name);
			}
		}

		/// <summary>Reads attribute values and child elements by the [Tcix...] declarations.</summary>
		private static class TcixReader
		{
			public static T Read<T>(TcAction action, XElement element, Type declaringType, string name, string property)
			{
				var info = property == null ? null : declaringType.GetProperty(property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				var declaration = info?.GetCustomAttributes(typeof(TcixAttribute), true).OfType<TcixAttribute>().FirstOrDefault() ?? new TcixAttribute();

				var attribute = FindAttribute(element, name);
				if (attribute == null && declaration.AlternativeName != null)
					attribute = FindAttribute(element, declaration.AlternativeName);

				string text;
				if (attribute != null)
					text = attribute.Value;
				else if (declaration.Default != null)
					text = declaration.Default;
				else if (declaration.Required)
					throw new TcConfigurationError(string.Format("The element {0} needs the attribute {1}", element.Name.LocalName, name));
				else
					return default(T);

				if (declaration.Expand && !declaration.Internal)
					text = action.Expand(text);
				return Convert<T>(text);
			}

			private static T Convert<T>(string text)
			{
				var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
				if (type == typeof(string))
					return (T)(object)text;
				if (string.IsNullOrEmpty(text))
					return default(T);
				if (type == typeof(bool))
					return (T)(object)text.AsBoolean(false);
				if (type.IsEnum)
					return (T)Enum.Parse(type, text.Replace('|', ','), true);
				return (T)System.Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
			}

			public static TcLocalizedString ReadLocalizedString(TcAction action, XElement element, string name)
			{
				var child = element.Elements().FirstOrDefault(e => e.Name.LocalName == name);
				var text = child.AsLocalizedString();
				if (text == null)
					return null;
				return new TcLocalizedString(text.Translations.Select(t => new KeyValuePair<string, string>(t.Key, action.Expand(t.Value))));
			}

			private static string ElementName(Type type)
			{
				var declaration = type.GetCustomAttributes(typeof(TcixChildElementAttribute), false).OfType<TcixChildElementAttribute>().FirstOrDefault();
				return declaration?.ElementName ?? type.Name;
			}

			public static T Create<T>(TcAction action, XElement element, Type type) where T : TcixChildElement
			{
				var child = (T)Activator.CreateInstance(type, true);
				child.Action = action;
				child.Element = element;
				return child;
			}

			public static List<T> ReadElements<T>(TcAction action, XElement element, params Type[] types) where T : TcixChildElement
			{
				var result = new List<T>();
				foreach (var child in element.Elements())
				{
					var type = types.FirstOrDefault(t => ElementName(t) == child.Name.LocalName);
					if (type != null)
						result.Add(Create<T>(action, child, type));
				}
				return result;
			}
		}
	}

	/// <summary>Errors a script lets an action ignore.</summary>
	[Flags]
	public enum TeIgnoreErrors : uint
	{
		IE_NONE = 0,
		/// <summary>Missing source files.</summary>
		IE_A_FILE_NOT_FOUND = 1,
		FileNotFound = IE_A_FILE_NOT_FOUND,
		/// <summary>A file to patch cannot be read.</summary>
		ReadFile = 2,
		/// <summary>A service does not start or stop.</summary>
		ServiceFailed = 4,
		/// <summary>A service does not start or stop in time.</summary>
		ServiceTimedOut = 8,
		/// <summary>Only services that do not exist.</summary>
		OnlyMissingServices = 16,
		/// <summary>Never raise the error (used for clean-up steps).</summary>
		NoException = 32,
		All = uint.MaxValue,
	}

	/// <summary>Whether existing files, values or services are replaced.</summary>
	public enum TeOverwrite
	{
		NotSpecified = 0,
		Always,
		True,
		False,
		Force,
	}

	/// <summary>The phases an action runs in (attribute On).</summary>
	[Flags]
	public enum TeOn
	{
		None = 0,
		Install = 1,
		Uninstall = 2,
	}

	/// <summary>Base of the actions of the Execute sequence.</summary>
	public abstract class TcExecutableAction : TcAction, TiExecutableAction
	{
		protected TcExecutableAction(TiLogger logger, TiPackageInstaller installationController, TiStringExpander stringExpander, XElement self)
			: base(logger, installationController, stringExpander, self)
		{
		}

		/// <summary>The action's share of the progress; 1 unless the action computes its own.</summary>
		public int Cost { get; protected set; } = 1;

		public virtual void PerformCosting()
		{
		}

		public abstract void Execute(Action<double, string> progressCallback);

		public abstract void Rollback(Action<double, string> progressCallback);
	}
}
