using System.Collections.Generic;
using System.IO;

namespace Valdano.Installation.Interfaces.Package
{
	/// <summary>
	/// A package: a folder or a zip file. Entry paths are relative to the package root and may
	/// use '\' or '/'.
	/// </summary>
	public interface TiPackage
	{
		/// <summary>The package file (zip) or the script file of an expanded package.</summary>
		string OriginalFileName { get; }

		Stream GetStream(string path);
		bool DirectoryExists(string path);
		bool FileExists(string path);
		TiPackageEntry GetFileEntry(string path);

		/// <summary>All files and folders below the folder, at any depth.</summary>
		IEnumerable<TiPackageEntry> GetEntries(string directoryPath);

		/// <summary>Copies a file or a whole directory of the package to the target path.</summary>
		void Extract(string path, string targetPath);

		/// <summary>Extracts a directory of the package ("" for all) to the package's temp folder and returns its path there.</summary>
		string ExtractToTempDir(string path = "");

		void DeleteTempDir();
	}

	public interface TiPackageEntry
	{
		/// <summary>
		/// Path relative to the package root, with this platform's separator. Entries listed by
		/// GetEntries start with the folder path as it was asked for.
		/// </summary>
		string Path { get; }
		string Name { get; }
		bool IsDirectory { get; }
		ulong Size { get; }
		Stream Open();
	}

	public interface TiPackageFactory
	{
		/// <summary>Opens a .tciz/.zip file or a folder/script file of an expanded package.</summary>
		TiPackage OpenPackage(string path);

		/// <summary>The cached copy of an installed package.</summary>
		TiPackage GetCachePackage(string cacheDirectory);
	}
}
