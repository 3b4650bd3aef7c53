/*
 * During preparation, builds the directory tree under the document's Directories element and
 * creates on disk only the branch whose Id is TEMP_FILES, extracting that branch's files from the
 * package. Prepare expands every Name attribute in place, lets the directory expander and file
 * enumerator complete the tree, and then looks for TEMP_FILES, first among the direct children and
 * then among all nested Directory elements. InstallItem recurses through Directory and File
 * elements and builds each path from the Names of the enclosing Directory elements. Progress is
 * recorded in Created and Installed attributes on the XML.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Component.Services;
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Interfaces.Package;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Interfaces.XmlHelpers;
using Valdano.Installation.Log;

namespace Valdano.Installation.Component.Actions
{
	[TcAction("ExtractTempFiles")]
	public class TcExtractTempFiles : TcAction, TiPreparableAction
	{
		/// <summary>
		/// Root of the document holding this action, since Directories is found there and not under
		/// the action element.
		/// </summary>
		private XElement Root { get; set; }
		private readonly TiFileEnumerator fileEnumerator;
		private readonly TiDirectoryExpander directoryExpander;
		private readonly TiPackage m_package;
		private readonly TcBackwardCompatibility backwardCompatibility;

		public TcExtractTempFiles(TiLogger logger, TiPackageInstaller installationController,
			TiStringExpander stringExpander, TiFileEnumerator  fileEnumerator, TiDirectoryExpander directoryExpander, XElement self, TcBackwardCompatibility backwardCompatibility)
			: base(logger, installationController, stringExpander, self)
		{
			this.fileEnumerator = fileEnumerator;
			this.directoryExpander = directoryExpander;
			// Document is null for an element that is not part of an XDocument, and Root is then
			// null as well.
			Root = self.Document?.Root;
			m_package = installationController.Package;
			this.backwardCompatibility = backwardCompatibility;
		}

		public void Prepare()
		{
			var directoriesElement = Root.Element("Directories");
			ExpandPathes(directoriesElement);
			directoryExpander.ExpandDirectories(directoriesElement);
			fileEnumerator.EnumerateFiles(directoriesElement, InstallationController.Package, StringExpander, Properties, backwardCompatibility.IsTrailingBackslashCompatibilityEnabled);
			// Direct children are searched first, so a top-level element with Id TEMP_FILES wins
			// over a nested Directory with the same Id.
			var item = directoriesElement?.Elements().FirstOrDefault(e => Equals(e.Attribute("Id").AsString(), "TEMP_FILES"));
			if (item == null)
				item = directoriesElement?.Descendants("Directory").FirstOrDefault(e => Equals(e.Attribute("Id").AsString(), "TEMP_FILES"));
			InstallItem(item);
		}

		/// <summary>
		/// Writes the expanded values over the Name attributes and then marks Directories with
		/// Expanded=True, so repeated calls on the same document do not expand the values a second
		/// time.
		/// </summary>
		private void ExpandPathes(XElement directoriesElement)
		{
			if (directoriesElement.Attribute("Expanded").AsBoolean(false))
				return;
			foreach (var element in directoriesElement.Descendants().Where(x => x.Attributes("Name").Any()))
			{
				var expandedAttribute = StringExpander.ExpandString(element.RequiredAttribute("Name").Value, Properties);
				// An empty name is rejected because combining it would silently resolve to the
				// parent directory.
				if (string.IsNullOrEmpty(expandedAttribute))
					throw new TcConfigurationError("Path resolves to empty value");
				element.RequiredAttribute("Name").Value = expandedAttribute;
			}
			directoriesElement.SetAttributeValue("Expanded", "True");
		}

		private void InstallItem(XElement item)
		{
			// A null item means no TEMP_FILES element was found; the method returns after a
			// warning and nothing is extracted.
			if (item == null)
			{
				Logger.Warn("ID \"TEMP_FILES\" is missing in Direcotries definition! Nothing was extracted.");
				return;
			}

			switch (item.Name.LocalName)
			{
				case "Directory":
					InstallDirectory(item);
					break;

				case "File":
					InstallFile(item);
					break;

				// Any other element name is a configuration error, and the message includes the
				// line number when the XML was loaded with line information.
				default:
					IXmlLineInfo lineInfo = item;
					if (lineInfo.HasLineInfo())
						throw new TcConfigurationError(string.Format("Unsupported element found under Directories: {0} (line {1})",
							item.Name.LocalName, lineInfo.LineNumber));
					throw new TcConfigurationError(string.Format("Unsupported element found under Directories: {0}",
						item.Name.LocalName));
			}
		}

		private void InstallDirectory(XElement item)
		{
			// A Directory whose condition fails is skipped together with everything beneath it.
			if (!CheckCondition(item))
			{
				return;
			}

			string path = GetExpandedItemPath(item);
			if (string.IsNullOrEmpty(path))
				throw new TcConfigurationError("Path resolves to empty value");

			if (Directory.Exists(path))
			{
				Logger.Debug("Existing Dir: {0}", path);
				// Created is False for a directory that already existed and True for one made
				// here.
				item.SetAttributeValue("Created", "False");
			}
			else
			{
				Logger.Debug("Creating Dir: {0}", path);
				Directory.CreateDirectory(path);
				item.SetAttributeValue("Created", "True");
			}
			// Proceed with sub items
			foreach (var element in item.Elements())
			{
				InstallItem(element);
			}
		}

		/// <summary>
		/// Only a File element with a Source attribute is handled. Its condition is checked only in
		/// that case, and Installed is set before the package extraction runs.
		/// </summary>
		private void InstallFile(XElement item)
		{
			string path = GetExpandedItemPath(item);
			var extractAttribute = item.Attribute("Source");
			if (extractAttribute != null)
			{
				if (!CheckCondition(item))
				{
					return;
				}

				Logger.Debug("Installing File: {0}", path);
				item.SetAttributeValue("Installed", "True");
				m_package.Extract(extractAttribute.Value, path);
				return;
			}

		}

		private string GetExpandedItemPath(XElement item)
		{
			// Ancestors lists the nearest Directory first, so Reverse puts the outermost first
			// before folding. Example: Directory "C:" containing Directory "Temp" containing File
			// "a.txt" folds "" to "C:" to "C:\Temp", and the final combine gives "C:\Temp\a.txt".
			var path = item.Ancestors("Directory")
				.Attributes("Name")
				.Select(a => a.Value)
				.Reverse()
				.Aggregate(string.Empty, MyPathCombine);

			return MyPathCombine(path, item.RequiredAttribute("Name").Value);
		}

		/// <summary>
		/// A bare drive such as "C:" gets a backslash first, because Path.Combine("C:", "Temp")
		/// would give the drive-relative "C:Temp".
		/// </summary>
		private static string MyPathCombine(string path1, string path2)
		{
			if (path1.Length == 2 && path1[1] == ':')
				path1 += @"\";

			return Path.Combine(path1, path2);
		}
	}
}
