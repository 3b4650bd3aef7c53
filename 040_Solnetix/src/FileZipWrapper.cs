/*
 * Builds zip archives with SharpZipLib. ZipFolder walks a folder tree recursively through
 * ZipCurrent, and ZipFile packs a single file. Both stream file contents through WriteFileData in
 * 8 KB chunks. Each entry carries the source file's attributes, last-write time and length. The
 * class is exposed to COM with a fixed GUID and an automatically generated dual interface.
 */
using System;
using Microsoft.VisualBasic;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using System.Runtime.InteropServices;

namespace Solnetix
{
	[Guid("A93FAEAD-8446-4B01-972A-54A4774CA0F0")]
	[ClassInterface(ClassInterfaceType.AutoDual)]
	public class FileZipWrapper
	{
		public FileZipWrapper()
		{
		}

		/// <summary>
		/// The archive is created at dest with ".zip" appended. The finally block closes the stream
		/// a second time and ignores any error from that close.
		/// </summary>
		public void ZipFolder(string source, string dest)
		{
			ZipOutputStream ZipStream = null;
			try
			{
				//Create a stream to write to the filename mention in the dest
				ZipStream = new ZipOutputStream(File.Create(dest + ".zip"));
				ZipCurrent(ZipStream, source, "");
				ZipStream.Close();
			}
			finally
			{
				try
				{
					ZipStream.Close();
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Adds the files directly in root\subFolder, then recurses into each child folder, with
		/// entry names relative to root. For root C:\a and child C:\a\b\c, the first 5 characters
		/// (root plus one separator) are cut, leaving b\c. That remainder becomes the next
		/// subFolder and the entry-name prefix.
		/// </summary>
		protected void ZipCurrent(ZipOutputStream output, string root, string subFolder)
		{
			string[] Files = Directory.GetFiles(root + @"\" + subFolder);
			int I = 0;
			while (I < Files.Length)
			{
				string file = Files[I];
				FileStream FS = File.OpenRead(file);
				string EntryName;
				if (subFolder != "")
				{
					EntryName = subFolder + @"\" + Path.GetFileName(file);
				}
				else
				{
					EntryName = Path.GetFileName(file);
				}
				ZipEntry Entry = new ZipEntry(EntryName);
				FileInfo FI = new FileInfo(file);
				Entry.ExternalFileAttributes = (int)FI.Attributes;
				Entry.DateTime = FI.LastWriteTime;
				Entry.Size = FI.Length;
				WriteFileData(output, FS, Entry);
				
				FS.Close();
				I = checked(I + 1);
			}
			string[] Directories = Directory.GetDirectories(root + @"\" + subFolder);
			checked
			{
				int J;
				for (J = 0; J < Directories.Length; J++)
				{
					string dir = Directories[J];
					dir = Strings.Right(dir, dir.Length - (root.Length + 1));
					ZipCurrent(output, root, dir);
				    
				}

			}
		}

		/// <summary>
		/// Adds the entry, then copies input in 8192-byte reads until Read returns 0. Only the
		/// bytes actually read are written, so a final partial buffer is not padded. The caller
		/// closes input.
		/// </summary>
		protected void WriteFileData(ZipOutputStream output, FileStream input, ZipEntry entry)
		{
			output.PutNextEntry(entry);
			byte[] Data = new byte[8192];

			long BytesRead;
			do
			{
				// read a buffer from the input
				BytesRead = input.Read(Data, 0, Data.Length);
				if (BytesRead > 0)
				{
					// write the buffer to output
					output.Write(Data, 0, (int)BytesRead);
				}
			}
			while (BytesRead != 0);
		}
		
		/// <summary>
		/// Stores one file under its bare file name at dest exactly as given, unlike ZipFolder,
		/// which appends ".zip". Both streams are closed in finally, and close errors are ignored.
		/// </summary>
		public void ZipFile(string source, string dest)
		{
			ZipEntry Entry = new ZipEntry(Path.GetFileName(source));
			FileInfo FI = new FileInfo(source);
			Entry.ExternalFileAttributes = (int)FI.Attributes;
			Entry.DateTime = FI.LastWriteTime;
			Entry.Size = FI.Length;

			FileStream FS = File.OpenRead(source);
			ZipOutputStream ZipStream = new ZipOutputStream(File.Create(dest));
			try
			{
				WriteFileData(ZipStream, FS, Entry);
				ZipStream.Close();
		    
			}
			finally
			{
				try
				{
					ZipStream.Close();
				}
				catch
				{
				}
				try
				{
					FS.Close();
				}
				catch
				{
				}
			}
		}
	}
}
