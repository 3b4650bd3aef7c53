using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Valdano.Installation.Interfaces.XmlHelpers;
using Valdano.SemanticVersioning;

namespace Valdano.Installation.Interfaces.Services.Inventory
{
	/// <summary>
	/// One package version known to the inventory: installed, available or gone. Items are
	/// immutable; a status change makes a copy (ctor(item, status)).
	/// </summary>
	public class TcInventoryItem
	{
		public TcInventoryItem(string id, TcSemanticVersion version, TcLocalizedString displayName, TeInventoryItemType itemType, Uri source,
			TeInventoryItemStatus status = TeInventoryItemStatus.None, IEnumerable<TcDependency> dependencies = null,
			IEnumerable<XElement> additionalInfo = null, TcLocalizedString description = null)
			: this(id, version, displayName, itemType, source, status, dependencies, additionalInfo, description, null)
		{
		}

		public TcInventoryItem(string id, TcSemanticVersion version, TcLocalizedString displayName, TeInventoryItemType itemType, Uri source,
			TeInventoryItemStatus status, IEnumerable<TcDependency> dependencies, IEnumerable<XElement> additionalInfo,
			TcLocalizedString description, string group)
		{
			Id = id ?? throw new ArgumentNullException(nameof(id));
			SemanticVersion = version ?? throw new ArgumentNullException(nameof(version));
			DisplayName = displayName ?? new TcLocalizedString(id);
			ItemType = itemType;
			Source = source;
			Status = status;
			Dependencies = (dependencies ?? Enumerable.Empty<TcDependency>()).ToList();
			AdditionalInfo = (additionalInfo ?? Enumerable.Empty<XElement>()).ToList();
			Description = description;
			Group = group;
		}

		public TcInventoryItem(TcInventoryItem item, TeInventoryItemStatus status)
			: this(item.Id, item.SemanticVersion, item.DisplayName, item.ItemType, item.Source, status, item.Dependencies,
				item.AdditionalInfo, item.Description, item.Group)
		{
		}

		/// <summary>Reads the form written by ToXElement.</summary>
		public TcInventoryItem(XElement element)
			: this(element.RequiredAttribute("Id").Value,
				TcSemanticVersion.Parse(element.RequiredAttribute("Version").Value, false),
				element.Element("DisplayName").AsLocalizedString(),
				ParseEnum(element.Attribute("ItemType"), TeInventoryItemType.UifPackage),
				element.Attribute("Source") == null ? null : new Uri(element.Attribute("Source").Value, UriKind.RelativeOrAbsolute),
				ParseEnum(element.Attribute("Status"), TeInventoryItemStatus.None),
				(element.Element("Dependencies")?.Elements("Dependency") ?? Enumerable.Empty<XElement>())
					.Select(d => new TcDependency(ParseEnum(d.Attribute("Kind"), TeDependencyKind.Requires), d.RequiredAttribute("Package").Value,
						(string)d.Attribute("Version"), (string)d.Attribute("Description"))),
				element.Element("AdditionalInfo")?.Elements(),
				element.Element("Description").AsLocalizedString(),
				(string)element.Attribute("Group"))
		{
		}

		private static T ParseEnum<T>(XAttribute attribute, T fallback) where T : struct
		{
			return attribute == null ? fallback : (T)Enum.Parse(typeof(T), attribute.Value, true);
		}

		public string Id { get; }
		public TcSemanticVersion SemanticVersion { get; }
		public Version Version => (Version)SemanticVersion;
		public TcLocalizedString DisplayName { get; }
		public string Name => DisplayName.ToString();
		public TeInventoryItemType ItemType { get; }
		public Uri Source { get; }
		public TeInventoryItemStatus Status { get; }
		public List<TcDependency> Dependencies { get; }
		public List<XElement> AdditionalInfo { get; }
		public TcLocalizedString Description { get; }
		public string Group { get; }

		/// <summary>A fix package is one with a Fixes dependency; it fixes the package named there.</summary>
		public bool IsFixPackage => Dependencies.Any(d => d.Kind == TeDependencyKind.Fixes);

		public string FixesPackageId => Dependencies.FirstOrDefault(d => d.Kind == TeDependencyKind.Fixes)?.Package;

		/// <summary>Set in the package summary: an older version may replace a newer one.</summary>
		public bool DowngradeAllowed => GetFlag("DowngradeAllowed");

		/// <summary>Set in the package summary: the package counts as installed by the user even when a dependency pulled it in.</summary>
		public bool ForceManual => GetFlag("ForceManual");

		private bool GetFlag(string name)
		{
			return AdditionalInfo.Any(e => e.Name.LocalName == name && e.AsBoolean(false));
		}

		public bool EqualsId(string id, bool ignoreCase = true)
		{
			return string.Equals(Id, id, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
		}

		/// <summary>Same package id and version.</summary>
		public bool IsSamePackage(TcInventoryItem other)
		{
			return other != null && EqualsId(other.Id, true) && SemanticVersion.Equals(other.SemanticVersion);
		}

		public XElement ToXElement()
		{
			var element = new XElement("Package",
				new XAttribute("Id", Id),
				new XAttribute("Version", SemanticVersion.ToString()),
				new XAttribute("ItemType", ItemType),
				new XAttribute("Status", Status));
			if (Source != null)
				element.Add(new XAttribute("Source", Source.OriginalString));
			if (Group != null)
				element.Add(new XAttribute("Group", Group));
			element.Add(DisplayName.ToXElement("DisplayName"));
			if (Description != null)
				element.Add(Description.ToXElement("Description"));
			if (Dependencies.Any())
			{
				element.Add(new XElement("Dependencies", Dependencies.Select(d => new XElement("Dependency",
					new XAttribute("Kind", d.Kind), new XAttribute("Package", d.Package), new XAttribute("Version", d.VersionSpecification)))));
			}
			if (AdditionalInfo.Any())
				element.Add(new XElement("AdditionalInfo", AdditionalInfo));
			return element;
		}

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "{0} {1}", Id, SemanticVersion);
		}
	}

	/// <summary>A planned action on one package.</summary>
	public class TcInventoryPlanItem
	{
		public TcInventoryPlanItem(TeInventoryAction action, TcInventoryItem item)
		{
			Action = action;
			Item = item;
		}

		public TeInventoryAction Action { get; set; }
		public TcInventoryItem Item { get; }

		public override string ToString()
		{
			return string.Format("{0} {1}", Action, Item);
		}
	}

	/// <summary>A package of an update plan with the version installed now (null when none).</summary>
	public class TcInventoryItemWithExistingVersion
	{
		public TcInventoryItemWithExistingVersion(TcInventoryItem item, TcSemanticVersion existingVersion)
		{
			Item = item;
			ExistingVersion = existingVersion;
		}

		public TcInventoryItem Item { get; }
		public TcSemanticVersion ExistingVersion { get; }
	}
}
