/*
 * Fills an XML layout with data from a package. Every descendant that carries a Source attribute
 * is resolved against the package, after optional property expansion. A Directory source is
 * replaced by nested Directory and File elements for each entry found under that path; any other
 * element just gets the file's Size. The list of sources is taken before any element is added, so
 * File elements created here, which carry their own Source, are not visited again. A missing
 * source raises TcConfigurationError.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Xml.XPath;
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Interfaces.Package;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Interfaces.XmlHelpers;

namespace Valdano.Installation.Component.Services
{
	internal class TcFileEnumerator : TiFileEnumerator
	{
		public void EnumerateFiles(XElement baseElement, TiPackage package)
		{
			EnumerateFiles(baseElement, package, null, null);
		}

		public void EnumerateFiles(XElement baseElement, TiPackage package, TiStringExpander stringExpander,
			TiPropertyService properties)
		{
			EnumerateFiles(baseElement, package, stringExpander, properties, false);
		}

		public void EnumerateFiles(XElement baseElement, TiPackage package, TiStringExpander stringExpander,
			TiPropertyService properties, bool useTrailingBackslashCompatibility)
		{
			// workaround StyleCop
			if (baseElement == null) return;

			var childrenWithSource = baseElement.Descendants()
				.Where(e => e.Attribute("Source") != null)
				.ToList();

			foreach (var child in childrenWithSource)
			{
				var sourceAttribute = child.RequiredAttribute("Source");
				// Without an expander, or if the expander returns null, the raw attribute text is
				// used.
				var sourcePath = stringExpander?.ExpandString(sourceAttribute.Value, properties)
					?? sourceAttribute.Value;

				// expand directories
				if (child.Name.LocalName == "Directory")
				{
					var entries = package.GetEntries(sourcePath).ToList();
					if (!entries.Any())
					{
						throw new TcConfigurationError("Source path \"" + sourcePath + "\" not found in package");
					}

					// Source is dropped so that the Directory now describes its content instead of
					// a package path.
					sourceAttribute.Remove();
					foreach (var entry in entries)
					{
						var relativePath = GetRelativePath(entry, sourcePath, useTrailingBackslashCompatibility);
						EnsureEntry(child, entry, relativePath);
					}
				}
				// all other elements
				else
				{
					var fileEntry = package.GetFileEntry(sourcePath);
					if (fileEntry == null)
					{
						throw new TcConfigurationError("Source path \"" + sourcePath + "\" not found in package");
					}

					// Size comes from the package's file entry for the expanded path.
					child.SetAttributeValue("Size", fileEntry.Size);
				}
			}
		}

		private string GetRelativePath(TiPackageEntry entry, string basePath, bool useBackslashCompatibility)
		{
			string relativePath;
			if (useBackslashCompatibility)
			{
				// Using a regex to ignore the case of the basePath when replacing it.
				// Regex is more compute intense so only use this when
				// a) we actually need the backslash compatibility needed to
				//    remove the bogus trailing backslashes
				// b) case sensitivity can be an issue (e.g. between package.manifest
				//    and the actual file names)
				var pattern = basePath + Path.DirectorySeparatorChar;
				pattern = Regex.Escape(pattern);
				var regex = new Regex(pattern, RegexOptions.IgnoreCase);
				// Only the first case-insensitive match is removed, and it need not be at the
				// start; base "Bin" and entry "bin\x\a.dll" give "x\a.dll" on Windows.
				relativePath = regex.Replace(entry.Path, string.Empty, 1);
			}
			else
			{
				// The prefix is stripped but its separator is left in place, so "bin\x\a.dll"
				// under "bin" becomes "\x\a.dll"; EnsureEntry drops the empty leading segment.
				relativePath = entry.Path.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)
					? entry.Path.Substring(basePath.Length)
					: entry.Path;
			}
			return relativePath;
		}

		private static void EnsureEntry(XElement root, TiPackageEntry entry, string relativePath)
		{
			var segments = relativePath.Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
			// Every segment but the last is a folder, found or created from root downward;
			// "x\y\a.dll" yields Directory x, then y, then File a.dll inside y.
			var parentElement = segments.Take(segments.Length - 1).Aggregate(root, EnsureDirectoryEntry);
			if (entry.IsDirectory)
			{
				EnsureDirectoryEntry(parentElement, segments.Last());
			}
			else
			{
				EnsureFileEntry(parentElement, segments.Last(), entry.Path, entry.Size);
			}
		}

		private static XElement EnsureDirectoryEntry(XElement parentElement, string name)
		{
			// Names compare case-sensitively, so "Bin" and "bin" become separate Directory
			// elements.
			var element = parentElement.Elements("Directory")
				.FirstOrDefault(e => string.Equals(e.Attribute("Name").AsString(), name, StringComparison.Ordinal));

			if (element != null) return element;

			element = new XElement("Directory", new XAttribute("Name", name));
			parentElement.Add(element);
			return element;
		}

		private static void EnsureFileEntry(XElement parentElement, string name, string source, ulong size)
		{
			var element = EnsureFileEntry(parentElement, name);
			// An existing File of that name is reused, and its Source and Size are overwritten
			// with the entry's full package path and size.
			element.SetAttributeValue("Source", source);
			element.SetAttributeValue("Size", size);
		}

		private static XElement EnsureFileEntry(XElement parentElement, string name)
		{
			var xPath = "File[@Name=\"" + name + "\"]";
			var element = parentElement.XPathSelectElement(xPath);
			if (element != null) return element;

			element = new XElement("File", new XAttribute("Name", name));
			parentElement.Add(element);
			return element;
		}
	}
}
