/*
 * Writes a ZIP archive sequentially. AddFile Deflate-compresses each entry in memory and writes
 * its local header, name and data at the stream's current position, while recording the header and
 * its offset. Dispose then appends the central directory and end record built from those records.
 * All AddFile calls must come before Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO.Compression;

namespace Atom
{
	public class ZIPWriter : IDisposable
	{
		/// <summary>
		/// Pack = 1 keeps the struct byte-for-byte equal to the 30-byte ZIP local file header, so
		/// it can be copied to the stream through a pointer.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		struct Header
		{
			public uint Sign;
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

			public Header(byte[] data)
			{
				unsafe
				{
					fixed (byte* p = data)
					{
						this = *(Header*)p;
					}
				}
			}
		}

		/// <summary>
		/// The packed 46-byte central directory record; the constructor copies the entry's sizes,
		/// CRC, method and name length and zeroes the rest.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		struct Header2
		{
			public uint Sign;
			public ushort Version;
			public ushort CreatorVersion;
			public ushort Flags;
			public ushort Compression;
			public ushort ModTime;
			public ushort ModDate;
			public uint CRC32;
			public uint CompressedSize;
			public uint Size;
			public ushort FileNameLen;
			public ushort ExtraLen;
			public ushort FileCommentLen;
			public ushort DiskNum;
			public ushort InternalAtt;
			public uint ExternalAtt;
			public uint LocalHeaderOffset;

			public Header2(Header h)
			{
				Sign = 0x02014b50;
				Version = h.Version;
				CreatorVersion = Flags = ModTime = ModDate = 0;
				Compression = h.Compression;
				CRC32 = h.CRC32;
				CompressedSize = h.CompressedSize;
				Size = h.Size;
				FileNameLen = h.FileNameLen;
				ExtraLen = FileCommentLen = DiskNum = InternalAtt = 0;
				ExternalAtt = LocalHeaderOffset = 0;
			}
		}

		Stream mStream;
		List<long> LocalFileHeaderOffsets = new List<long>();
		List<Header> LocalFileHeaders = new List<Header>();
		List<string> LocalFilenames = new List<string>();

		public ZIPWriter(Stream stm)
		{
			mStream = stm;
		}

		public void AddFile(string name, byte[] data)
		{
			Header h = new Header();

			h.CRC32 = CRC32.Compute(data);

			MemoryStream ms = new MemoryStream();
			using (Stream strm = new DeflateStream(ms, CompressionMode.Compress))
			{
				strm.Write(data, 0, data.Length);
			}
			byte[] output = ms.ToArray();
			// Empty data deflates to nothing here; an entry needs at least an empty final block.
			if (output.Length == 0) output = new byte[] { 3, 0 };

			h.CompressedSize = (uint)output.Length;
			h.Compression = 8;
			h.FileNameLen = (ushort)name.Length;
			h.Sign = 0x04034b50;
			h.Size = (uint)data.Length;
			h.Version = 20;

			LocalFileHeaders.Add(h);
			LocalFilenames.Add(name);
			// Offsets come from the stream's Position, so the stream must support it; they are
			// later cast to 32 bits.
			LocalFileHeaderOffsets.Add(mStream.Position);

			int nSize = Marshal.SizeOf(typeof(Header));
			byte[] hdata = new byte[nSize];
			unsafe
			{
				fixed (byte* p = hdata)
				{
					*(Header*)p = h;
				}
			}
			mStream.Write(hdata, 0, nSize);

			OutputFilename(name);
			mStream.Write(output, 0, output.Length);
		}

		void OutputFilename(string name)
		{
			// Each char is cut to its low byte, so FileNameLen equals the number of bytes written.
			byte[] fname = new byte[name.Length];
			for (int i=0; i<name.Length; i++)
				fname[i] = (byte)name[i];
			mStream.Write(fname, 0, fname.Length);
		}

		public void Dispose()
		{
			// write out File Headers
			int nSize = Marshal.SizeOf(typeof(Header2));
			long nHeaderStart = mStream.Position;
			for (int i=0; i<LocalFileHeaders.Count; i++)
			{
				Header2 h = new Header2(LocalFileHeaders[i]);
				h.LocalHeaderOffset = (uint)LocalFileHeaderOffsets[i];

				byte[] hdata = new byte[nSize];
				unsafe
				{
					fixed (byte* p = hdata)
					{
						*(Header2*)p = h;
					}
				}
				mStream.Write(hdata, 0, nSize);
				OutputFilename(LocalFilenames[i]);
			}

			// write out trailer
			BinaryWriter bw = new BinaryWriter(mStream);
			bw.Write(0x06054b50);
			bw.Write(0);
			int nCount = LocalFileHeaders.Count;
			bw.Write((ushort)nCount);
			Atom.Extensions.Write(mStream, (ushort)nCount);
			// Central directory size is one 46-byte record per entry plus its name; for example,
			// names a.txt and b give 2 * 46 + 5 + 1 = 98.
			int nHeaderSize = nCount * nSize;
			foreach (var f in LocalFileHeaders)
				nHeaderSize += f.FileNameLen;
			bw.Write(nHeaderSize);
			bw.Write((int)nHeaderStart);
			bw.Write((short)0);

			// The stream is flushed but left open for the caller.
			mStream.Flush();
		}
	}
}
