using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using Valdano.SemanticVersioning;
using CompatibilityHelpers;

namespace Valdano.Installation.Interfaces.XmlHelpers
{
	/// <summary>Helpers for reading package and configuration XML.</summary>
	public static class TcXmlExtensions
	{
		public static XAttribute RequiredAttribute(this XElement element, string name)
		{
			var attribute = element.Attribute(name);
			if (attribute == null)
				throw new Exceptions.TcConfigurationException(string.Format("Element '{0}' lacks the required attribute '{1}'", element.Name.LocalName, name));
			return attribute;
		}

		/// <summary>
		/// Reads a localized text: Text children with a Language attribute, or the element's
		/// plain content as the neutral text. A null element gives null.
		/// </summary>
		public static TcLocalizedString AsLocalizedString(this XElement element)
		{
			if (element == null)
				return null;

			var texts = element.Elements().Where(e => e.Name.LocalName == "Text").ToList();
			if (!texts.Any())
				return new TcLocalizedString(element.Value);

			return new TcLocalizedString(texts.Select(t => new KeyValuePair<string, string>((string)t.Attribute("Language") ?? string.Empty, t.Value)));
		}

		public static XElement RequiredElement(this XElement element, XName name)
		{
			var child = element.Element(name) ?? OwnElement(element, name.LocalName);
			if (child == null)
				throw new Exceptions.TcConfigurationException(string.Format("Element '{0}' lacks the required child element '{1}'", element.Name.LocalName, name));
			return child;
		}

		public static XElement RequiredElement(this XDocument document, XName name)
		{
			if (document.Root == null || document.Root.Name.LocalName != name.LocalName)
				throw new Exceptions.TcConfigurationException(string.Format("The document lacks the root element '{0}'", name));
			return document.Root;
		}

		/// <summary>The first element of that name in the list; throws when there is none.</summary>
		public static XElement RequiredElement(this IEnumerable<XElement> elements, XName name)
		{
			return elements.FirstOrDefault(e => e.Name.LocalName == name.LocalName)
				?? throw new Exceptions.TcConfigurationException(string.Format("The element '{0}' is missing", name));
		}

		/// <summary>True when the attribute's enum value (flags allowed) contains the flag.</summary>
		public static bool HasFlag<T>(this XAttribute attribute, T flag) where T : struct
		{
			return TcEnum.HasFlag(AsEnum<T>(attribute), flag);
		}

		/// <summary>The child element of that name in the element's own XML namespace (or none).</summary>
		public static XElement OwnElement(this XElement element, string name)
		{
			return element?.Element(element.Name.Namespace + name) ?? element?.Element(name);
		}

		/// <summary>The attribute of that name without a namespace.</summary>
		public static XAttribute OwnAttribute(this XElement element, string name)
		{
			return element?.Attribute(name);
		}

		public static string AsString(this XAttribute attribute) => attribute?.Value;
		public static string AsString(this XElement element) => element?.Value;

		/// <summary>true/false, yes/no, 1/0 (any case); anything else gives the default.</summary>
		public static bool AsBoolean(this string value, bool defaultValue = false)
		{
			if (value == null)
				return defaultValue;
			switch (value.Trim().ToLowerInvariant())
			{
				case "true":
				case "yes":
				case "1":
					return true;
				case "false":
				case "no":
				case "0":
					return false;
				default:
					return defaultValue;
			}
		}

		public static bool AsBoolean(this XAttribute attribute, bool defaultValue = false) => AsBoolean(attribute?.Value, defaultValue);
		public static bool AsBoolean(this XElement element, bool defaultValue = false) => AsBoolean(element?.Value, defaultValue);

		public static int AsInt32(this string value, int defaultValue = 0)
		{
			return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
		}

		public static int AsInt32(this XAttribute attribute, int defaultValue = 0) => AsInt32(attribute?.Value, defaultValue);
		public static int AsInt32(this XElement element, int defaultValue = 0) => AsInt32(element?.Value, defaultValue);
		public static int AsInt(XAttribute attribute, int defaultValue = 0) => AsInt32(attribute?.Value, defaultValue);

		public static ulong AsUInt64(this XAttribute attribute, ulong defaultValue = 0)
		{
			return ulong.TryParse(attribute?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
		}

		/// <summary>The enum value by name (flags separated by ',' or '|'); a missing or empty value gives default(T).</summary>
		public static T AsEnum<T>(this string value) where T : struct
		{
			if (string.IsNullOrWhiteSpace(value))
				return default(T);
			return (T)Enum.Parse(typeof(T), value.Replace('|', ','), true);
		}

		public static T AsEnum<T>(this XAttribute attribute) where T : struct => AsEnum<T>(attribute?.Value);
		public static T AsEnum<T>(this XElement element) where T : struct => AsEnum<T>(element?.Value);

		public static EnvironmentVariableTarget AsEnvironmentVariableTarget(this XAttribute attribute, EnvironmentVariableTarget defaultValue)
		{
			return string.IsNullOrWhiteSpace(attribute?.Value) ? defaultValue : AsEnum<EnvironmentVariableTarget>(attribute.Value);
		}

		public static TcSemanticVersion AsSemanticVersion(this XAttribute attribute, bool strict) => attribute == null ? null : TcSemanticVersion.Parse(attribute.Value, strict);
		public static TcSemanticVersion AsSemanticVersion(this XElement element, bool strict) => element == null ? null : TcSemanticVersion.Parse(element.Value, strict);

		/// <summary>HKEY_LOCAL_MACHINE or its short forms HKLM, HKCU, HKCR, HKU, HKCC.</summary>
		public static RegistryHive AsRegistryHive(this string value)
		{
			switch ((value ?? string.Empty).Trim().ToUpperInvariant())
			{
				case "HKLM":
				case "HKEY_LOCAL_MACHINE":
					return RegistryHive.LocalMachine;
				case "HKCU":
				case "HKEY_CURRENT_USER":
					return RegistryHive.CurrentUser;
				case "HKCR":
				case "HKEY_CLASSES_ROOT":
					return RegistryHive.ClassesRoot;
				case "HKU":
				case "HKEY_USERS":
					return RegistryHive.Users;
				case "HKCC":
				case "HKEY_CURRENT_CONFIG":
					return RegistryHive.CurrentConfig;
				default:
					return AsEnum<RegistryHive>(value);
			}
		}

		public static RegistryHive AsRegistryHive(this XAttribute attribute) => AsRegistryHive(attribute?.Value);

		/// <summary>REG_SZ style names or the RegistryValueKind names; missing gives String.</summary>
		public static RegistryValueKind AsRegistryValueKind(this string value)
		{
			switch ((value ?? string.Empty).Trim().ToUpperInvariant())
			{
				case "":
				case "REG_SZ":
					return RegistryValueKind.String;
				case "REG_EXPAND_SZ":
					return RegistryValueKind.ExpandString;
				case "REG_DWORD":
					return RegistryValueKind.DWord;
				case "REG_QWORD":
					return RegistryValueKind.QWord;
				case "REG_MULTI_SZ":
					return RegistryValueKind.MultiString;
				case "REG_BINARY":
					return RegistryValueKind.Binary;
				default:
					return AsEnum<RegistryValueKind>(value);
			}
		}

		public static RegistryValueKind AsRegistryValueKind(this XAttribute attribute) => AsRegistryValueKind(attribute?.Value);

		/// <summary>Registry32, Registry64 or Default (also 32/64); missing gives Default.</summary>
		public static RegistryExtensions.RegistryView AsRegistryView(this string value)
		{
			switch ((value ?? string.Empty).Trim().ToUpperInvariant())
			{
				case "":
				case "DEFAULT":
					return RegistryExtensions.RegistryView.Default;
				case "32":
				case "REGISTRY32":
					return RegistryExtensions.RegistryView.Registry32;
				case "64":
				case "REGISTRY64":
					return RegistryExtensions.RegistryView.Registry64;
				default:
					return AsEnum<RegistryExtensions.RegistryView>(value);
			}
		}

		public static RegistryExtensions.RegistryView AsRegistryView(this XAttribute attribute) => AsRegistryView(attribute?.Value);

		/// <summary>
		/// Saves through a temporary file that then replaces the target, so a failed save leaves
		/// the previous file intact.
		/// </summary>
		public static void SafeSave(this XDocument document, string path, Log.TiLogger logger, SystemWrapper.IO.IFileWrap fileWrap)
		{
			var temp = path + ".tmp";
			document.Save(temp);
			if (fileWrap.Exists(path))
				fileWrap.Delete(path);
			fileWrap.Move(temp, path);
			logger.Debug("Saved {0}", path);
		}

		public static XElement ToXElement(this TcLocalizedString text, XName name)
		{
			return new XElement(name, text.Translations.Select(t => new XElement("Text", new XAttribute("Language", t.Key), t.Value)));
		}
	}
}
