/*
 * Inflates zlib-wrapped data. The constructor checks the two-byte header, reads the dictionary id
 * when the FDICT bit is set, and hands the rest to DeflateStream. When Columns is given, each row
 * starts with a filter byte that must be 2, and each later byte is added to the same column's byte
 * from the previous row, which is kept in mPrev.
 */
namespace Atom {
	using System.IO;
	using System.Collections.Generic;
	using System.IO.Compression;

	public class FlateDecode : DecodeBase {

		DeflateStream mDeflate;
		int mcColumns = 0;
		byte[] mPrev;
		int mcRead = 0;

		public FlateDecode(Stream stm) : this(stm, new Dictionary<string, object>()) { }

		public FlateDecode(Stream stm, Dictionary<string, object> decodeparms) : base(stm) {
			int cmf = stm.ReadByte();
			int flg = stm.ReadByte();
			// based on fdict, read in dictionary id
			if( (flg & (1 << 5)) != 0 )
				stm.ReadInt();

			// Read big-endian, the header must be a multiple of 31; for example, 0x78 0x9C gives
			// 30876 = 31 × 996.
			int check = (cmf << 8) + flg;
			if( (check % 31) != 0 )
				throw new IOException("Incorrect checksum in FlateDecode header");

			object val;
			if( decodeparms.TryGetValue("Columns", out val) ) {
				mcColumns = (int)val;
				mPrev = new byte[mcColumns];
				mcRead = 0;
			}

			if( decodeparms.TryGetValue("Predictor", out val) ) {
				int predictor = (int)val;
				if( predictor != 1 && (predictor < 10 || predictor >= 15) )
					throw new IOException(string.Format("Unsupported predictor {0}", predictor));
			}

			mDeflate = new DeflateStream(stm, CompressionMode.Decompress);
		}

		public override int ReadByte() {

			int data = mDeflate.ReadByte();
			if( mcColumns == 0 )
				return data;

			if( mcRead == 0 ) {
				if( data == -1 )
					return -1;
				if( data != 2 )
					throw new IOException("Unsupported predictor");
				data = mDeflate.ReadByte();
			}
			if( data == -1 )
				return -1;

			data = (byte)(data + mPrev[mcRead]);
			mPrev[mcRead] = (byte)data;
			mcRead = (mcRead + 1) % mcColumns;

			return data;
		}
	}
}
