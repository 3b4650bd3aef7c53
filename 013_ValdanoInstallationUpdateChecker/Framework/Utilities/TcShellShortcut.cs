using System;
using System.IO;
using System.Text;

namespace com.valdano.de.Utilities.IO.ShellLink
{
	/// <summary>
	/// Writes a Windows shortcut (.lnk, Shell Link Binary File Format) on Save: the target as
	/// relative path, working directory, arguments, description and icon, all as Unicode
	/// string data.
	/// </summary>
	public sealed class TcShellShortcut : IDisposable
	{
		[Flags]
		public enum ShortcutFlags : uint
		{
			HasName = 0x4,
			HasRelativePath = 0x8,
			HasWorkingDir = 0x10,
			HasArguments = 0x20,
			HasIconLocation = 0x40,
			IsUnicode = 0x80,
			/// <summary>The target is run as administrator.</summary>
			RunAsAdmin = 0x2000,
		}

		private readonly string linkPath;

		public TcShellShortcut(string linkPath)
		{
			this.linkPath = linkPath;
		}

		public string Path { get; set; }
		public string Arguments { get; set; }
		public string Description { get; set; }
		public string WorkingDirectory { get; set; }
		public string IconPath { get; set; }
		public int IconIndex { get; set; }

		/// <summary>Extra link flags (e.g. RunAsAdmin).</summary>
		public uint Flags { get; set; }

		public void Save()
		{
			var flags = (ShortcutFlags)Flags | ShortcutFlags.IsUnicode;
			if (Description != null) flags |= ShortcutFlags.HasName;
			if (Path != null) flags |= ShortcutFlags.HasRelativePath;
			if (WorkingDirectory != null) flags |= ShortcutFlags.HasWorkingDir;
			if (Arguments != null) flags |= ShortcutFlags.HasArguments;
			if (IconPath != null) flags |= ShortcutFlags.HasIconLocation;

			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(linkPath)));
			using (var writer = new BinaryWriter(File.Create(linkPath), Encoding.Unicode))
			{
				writer.Write(0x4C); // header size
				writer.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
				writer.Write((uint)flags);
				writer.Write(0u); // file attributes
				writer.Write(0L); // creation time
				writer.Write(0L); // access time
				writer.Write(0L); // write time
				writer.Write(0u); // file size
				writer.Write(IconIndex);
				writer.Write(1); // show normal
				writer.Write((ushort)0); // hot key
				writer.Write((ushort)0);
				writer.Write(0u);
				writer.Write(0u);

				foreach (var text in new[] { Description, Path, WorkingDirectory, Arguments, IconPath })
				{
					if (text == null)
						continue;
					writer.Write((ushort)text.Length);
					writer.Write(Encoding.Unicode.GetBytes(text));
				}
				writer.Write(0u); // terminal block
			}
		}

		public void Dispose()
		{
		}
	}
}
