/*
 * Exposes one entry of a ZIP archive as a read-only, forward-only stream. It either
 * Deflate-decompresses from the entry's start offset or copies stored bytes out of a fixed range
 * of the shared base stream.
 */
using System;
using System.IO;
using System.IO.Compression;


namespace Atom
{
	class SubStream : Stream
	{
		Stream mStream;
		int mnStart;
		int mnLength;
		bool miCompress;
		int mnPosition;

		/// <summary>
		/// Only method codes 8 (Deflate) and 0 (Store) are accepted; any other code throws.
		/// </summary>
		public SubStream(Stream stream, int start, int length, int compression)
		{
			miCompress = compression == 8;
			if (compression != 8 && compression != 0)
				throw new NotImplementedException("ZIPReader can handle only Deflate or Store compression");
			stream.Position = (mnStart = start);
			if (miCompress)
				mStream = new DeflateStream(stream, CompressionMode.Decompress, false);
			else
				mStream = stream;
			mnLength = length;
		}

		public override bool CanRead
		{
			get { return true; }
		}

		public override bool CanSeek
		{
			get { return false; }
		}

		public override bool CanWrite
		{
			get { return false; }
		}

		public override long Length
		{
			get { return mnLength; }
		}

		public override long Position
		{
			get
			{
				throw new NotImplementedException();
			}
			set
			{
				throw new NotImplementedException();
			}
		}

		public override void Flush()
		{
		}

		public override long Seek(long val, SeekOrigin org)
		{
			throw new NotImplementedException();
		}

		public override void SetLength(long value)
		{
			throw new NotImplementedException();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			if (miCompress)
				return mStream.Read(buffer, offset, count);

			// Stored reads are clamped to the range: with length 10, position 8 and count 5, only
			// 2 bytes are read. Repositioning the base stream before each read keeps the range
			// correct even if something else moved it.
			if (mnPosition + count > mnLength) count = mnLength - mnPosition;
			mStream.Position = mnPosition + mnStart;
			mnPosition += count;
			return mStream.Read(buffer, offset, count);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotImplementedException();
		}
	}
}
