using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Valdano.Installation.Interfaces.Package;

namespace Valdano.Installation.Package
{
	/// <summary>
	/// Base of both package kinds. Entries are kept by their path relative to the package root
	/// with '\' separators; paths given by callers may use '\' or '/'.
	/// </summary>
	public abstract class TcPackageBase : TiPackage
	{
		private string tempDir;

		protected TcPackageBase(string originalFileName)
		{
			OriginalFileName = originalFileName;
		}

		public string OriginalFileName { get; }

		protected static string Normalize(string path)
		{
			return (path ?? string.Empty).Replace('/', '\\').Trim('\\');
		}

		protected static string ToLocal(string path)
		{
			return Normalize(path).Replace('\\', System.IO.Path.DirectorySeparatorChar);
		}

		/// <summary>Every file of the package (normalized path, size).</summary>
		protected abstract IEnumerable<KeyValuePair<string, ulong>> Files { get; }

		protected abstract Stream OpenFile(string normalizedPath);

		private string FindFile(string path)
		{
			var name = Normalize(path);
			return Files.Select(f => f.Key).FirstOrDefault(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase));
		}

		public Stream GetStream(string path)
		{
			var file = FindFile(path) ?? throw new FileNotFoundException("The package has no file " + path, path);
			return OpenFile(file);
		}

		public bool FileExists(string path) => FindFile(path) != null;

		public bool DirectoryExists(string path)
		{
			var prefix = Normalize(path) + "\\";
			return prefix == "\\" || Files.Any(f => f.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
		}

		public TiPackageEntry GetFileEntry(string path)
		{
			var file = FindFile(path);
			return file == null ? null : new Entry(this, ToLocal(file), file, false, Files.First(f => f.Key == file).Value);
		}

		public IEnumerable<TiPackageEntry> GetEntries(string directoryPath)
		{
			var directory = Normalize(directoryPath);
			var prefix = directory.Length == 0 ? string.Empty : directory + "\\";
			var shown = (directoryPath ?? string.Empty).TrimEnd('\\', '/');
			var result = new List<TiPackageEntry>();
			var folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var file in Files.Where(f => f.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).OrderBy(f => f.Key, StringComparer.Ordinal))
			{
				var rest = file.Key.Substring(prefix.Length).Split('\\');
				for (var i = 1; i < rest.Length; i++)
				{
					var folder = string.Join("\\", rest.Take(i).ToArray());
					if (folders.Add(folder))
						result.Add(new Entry(this, Show(shown, folder), prefix + folder, true, 0));
				}
				result.Add(new Entry(this, Show(shown, string.Join("\\", rest)), file.Key, false, file.Value));
			}
			return result;
		}

		private static string Show(string shown, string relative)
		{
			var local = relative.Replace('\\', System.IO.Path.DirectorySeparatorChar);
			return shown.Length == 0 ? local : shown + System.IO.Path.DirectorySeparatorChar + local;
		}

		public void Extract(string path, string targetPath)
		{
			var file = FindFile(path);
			if (file != null)
			{
				Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(targetPath)));
				using (var source = OpenFile(file))
				using (var target = File.Create(targetPath))
					source.CopyTo(target);
				return;
			}

			var root = Normalize(path);
			var prefix = root.Length == 0 ? string.Empty : root + "\\";
			Directory.CreateDirectory(targetPath);
			foreach (var entry in Files.Where(f => f.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
			{
				var target = System.IO.Path.Combine(targetPath, ToLocal(entry.Key.Substring(prefix.Length)));
				Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
				using (var source = OpenFile(entry.Key))
				using (var output = File.Create(target))
					source.CopyTo(output);
			}
		}

		public string ExtractToTempDir(string path = "")
		{
			if (tempDir == null)
				tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Package_" + Guid.NewGuid().ToString("N"));
			var target = System.IO.Path.Combine(tempDir, ToLocal(path));
			if (!Directory.Exists(target) && !File.Exists(target))
				Extract(path, target);
			return target;
		}

		public void DeleteTempDir()
		{
			if (tempDir != null && Directory.Exists(tempDir))
				Directory.Delete(tempDir, true);
			tempDir = null;
		}

		private sealed class Entry : TiPackageEntry
		{
			private readonly TcPackageBase package;
			private readonly string normalizedPath;

			public Entry(TcPackageBase package, string path, string normalizedPath, bool isDirectory, ulong size)
			{
				this.package = package;
				this.normalizedPath = normalizedPath;
				Path = path;
				IsDirectory = isDirectory;
				Size = size;
			}

			public string Path { get; }
			public string Name => normalizedPath.Substring(normalizedPath.LastIndexOf('\\') + 1);
			public bool IsDirectory { get; }
			public ulong Size { get; }

			public Stream Open()
			{
				if (IsDirectory)
					throw new InvalidOperationException(Path + " is a folder");
				return package.OpenFile(normalizedPath);
			}
		}
	}

	/// <summary>A package in a folder; OriginalFileName is its script file.</summary>
	public class TcExpandedPackage : TcPackageBase
	{
		private readonly string root;

		public TcExpandedPackage(string scriptFile)
			: base(System.IO.Path.GetFullPath(scriptFile))
		{
			root = System.IO.Path.GetDirectoryName(OriginalFileName);
		}

		protected override IEnumerable<KeyValuePair<string, ulong>> Files
		{
			get
			{
				if (!Directory.Exists(root))
					return Enumerable.Empty<KeyValuePair<string, ulong>>();
				return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
					.Select(f => new KeyValuePair<string, ulong>(Normalize(f.Substring(root.Length).Replace(System.IO.Path.DirectorySeparatorChar, '\\')), (ulong)new FileInfo(f).Length))
					.ToList();
			}
		}

		protected override Stream OpenFile(string normalizedPath)
		{
			return File.OpenRead(System.IO.Path.Combine(root, ToLocal(normalizedPath)));
		}
	}

	/// <summary>A package in a zip file (.tciz); its script is the entry component.tcix.</summary>
	public class TcZipPackage : TcPackageBase
	{
		private readonly List<KeyValuePair<string, ulong>> files;

		public TcZipPackage(string zipFile)
			: base(System.IO.Path.GetFullPath(zipFile))
		{
			using (var archive = ZipFile.OpenRead(OriginalFileName))
			{
				files = archive.Entries.Where(e => e.FullName.Length > 0 && !e.FullName.EndsWith("/", StringComparison.Ordinal) && !e.FullName.EndsWith("\\", StringComparison.Ordinal))
					.Select(e => new KeyValuePair<string, ulong>(Normalize(e.FullName), (ulong)e.Length)).ToList();
			}
		}

		protected override IEnumerable<KeyValuePair<string, ulong>> Files => files;

		protected override Stream OpenFile(string normalizedPath)
		{
			using (var archive = ZipFile.OpenRead(OriginalFileName))
			{
				var entry = archive.Entries.First(e => string.Equals(Normalize(e.FullName), normalizedPath, StringComparison.OrdinalIgnoreCase));
				var copy = new MemoryStream();
				using (var stream = entry.Open())
					stream.CopyTo(copy);
				copy.Position = 0;
				return copy;
			}
		}
	}

	/// <summary>
	/// Opens packages: a zip file (.tciz or .zip), a folder holding component.tcix, or a script
	/// (.tcix) file, or any other file (MSI, setup) as the single file of its folder.
	/// </summary>
	public class TcPackageFactory : TiPackageFactory
	{
		public TiPackage OpenPackage(string path)
		{
			if (Directory.Exists(path))
				return new TcExpandedPackage(System.IO.Path.Combine(path, "component.tcix"));

			var extension = System.IO.Path.GetExtension(path).ToLowerInvariant();
			if (extension == ".tciz" || extension == ".zip")
				return new TcZipPackage(path);

			return new TcExpandedPackage(path);
		}

		public TiPackage GetCachePackage(string cacheDirectory)
		{
			var script = Directory.Exists(cacheDirectory)
				? Directory.GetFiles(cacheDirectory, "*.tcix").FirstOrDefault()
				: null;
			return new TcExpandedPackage(script ?? System.IO.Path.Combine(cacheDirectory, "component.tcix"));
		}
	}
}
