namespace Atom {
	using System.IO;

	public class RunLengthDecode : DecodeBase {

		int mcLiteralRunLength = 0;
		int mcRepeatRunLength = 0;
		int mnCharToRepeat = 0;
		bool miEOF = false;

		public RunLengthDecode(Stream stm)
			: base(stm) {
		}

		int GetNext() {
			int n = mStream.ReadByte();
			if( n == -1 )
				throw new IOException("Unexpected end of RunLengthDecode stream");

			return n;
		}

		public override int ReadByte() {
			while( !miEOF ) {
				if( (--mcLiteralRunLength) >= 0 )
					return GetNext();
				if( (--mcRepeatRunLength) >= 0 )
					return mnCharToRepeat;

				// A header 0 to 127 copies len+1 literal bytes; 129 to 255 repeats the next byte
				// 257-len times, for example 254 gives three copies; 128 marks the end, after which
				// every read returns -1.
				int len = GetNext();
				if( len == 128 )
					miEOF = true;
				else if( len <= 127 )
					mcLiteralRunLength = (len + 1);
				else {
					mcRepeatRunLength = (257 - len);
					mnCharToRepeat = GetNext();
				}
			}
			return -1;
		}
	}
}
