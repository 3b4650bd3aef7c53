using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Valdano.Installation.Interfaces.XmlHelpers;

namespace Valdano.Installation.Component.Services
{
	/// <summary>
	/// Expands Directory elements with directory-separators in their Name attribute
	/// into multiple Directory elements.
	/// </summary>
	/// <example>
	/// &lt;Directory Name="Company\Product\Config" /&gt;
	/// 
	/// expands to
	/// 
	/// &lt;Directory Name="Company"&gt;
	///     &lt;Directory Name="Product"&gt;
	///         &lt;Directory Name="Config" /&gt;
	///     &lt;/Directory&gt;
	/// &lt;/Directory&gt;
	/// </example>
	internal class TcDirectoryExpander : TiDirectoryExpander
	{
		public void ExpandDirectories(XElement element)
		{
			// workaround StyleCop
			if (element == null) return;

			// The list is a snapshot because ReplaceWith below changes the element collection
			// while it is being walked.
			var allDirectoryElements = element.Elements("Directory").ToList();

			foreach (var directoryElement in allDirectoryElements)
			{
				// Children are expanded first, so the copy made below already holds expanded
				// subdirectories.
				ExpandDirectories(directoryElement);

				var nameAttribute = directoryElement.Attribute("Name");
				if (nameAttribute != null)
				{
					if (nameAttribute.Value.Contains(Path.DirectorySeparatorChar))
					{
						var pathSegments = SplitPath(nameAttribute.Value);

						// The original is deep-copied to become the innermost element, keeping its
						// attributes and children. Only its Name is reset to the last segment.
						var newDirectoryElement = new XElement(directoryElement);

						var firstDirectoryElement = pathSegments
							// skip last element - this will be the original element
							.Take(pathSegments.Count() - 1)
							.Select(name => new XElement("Directory", new XAttribute("Name", name)))
							// Add new subdirectory as last child of all those newly created
							// elements and original element
							.Union(new[] { newDirectoryElement })
							// Starting from the back, 
							.Reverse()
							// Aggregate from back (innermost element) to forward (outermost element)
							.Aggregate((child, parent) =>
							{
								// add current child as child of parent
								parent.Add(child);
								// continue with parent
								return parent;
							});

						// If splitting yields no segments, for example a Name of just "\", the
						// innermost element is named "\".
						newDirectoryElement.SetAttributeValue("Name", pathSegments.LastOrDefault() ?? @"\");
						directoryElement.ReplaceWith(firstDirectoryElement);
					}
				}
			}
		}

		/// <summary>
		/// A segment ending in the volume separator keeps a trailing separator, so "C:\App" gives
		/// "C:\" and "App". A UNC prefix joins server and share: "\\srv\share\x" gives
		/// "\\srv\share" and "x".
		/// </summary>
		internal static List<string> SplitPath(string path)
		{
			var isUncPath = path.StartsWith(@"\\");

			var splitPath = path.Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries)
				.Select(name => name.EndsWith(Path.VolumeSeparatorChar.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal)
					? name + Path.DirectorySeparatorChar
					: name)
				.ToList();

			// On Unix the root "/" is the first segment, as "C:\" is on Windows.
			if (Path.DirectorySeparatorChar == '/' && path.StartsWith("/", StringComparison.Ordinal) && splitPath.Count > 0)
			{
				splitPath[0] = "/" + splitPath[0];
			}

			if (isUncPath)
			{
				if (splitPath.Count > 1)
				{
					splitPath[0] = @"\\" + splitPath[0] + @"\" + splitPath[1];
					splitPath.RemoveAt(1);
				}
				else
				{
					splitPath[0] = @"\\" + splitPath[0];
				}
			}

			return splitPath;
		}
	}
}
