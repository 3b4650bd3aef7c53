/*
 * Indexes a zip archive by walking the local file headers from the start of the stream. For each
 * entry it records the name, sizes, compression method and data offset without reading any data.
 * The scan ends at the first record whose signature is not the local-header one. GetStream later
 * wraps an entry's range in a SubStream, and DeleteAndSave and UpdateAndSave rebuild the archive
 * through a ZIPWriter. The reader keeps the stream for random access, and Dispose closes it.
 */
namespace Atom
{
	using System;
	using System.Text;
	using System.Collections.Generic;
	using System.IO;
	using System.Runtime.InteropServices;

	/// <summary>
	/// A class that can read the contents of a zip archive.
	/// </summary>
	/// <example><code>
	/// using (ZIPReader reader = new ZIPReader("foo.zip")) {
	///		MemoryStream data = reader.GetStream("bar.txt") as MemoryStream;
	///		string contents = Encoding.ASCII.GetString(data.GetBuffer());
	///
	///		Console.WriteLine(contents);
	/// }
	/// </code></example>
	public class ZIPReader : IDisposable
	{
        public ZIPReader(string zipname) : this(new FileStream(zipname, FileMode.Open, FileAccess.Read)) { }

        /// <summary>
		/// Create a reader for the archive contained in a stream.
		/// </summary>
		/// <param name="stm">The archive stream.</param>
		public ZIPReader(Stream stm)
		{
			mStream = stm;

			// Read all of the sections in the stream. We don't actually reader the file
			// data just yet, just all of the names and sections (so we can provide
			// random access later).
			int offset = 0;
			BinaryReader reader = new BinaryReader(mStream);
			while (true)
			{
				// Read the header
				mStream.Position = offset;
				// Reads the 30-byte fixed header at offset; Pack = 1 on Header leaves no padding.
				reader.Read(mBuffer, 0, Marshal.SizeOf(typeof(Header)));
				offset += Marshal.SizeOf(typeof(Header));
				Header header = new Header(mBuffer);

				// Make sure it's the right kind of header
				if (header.Sign != 0x04034b50) {
					// Any other signature, such as the central directory after the last entry,
					// ends the scan.
					break;
				}

				// Skip past the header data
				offset += header.FileNameLen + header.ExtraLen;

				// Read the section name
				if (header.FileNameLen >= mBuffer.Length) {
					// Grows the buffer to hold the name plus a terminating zero; the buffer never
					// shrinks.
					mBuffer = new byte[header.FileNameLen + 1];
				}
				// The stream is still just past the header, so the name is read from there,
				// although offset already points past the name and extra field to the data.
				// Example: a header at 0 with a 7-byte name and no extra field puts the data at
				// 37.
				reader.Read(mBuffer, 0, header.FileNameLen);
				// The zero ends the string for the sbyte* constructor, so a name with an embedded
				// zero byte is cut off at that byte.
				mBuffer[header.FileNameLen] = 0;
				unsafe {
					fixed (byte* b = mBuffer) {
						string name = new string((sbyte*) b);

						// Save the data section information
						Entry e = new Entry(
							header.Size, header.CompressedSize, offset, header.Compression);
						// Dictionary.Add throws on a repeated name, which aborts the constructor.
						mEntries.Add(name, e);
					}
				}

				// Skip to the next bit
				offset += (int) header.CompressedSize;
			}
		}

		public void Dispose()
		{
			if (mStream != null) {
				mStream.Close();
			}
		}

		/// <summary>
		/// Pack = 1 makes the struct match the 30-byte on-disk layout, so the constructor can copy
		/// it straight from the buffer through a pointer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		private struct Header
		{
			public uint Sign;                  // Should always be 0x04034b50
			public ushort Version;
			public ushort Flags;
			public ushort Compression;
			public ushort ModTime;
			public ushort ModDate;
			public uint CRC32;
			public uint CompressedSize;
			public uint Size;
			public ushort FileNameLen;
			public ushort ExtraLen;

			/// <summary>
			/// data must hold at least 30 bytes; mBuffer starts at 256 and only grows, so it always
			/// does.
			/// </summary>
			public Header(byte[] data)
			{
				unsafe {
					fixed (byte* b = data) {
						this = *(Header*) b;
					}
				}
			}
		}

		private struct Entry
		{
			public uint Size;
			public uint CompressedSize;
			/// <summary>
			/// Start of the entry's stored bytes, past its header, name and extra field.
			/// </summary>
			public int Offset;
			public ushort Compression;

			public Entry(uint s, uint c, int o, ushort co)
			{
				Size = s;
				CompressedSize = c;
				Offset = o;
				Compression = co;
			}
		}

        /// <summary>
        /// Writes every entry not named in todelete to outstm, reading each one through GetStream;
        /// names must match exactly.
        /// </summary>
        public void DeleteAndSave(List<string> todelete, Stream outstm)
        {
            using (var writer = new ZIPWriter(outstm))
            {
                foreach (string name in GetFileNames())
                {
                    if (todelete.Contains(name))
                        continue;
                    writer.AddFile(name, GetStream(name).ReadAll());
                }
            }
        }
        /// <summary>
        /// Copies every other entry and then adds data last under newstream, so the call both
        /// replaces an existing entry and adds a new one.
        /// </summary>
        public void UpdateAndSave(string newstream, byte[] data, Stream outstm)
        {
            using (var writer = new ZIPWriter(outstm))
            {
                foreach (string name in GetFileNames())
                {
                    if (name == newstream)
                        continue;
                    writer.AddFile(name, GetStream(name).ReadAll());
                }
                writer.AddFile(newstream, data);
            }
        }

		/// <summary>
		/// Get all the filenames contained within the archive.
		/// </summary>
		public IEnumerable<string> GetFileNames()
		{
            // Names come in the dictionary's enumeration order.
            foreach (string name in mEntries.Keys)
                yield return name;
		}

		/// <summary>
		/// Returns whether or not the archive contains a stream with the given
		/// name.
		/// </summary>
		/// <param name="name">The stream name.</param>
		public bool HasStream(string name)
		{
			return mEntries.ContainsKey(name);
		}

		/// <summary>
		/// Returns a read-only stream for accessing data contained in a particular
		/// archive stream section.
		/// </summary>
		/// <param name="name">The file name inside the archive.</param>
		public Stream GetStream(string name)
		{
			// An unknown name throws KeyNotFoundException. SubStream gets the entry's data offset,
			// its uncompressed Size and its compression method.
			Entry e = mEntries[name];
			return new SubStream(mStream, e.Offset, (int) e.Size, e.Compression);
		}

		private Stream mStream;
		private Dictionary<string, Entry> mEntries = new Dictionary<string, Entry>();
		private byte[] mBuffer = new byte[256];
	}
}
