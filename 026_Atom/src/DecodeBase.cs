namespace Atom {
	using System;
	using System.IO;

	/// <summary>
	/// Base of the read-only decoding streams: subclasses override ReadByte, Read is built on it
	/// and returns a short count at the end of the data.
	/// </summary>
	public abstract class DecodeBase : Stream {
		protected readonly Stream mStream;

		protected DecodeBase(Stream stm) {
			mStream = stm;
		}

		public override int Read(byte[] buffer, int offset, int count) {
			for( int i = 0 ; i < count ; ++i ) {
				int b = ReadByte();
				if( b == -1 )
					return i;
				buffer[offset + i] = (byte)b;
			}
			return count;
		}

		public override bool CanRead { get { return true; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanTimeout { get { return false; } }
		public override bool CanWrite { get { return false; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position {
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}
		public override void Flush() { }
		public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
		public override void SetLength(long value) { throw new NotSupportedException(); }
		public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
	}
}
