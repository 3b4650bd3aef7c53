/*
 * Checks a four-byte magic value and skips the next four-byte value. Reads then pass to a
 * FlateDecode over the rest, and Close closes the wrapped stream.
 */
namespace Atom {
	using System.IO;
	using System.IO.Compression;

	public class LegoDecode : DecodeBase {
		public FlateDecode mFlate;

		public LegoDecode(Stream stm)
			: base(stm) {
			int a = stm.ReadInt();
			stm.ReadInt();
			if( a != 0x3B7F90A6 ) throw new IOException("Invalid Lego Compressed Stream");
			mFlate = new FlateDecode(stm);
		}

		public override void Close() {
			if( mStream != null )
				mStream.Close();
		}

		public override int ReadByte() {
			return mFlate.ReadByte();
		}
	}
}
