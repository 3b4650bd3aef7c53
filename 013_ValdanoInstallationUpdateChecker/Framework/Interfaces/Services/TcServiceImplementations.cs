using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Valdano.Installation.Interfaces.XmlHelpers;
using Valdano.Installation.Log;
using Valdano.SemanticVersioning;

namespace Valdano.Installation.Interfaces.Services
{
	/// <summary>Properties by name (case-insensitive), with an optional parent context.</summary>
	public class TcPropertyService : TiPropertyService
	{
		private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
		private TiPropertyService parent;

		public void Set(string name, object value)
		{
			if (value == null)
				values.Remove(name);
			else
				values[name] = value;
		}

		public T Get<T>(string name)
		{
			TryGetValue(name, out T value);
			return value;
		}

		public bool TryGetValue<T>(string name, out T value)
		{
			value = default(T);
			if (name == null || !values.TryGetValue(name, out var stored))
				return false;
			value = ConvertTo<T>(stored);
			return true;
		}

		/// <summary>Stored values are converted on reading: text to numbers, booleans or enums and anything to text.</summary>
		private static T ConvertTo<T>(object stored)
		{
			if (stored is T typed)
				return typed;
			var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			if (type == typeof(string))
				return (T)(object)Convert.ToString(stored, CultureInfo.InvariantCulture);
			var text = Convert.ToString(stored, CultureInfo.InvariantCulture);
			if (type.IsEnum)
				return (T)Enum.Parse(type, text.Replace('|', ','), true);
			if (type == typeof(bool))
				return (T)(object)text.AsBoolean(false);
			return (T)Convert.ChangeType(stored, type, CultureInfo.InvariantCulture);
		}

		public void SetParent(TiPropertyService parentService)
		{
			parent = parentService;
		}

		public bool HasParent() => parent != null;

		public bool Import(string name)
		{
			if (parent == null || !parent.TryGetValue(name, out object value))
				return false;
			Set(name, value);
			return true;
		}

		public void Export(string name)
		{
			parent?.Set(name, Get<object>(name));
		}

		/// <summary>&lt;Properties&gt;&lt;Property Name="..." Value="..."/&gt;...&lt;/Properties&gt;</summary>
		public XElement ToXElement()
		{
			return new XElement("Properties", values.OrderBy(v => v.Key, StringComparer.OrdinalIgnoreCase).Select(v =>
				new XElement("Property", new XAttribute("Name", v.Key), new XAttribute("Value", Convert.ToString(v.Value, CultureInfo.InvariantCulture)))));
		}
	}

	/// <summary>
	/// Expands property references in script values: [NAME] is the property's value (an unknown
	/// property gives ""), [%NAME] an environment variable, [[] and []] the brackets themselves.
	/// Values are expanded again until no reference is left (at most 20 rounds).
	/// </summary>
	public class TcStringExpander : TiStringExpander
	{
		private static readonly Regex reference = new Regex(@"\[(%?)([^\[\]]+)\]");

		public string ExpandString(string value, TiPropertyService properties)
		{
			if (value == null)
				return null;

			var text = value.Replace("[[]", "\u0001").Replace("[]]", "\u0002");
			for (var round = 0; round < 20 && reference.IsMatch(text); round++)
			{
				text = reference.Replace(text, m =>
				{
					var name = m.Groups[2].Value;
					if (m.Groups[1].Value == "%")
						return Environment.GetEnvironmentVariable(name) ?? string.Empty;
					if (properties != null && properties.TryGetValue(name, out object property) && property != null)
						return Convert.ToString(property, CultureInfo.InvariantCulture);
					return string.Empty;
				});
			}
			return text.Replace("\u0001", "[").Replace("\u0002", "]");
		}

		/// <summary>
		/// After expansion: true/false, yes/no, 1/0, comparisons a = b, a &lt;&gt; b (text, ignoring
		/// case, quotes allowed), NOT, AND, OR. Empty text is false; other text is true.
		/// </summary>
		public bool ExpandBool(string value, TiPropertyService properties)
		{
			var text = ExpandString(value, properties);
			if (string.IsNullOrWhiteSpace(text))
				return false;
			return EvaluateOr(text.Trim());
		}

		private static string[] SplitWord(string text, string word)
		{
			return Regex.Split(text, @"\s+" + word + @"\s+", RegexOptions.IgnoreCase);
		}

		private static bool EvaluateOr(string text) => SplitWord(text, "OR").Any(EvaluateAnd);

		private static bool EvaluateAnd(string text) => SplitWord(text, "AND").All(EvaluateNot);

		private static bool EvaluateNot(string text)
		{
			var trimmed = text.Trim();
			if (trimmed.StartsWith("NOT ", StringComparison.OrdinalIgnoreCase))
				return !EvaluateNot(trimmed.Substring(4));
			if (trimmed.StartsWith("!", StringComparison.Ordinal))
				return !EvaluateNot(trimmed.Substring(1));
			return EvaluateComparison(trimmed);
		}

		private static string Unquote(string text)
		{
			var t = text.Trim();
			return t.Length >= 2 && t[0] == '"' && t[t.Length - 1] == '"' ? t.Substring(1, t.Length - 2) : t;
		}

		private static bool EvaluateComparison(string text)
		{
			foreach (var op in new[] { "<>", "!=", "==", "=" })
			{
				var index = text.IndexOf(op, StringComparison.Ordinal);
				if (index < 0)
					continue;
				var equal = string.Equals(Unquote(text.Substring(0, index)), Unquote(text.Substring(index + op.Length)), StringComparison.OrdinalIgnoreCase);
				return op == "<>" || op == "!=" ? !equal : equal;
			}
			var atom = Unquote(text);
			switch (atom.ToLowerInvariant())
			{
				case "false":
				case "no":
				case "0":
				case "":
					return false;
				default:
					return true;
			}
		}
	}

	/// <summary>
	/// The folders and facts of one package installation. Folder values are also kept as
	/// properties of the same name, so scripts can use them ([InstallerFolder] ...).
	/// </summary>
	public class TcSystemProperties : TiSystemProperties
	{
		private readonly TiPropertyService properties;

		public TcSystemProperties(TiPropertyService properties)
		{
			this.properties = properties;
		}

		public void Initialize(bool forceX86 = false)
		{
			ForceX86 = forceX86;
			properties.Set("ForceX86", forceX86);
		}

		public bool ForceX86 { get; private set; }

		private string GetFolder(string name) => properties.Get<string>(name);

		public string LogPath { get => GetFolder("LogPath"); set => properties.Set("LogPath", value); }
		public string InstallerFolder { get => GetFolder("InstallerFolder"); set => properties.Set("InstallerFolder", value); }
		public string CustomActionsFolder { get => GetFolder("CustomActionsFolder"); set => properties.Set("CustomActionsFolder", value); }
		public string RollbackFolder { get => GetFolder("RollbackFolder"); set => properties.Set("RollbackFolder", value); }
		public string TemporaryFolder { get => GetFolder("TemporaryFolder"); set => properties.Set("TemporaryFolder", value); }
		public string PackageRoot { get => GetFolder("PackageRoot"); set => properties.Set("PackageRoot", value); }
		public bool IsUpgrade { get; set; }
		public bool IsDowngrade { get; set; }
		public bool IsRestarted { get; set; }
		public bool IsUnattended { get; set; }
		public TcSemanticVersion PreviousVersion { get; set; }
		public XElement PreviousMetadata { get; set; }
	}

	/// <summary>
	/// Forwards questions to the registered message box handler. Without one (unattended) the
	/// question is logged and answered with the choice that changes nothing: Ok for a plain
	/// message, else Abort, Cancel, No.
	/// </summary>
	public class TcUserDialogMediator : TiUserDialogMediator
	{
		private readonly TiLogger logger;
		private TiMessageBoxHandler handler;

		public TcUserDialogMediator(TiLogger logger)
		{
			this.logger = logger;
		}

		public void RegisterMessageBoxHandler(TiMessageBoxHandler messageBoxHandler)
		{
			handler = messageBoxHandler;
		}

		public TeUserInteractionResult MessageBox(string title, string message, string details, TeUserInteractionChoices choices, TeMessageBoxIcons icon = TeMessageBoxIcons.None)
		{
			if (handler != null)
				return handler.MessageBox(title, message, details, choices, icon);

			TeUserInteractionResult answer;
			if (choices == TeUserInteractionChoices.Ok)
				answer = TeUserInteractionResult.Ok;
			else if (choices.HasFlag(TeUserInteractionChoices.Abort))
				answer = TeUserInteractionResult.Abort;
			else if (choices.HasFlag(TeUserInteractionChoices.Cancel))
				answer = TeUserInteractionResult.Cancel;
			else if (choices.HasFlag(TeUserInteractionChoices.No))
				answer = TeUserInteractionResult.No;
			else
				answer = TeUserInteractionResult.Ok;
			logger.Warn("{0}: {1} {2} -> {3}", title, message, details, answer);
			return answer;
		}
	}

	/// <summary>Package sources are file paths or file URIs.</summary>
	public class TcSourceResolver : TiSourceResolver
	{
		public string Resolve(Uri source)
		{
			if (source == null)
				return null;
			return source.IsAbsoluteUri && source.IsFile ? source.LocalPath : source.OriginalString;
		}
	}

	/// <summary>Adds assembly resolve handlers to this application domain.</summary>
	public class TcAssemblyResolver : TiAssemblyResolver
	{
		public void AddHandler(ResolveEventHandler handler)
		{
			AppDomain.CurrentDomain.AssemblyResolve += handler;
		}

		/// <summary>Assemblies not found otherwise are loaded from the folder when a file of their name is there.</summary>
		public void AddSearchPath(string path)
		{
			AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
			{
				var file = Path.Combine(path, new AssemblyName(args.Name).Name + ".dll");
				return File.Exists(file) ? Assembly.LoadFrom(file) : null;
			};
		}
	}
}
