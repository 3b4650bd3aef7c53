namespace Atom {
	using System.IO;

	public class ASCIIHexDecode : DecodeBase {

		#region construction

		public ASCIIHexDecode(Stream stm) : base(stm) { }

		public override int ReadByte() {

			int val = 0;
			int nVals = 0;

			// read two bytes at a time
			while( nVals < 2 ) {

				// END OF THE STREAM:
				int nChar = this.mStream.ReadByte();
				// Ending on a lone digit drops that half-byte and returns end of stream.
				if( nChar == -1 )
					return -1;

				// NON EOF:
				char ch = (char)nChar;
				int cur;
				if( ch >= '0' && ch <= '9' )
					cur = ch - '0';
				else if( ch >= 'a' && ch <= 'f' )
					cur = ch - 'a' + 0xA;
				else if( ch >= 'A' && ch <= 'F' )
					cur = ch - 'A' + 0xA;
				else {
					// skip anything that is not a hex digit
					continue;
				}

				val = val * 0x10 + cur; // 0-15hex digits

				nVals++;
			}

			return val;
		}

		#endregion

	}
}
