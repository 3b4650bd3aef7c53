// Stands in for the SystemWrapper library: wrappers over System.IO.File and Directory, so code
// can be given other implementations. Each member calls the framework method of the same name.
using System.IO;
using System.Linq;

namespace SystemWrapper.IO
{
	public interface IFileWrap
	{
		bool Exists(string path);
		void Copy(string sourceFileName, string destFileName);
		void Copy(string sourceFileName, string destFileName, bool overwrite);
		void Delete(string path);
		void Move(string sourceFileName, string destFileName);
		void Replace(string sourceFileName, string destinationFileName, string destinationBackupFileName);
		void SetAttributes(string path, FileAttributes fileAttributes);
		string ReadAllText(string path);
		string ReadAllText(string path, System.Text.Encoding encoding);
		void WriteAllText(string path, string contents);
		StreamReader OpenText(string path);
		IFileInfoWrap GetFileInfo(string fileName);
	}

	public interface IDirectoryWrap
	{
		bool Exists(string path);
		IDirectoryInfoWrap CreateDirectory(string path);
		void Delete(string path);
		void Delete(string path, bool recursive);
		string[] GetFiles(string path);
		string[] GetFiles(string path, string searchPattern, SearchOption searchOption);
		string[] GetDirectories(string path);
		string[] GetFileSystemEntries(string path);
		IDirectoryInfoWrap GetDirectoryInfo(string path);
	}

	public interface IFileSystemInfoWrap
	{
		string Name { get; }
		string FullName { get; }
	}

	public interface IFileInfoWrap : IFileSystemInfoWrap
	{
		long Length { get; }
	}

	public interface IDirectoryInfoWrap : IFileSystemInfoWrap
	{
		IFileSystemInfoWrap[] GetFileSystemInfos();
	}

	public class FileWrap : IFileWrap
	{
		public bool Exists(string path) => File.Exists(path);
		public void Copy(string sourceFileName, string destFileName) => File.Copy(sourceFileName, destFileName);
		public void Copy(string sourceFileName, string destFileName, bool overwrite) => File.Copy(sourceFileName, destFileName, overwrite);
		public void Delete(string path) => File.Delete(path);
		public void Move(string sourceFileName, string destFileName) => File.Move(sourceFileName, destFileName);
		public void Replace(string sourceFileName, string destinationFileName, string destinationBackupFileName) => File.Replace(sourceFileName, destinationFileName, destinationBackupFileName);
		public void SetAttributes(string path, FileAttributes fileAttributes) => File.SetAttributes(path, fileAttributes);
		public string ReadAllText(string path) => File.ReadAllText(path);
		public string ReadAllText(string path, System.Text.Encoding encoding) => File.ReadAllText(path, encoding);
		public void WriteAllText(string path, string contents) => File.WriteAllText(path, contents);
		public StreamReader OpenText(string path) => File.OpenText(path);
		public IFileInfoWrap GetFileInfo(string fileName) => new FileInfoWrap(new FileInfo(fileName));
	}

	public class DirectoryWrap : IDirectoryWrap
	{
		public bool Exists(string path) => Directory.Exists(path);
		public IDirectoryInfoWrap CreateDirectory(string path) => new DirectoryInfoWrap(Directory.CreateDirectory(path));
		public void Delete(string path) => Directory.Delete(path);
		public void Delete(string path, bool recursive) => Directory.Delete(path, recursive);
		public string[] GetFiles(string path) => Directory.GetFiles(path);
		public string[] GetFiles(string path, string searchPattern, SearchOption searchOption) => Directory.GetFiles(path, searchPattern, searchOption);
		public string[] GetDirectories(string path) => Directory.GetDirectories(path);
		public string[] GetFileSystemEntries(string path) => Directory.GetFileSystemEntries(path);
		public IDirectoryInfoWrap GetDirectoryInfo(string path) => new DirectoryInfoWrap(new DirectoryInfo(path));
	}

	public class FileInfoWrap : IFileInfoWrap
	{
		private readonly FileInfo info;
		public FileInfoWrap(FileInfo info) { this.info = info; }
		public string Name => info.Name;
		public string FullName => info.FullName;
		public long Length => info.Length;
	}

	public class DirectoryInfoWrap : IDirectoryInfoWrap
	{
		private readonly DirectoryInfo info;
		public DirectoryInfoWrap(DirectoryInfo info) { this.info = info; }
		public string Name => info.Name;
		public string FullName => info.FullName;

		public IFileSystemInfoWrap[] GetFileSystemInfos()
		{
			return info.GetFileSystemInfos().Select(i => i is FileInfo f ? (IFileSystemInfoWrap)new FileInfoWrap(f) : new DirectoryInfoWrap((DirectoryInfo)i)).ToArray();
		}
	}
}
