/*
 * Returns at most cbLen bytes from the wrapped stream, then -1 on every later read.
 */
namespace Atom {
	using System.IO;

	public class LimitedStream : DecodeBase {
		
		int mcbLeft = 0;

		public LimitedStream(Stream stm, int cbLen)
			: base(stm) {
			mcbLeft = cbLen;
		}

		public override int ReadByte() {
			if( mcbLeft <= 0 )
				return -1;

			mcbLeft--;

			return mStream.ReadByte();
		}
	}
}
