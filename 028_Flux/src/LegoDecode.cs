/*
 * Provides read-only, forward-only streams that decompress zlib-wrapped Deflate data. DecodeBase
 * builds Read on a single-byte ReadByte and rejects seeking, length and writing. FlateDecode
 * checks the zlib header and then reads through a DeflateStream, optionally undoing a per-row
 * prediction. LegoDecode checks a two-integer header before handing the rest of the stream to
 * FlateDecode.
 */
namespace Flux
{
    public abstract class DecodeBase(Stream stm) : Stream
    {
        protected readonly Stream mStream = stm;

        /// <summary>
        /// Built on ReadByte, so subclasses must override ReadByte; it stops early and returns the
        /// count copied once ReadByte gives -1.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            for (int i = 0; i < count; ++i)
            {
                int b = ReadByte();
                if (b == -1) return i;
                buffer[offset + i] = (byte)b;
            }
            return count;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanTimeout => false;
        public override bool CanWrite => false;
        public override long Length { get => throw new NotSupportedException(); }
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    // Decodes Deflate data, with optional PNG prediction
    // See https://www.iso.org/obp/ui/#iso:std:iso:32000:-1:ed-1:v1:en - Section 7.4.4
    public class FlateDecode : DecodeBase
    {
        private readonly System.IO.Compression.DeflateStream mDeflate;
        private readonly int mcColumns;
        private readonly byte[] mPrev;
        private int mcRead;

        /// <summary>
        /// Passes no parameters, so mcColumns stays 0 and ReadByte returns decompressed bytes
        /// unchanged.
        /// </summary>
        public FlateDecode(Stream stm) : this(stm, [])
        { }

        private FlateDecode(Stream stm, Dictionary<string, object> decodeparms) : base(stm)
        {
            // The two header bytes are consumed here so that DeflateStream, which expects raw
            // Deflate, starts at the compressed data; bit 0x20 of the second byte marks a
            // four-byte dictionary id, which is skipped.
            int h1 = stm.ReadByte();
            int h2 = stm.ReadByte();
            if ((h2 & 0x20) != 0) StreamExtensions.ReadInt32(stm); // skip Dictionary ID

            // The two bytes read as a big-endian 16-bit number must be a multiple of 31, as the
            // zlib header requires.
            int check = (h1 << 8) + h2;
            if (check % 31 != 0) throw new IOException("Incorrect checksum in FlateDecode header");

            if (decodeparms.TryGetValue("Columns", out object value))
            {
                mcColumns = (int)value;
                mPrev = new byte[mcColumns];
                mcRead = 0;
            }
            if (decodeparms.TryGetValue("Predictor", out value))
            {
                int predictor = (int)value;
                // Only predictor 1 or values 10 to 14 are accepted.
                if (predictor != 1 && (predictor < 10 || predictor >= 15))
                    throw new IOException($"Unsupported predictor {predictor}");
            }

            mDeflate = new System.IO.Compression.DeflateStream(stm, System.IO.Compression.CompressionMode.Decompress);
        }

        public override int ReadByte()
        {
            int b = mDeflate.ReadByte();
            if (mcColumns == 0)
                return b;

            // Each row of mcColumns bytes is preceded by a tag byte, which must be 2 and is
            // dropped. Each byte is then added, modulo 256, to the byte in the same column of the
            // previous row. Example: with 3 columns and previous row 10, 20, 30, the input 2, 1,
            // 1, 1 yields 11, 21, 31.
            if (mcRead == 0)
            {
                if (b != 2) // PNG SUB
                    throw new IOException("Unsupported predictor");
                b = mDeflate.ReadByte();
            }

            b = (byte)(b + mPrev[mcRead]);
            mPrev[mcRead] = (byte)b;
            mcRead = (mcRead + 1) % mcColumns;
            return b;
        }
    }

    public class LegoDecode : DecodeBase
    {
        private readonly FlateDecode mFlate;

        public LegoDecode(Stream stm) : base(stm)
        {
            // The first integer must match a fixed value, and the second is read and ignored
            // before the zlib data begins.
            int key = StreamExtensions.ReadInt32(stm);
            StreamExtensions.ReadInt32(stm); // len
            if (key != 998215846) throw new IOException("Invalid Lego Compressed Stream");
            mFlate = new FlateDecode(stm);
        }

        /// <summary>
        /// Closes the underlying stream directly.
        /// </summary>
        public override void Close() => mStream.Close();

        // Use the ZLib implementation to decode the rest of the stream
        public override int ReadByte() => mFlate.ReadByte();
    }
}
