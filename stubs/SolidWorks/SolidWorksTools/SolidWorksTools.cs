// Stand-in for SolidWorksTools.dll, the tools library of the SolidWorks API SDK, which can't be had here.
// It holds the add-in registration attribute and the class that writes an add-in's embedded toolbar bitmaps to files
// whose paths are handed to SolidWorks' command groups.
using System;
using System.IO;
using System.Reflection;

namespace SolidWorksTools
{
	/// <summary>Describes an add-in; its registration function writes these values where SolidWorks lists add-ins.</summary>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
	public class SwAddinAttribute : Attribute
	{
		public string Description { get; set; }
		public string Title { get; set; }
		public bool LoadAtStartup { get; set; }
	}
}

namespace SolidWorksTools.File
{
	/// <summary>Writes embedded bitmap resources to temporary files and deletes them again on Dispose.</summary>
	public class BitmapHandler : IDisposable
	{
		readonly System.Collections.Generic.List<string> mFiles = new System.Collections.Generic.List<string>();

		/// <summary>
		/// Copies the embedded resource to a file in the temp folder and returns its path. A resource the assembly
		/// doesn't hold gives an empty path, so the command group shows no icon for it.
		/// </summary>
		public string CreateFileFromResourceBitmap(string fileName, Assembly thisAssembly)
		{
			using (var stream = thisAssembly.GetManifestResourceStream(fileName))
			{
				if (stream == null)
					return "";
				var path = Path.Combine(Path.GetTempPath(), fileName);
				using (var file = System.IO.File.Create(path))
					stream.CopyTo(file);
				mFiles.Add(path);
				return path;
			}
		}

		public void Dispose()
		{
			foreach (var f in mFiles)
			{
				try { System.IO.File.Delete(f); } catch { }
			}
			mFiles.Clear();
		}
	}
}
