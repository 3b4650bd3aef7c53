/*
 * Reads and writes primitive values, strings and arrays on streams, copying each value's bytes in
 * the machine's own memory order. It also provides MD5 content hashes, whole-stream copies, unit
 * suffix strings and exception logging to files. Fixed-size values pass through one 16-byte
 * per-thread buffer shared by the private Read and Write helpers. Strings are framed with an Int32
 * byte count, written by Write(string) and consumed by ReadString, where -1 marks null.
 * ReadAllLines, ReadAllText, WriteAllLines and SaveAs (unless leaveopen is set) dispose the stream
 * they are given.
 */
using System.Diagnostics;
using System.IO.Compression;

namespace Dradetor
{
	public static class StreamExtensions {
		/// <summary>
		/// Hashes from the current position to the end and uses the 16-byte MD5 digest directly as
		/// the Guid's bytes; a null stream yields Guid.Empty.
		/// </summary>
		public static Guid ComputeHash(this Stream? stm) {
			if (stm == null)
				return Guid.Empty;

			using var md5 = System.Security.Cryptography.MD5.Create();
			// The position is saved only when the stream can seek, so the caller can read the same
			// content again after hashing; -1 means it cannot be restored.
			long pos = stm.CanSeek ? stm.Position : -1L;
			var result = new Guid(md5.ComputeHash(stm));

			if (pos >= 0)
				stm.Position = pos;

			return result;
		}

		/// <summary>The MD5 hash of a file's content; Guid.Empty when the file is missing.</summary>
		public static Guid GetFileHash(this string file) {
			// A missing file gives a null stream, which 'using' accepts, and ComputeHash turns
			// null into Guid.Empty.
			using var stm = File.Exists(file) ? File.OpenRead(file) : null;
			return stm.ComputeHash();
		}

		/// <summary>
		/// One buffer per thread lets concurrent readers and writers share the helpers without
		/// locking; 16 bytes fits the largest fixed value, a Guid.
		/// </summary>
		[ThreadStatic] private static byte[]? mBuffer;
		private static byte[] Buffer => mBuffer ?? (mBuffer = new byte[16]);


		public static bool ReadBoolean(this Stream stm) => (stm.ReadByte() != 0);
		public static sbyte ReadSByte(this Stream stm) => (sbyte)stm.ReadByte();

		public static unsafe char ReadChar(this Stream stm) { char v; Read(stm, &v, 2); return v; }
		public static unsafe short ReadInt16(this Stream stm) { short v; Read(stm, &v, 2); return v; }
		public static unsafe ushort ReadUInt16(this Stream stm) { ushort v; Read(stm, &v, 2); return v; }

		public static unsafe int ReadInt32(this Stream stm) { int v; Read(stm, &v, 4); return v; }
		/// <summary>
		/// v starts at zero because only its three low-addressed bytes are filled; the fourth byte
		/// stays 0.
		/// </summary>
		public static unsafe int ReadInt24(this Stream stm) { int v = 0; Read(stm, &v, 3); return v; }

		public static unsafe uint ReadUInt32(this Stream stm) { uint v; Read(stm, &v, 4); return v; }

		public static unsafe long ReadInt64(this Stream stm) { long v; Read(stm, &v, 8); return v; }
		public static unsafe ulong ReadUInt64(this Stream stm) { ulong v; Read(stm, &v, 8); return v; }

		public static unsafe float ReadSingle(this Stream stm) { float v; Read(stm, &v, 4); return v; }
		public static unsafe double ReadDouble(this Stream stm) { double v; Read(stm, &v, 8); return v; }

		public static unsafe Guid ReadGuid(this Stream stm) { Guid v; Read(stm, &v, 16); return v; }

		/// <summary>
		/// Reads the Int32 length written by Write(string), then that many UTF-8 bytes; a length of
		/// -1 returns null.
		/// </summary>
		public static string? ReadString(this Stream stm) {
			int len = stm.ReadInt32();
			if (len == -1)
				return null;

			byte[] buffer;
			// With 0 to 16 bytes the shared thread buffer is reused, so the returned string is
			// decoded before any other read can overwrite it.
			if (len <= 16) { // Using a thread local buffer for smaller buffers to avoid heap fragmentation
				buffer = Buffer;
				stm.Read(buffer, 0, len);
				return System.Text.Encoding.UTF8.GetString(buffer, 0, len);
			}

			buffer = new byte[len];

			if (stm.CanSeek) {
				stm.Read(buffer, 0, len);
			}
			else {
				// A non-seekable stream may return fewer bytes per Read, so this loops until len
				// bytes arrive or the stream ends.
				int cbTotal = 0;
				while (cbTotal < len) {
					int cb = stm.Read(buffer, cbTotal, len - cbTotal);
					if (cb == 0)
						break;
					cbTotal += cb;
				}
			}

			return System.Text.Encoding.UTF8.GetString(buffer, 0, len);
		}

		public static List<string> ReadAllLines(this Stream stm) {
			List<string> list = new();

			if (stm != null) {
				// Disposing the reader also closes stm, so the stream cannot be used after this
				// call.
				using var reader = new StreamReader(stm);

				while (true) {
					string? line = reader.ReadLine();
					if (line == null) break;
					list.Add(line);
				}
			}

			return list;
		}

		public static string? ReadAllText(this Stream stm) {
			if(stm != null) {
				using var reader = new StreamReader(stm);
				return reader.ReadToEnd();
			}
			return null;
		}

		public static byte[] ReadAllBytes(this Stream stm) {
            if (stm.CanSeek) {
				// The array covers only the bytes from the current position onward, e.g. Length
				// 100 at Position 40 gives 60 bytes.
				byte[] bytes = new byte[stm.Length - stm.Position];
                stm.Read(bytes, 0, bytes.Length);
				return bytes;
            }
            else {
                using var reader = new MemoryStream();
				stm.CopyTo(reader);
				return reader.ToArray();
			}
		}

		/// <summary>
		/// Loops because Read may return fewer bytes than asked, and throws instead of returning a
		/// partly filled array.
		/// </summary>
		public static byte[] ReadBytes(this Stream stm, int length) {
			int cbTotal = 0;
			byte[] data = new byte[length];

			while(cbTotal < length) {
				int cb = stm.Read(data, cbTotal, length - cbTotal);
				if (cb == 0)
					throw new IOException("Unexpected end of stream");
				cbTotal += cb;
			}

			return data;
		}

		public static void FullRead(this DeflateStream stm, byte[] data) {
			int offset = 0;
			int remaining = data.Length;

			while (remaining > 0) {
				int cb = stm.Read(data, offset, remaining);

				remaining -= cb;
				offset += cb;

				if (cb == 0)
					throw new IOException("Unexpected end of stream");
			}
		}

		/// <summary>
		/// Header layout is size, an ignored Int32, element count, another ignored Int32, then the
		/// elements read one by one by the caller's reader. The first Int32 must equal nSize or an
		/// IOException is thrown.
		/// </summary>
		public static T[] ReadLegoArray<T>(this Stream stm, Func<Stream, T> reader, int nSize) {
			int nLength = stm.ReadInt32();
			_ = stm.ReadInt32();

			if (nSize != nLength)
				throw new IOException(string.Format("Size mismatch in Array.Load (expected {0}, found {1})", nSize, nLength));

			int cElements = stm.ReadInt32();
			_ = stm.ReadInt32();

			T[] arr = new T[cElements];
			for (int i = 0; i < cElements; i++)
				arr[i] = reader(stm);

			return arr;
		}

		/// <summary>
		/// Reads a fixed-width field of cb bytes and cuts it at the first zero byte; e.g. cb 8
		/// holding 'AB' then zeros returns "AB". Surrounding whitespace is trimmed.
		/// </summary>
		public static string ReadSz(this Stream stm, int cb) {
			byte[] data = new byte[cb];
			stm.Read(data, 0, cb);
			for (int i = 0; i < cb; i++) {
				if (data[i] == 0) {
					cb = i;
					break;
				}
			}
			return System.Text.Encoding.ASCII.GetString(data, 0, cb).Trim();
		}

		private unsafe static void Read(Stream stm, void* p, int n) {
			byte[] buffer = Buffer;
			// Keeps reading until all n bytes are in the buffer, throwing if the stream ends
			// first, so no value is built from partial data.
			for (int total = 0, read; total < n; total += read)
				if ((read = stm.Read(buffer, total, n - total)) == 0)
					throw new IOException("Unexpected end of stream");

			// Copies the buffer into the target variable's memory as it lies, so byte order is the
			// machine's own.
			byte* q = (byte*)p;
			for (int i = 0; i < n; i++)
				q[i] = buffer[i];
		}


		public static bool SaveAs(this Stream? stmSrc, string file, bool leaveopen = false) {
			if (stmSrc == null)
				return false;

			try {
				using var stmTgt = BA.OpenWrite(file);
				stmSrc.CopyTo(stmTgt);
				return true;
			} finally {
				if (!leaveopen)
					stmSrc.Dispose();
			}
		}

		public static void Skip(this Stream stm, int cb) {
			// A seekable stream just moves its position; otherwise cb bytes are read into a
			// throwaway array.
			if (stm.CanSeek)
				stm.Position += cb;
			else {
				byte[] data = new byte[cb];
				stm.Read(data, 0, cb);
			}
		}

		public static MemoryStream? ToMemoryStream(this Stream? stm) {
			if (stm == null)
				return null;

			MemoryStream stmTgt;

			if (stm.CanSeek) {
				byte[] data = new byte[stm.Length];
				stm.Read(data, 0, data.Length);
				stmTgt = new MemoryStream(data);
			}
			else {
				stmTgt = new MemoryStream();
				stm.CopyTo(stmTgt);
				// The copy leaves the new stream positioned at its end, so it is rewound for the
				// caller to read from the start.
				stmTgt.Position = 0;
			}

			return stmTgt;
		}


		public static unsafe void Write(this Stream stm, bool v) => Write(stm, &v, 1);
		public static unsafe void Write(this Stream stm, sbyte v) => Write(stm, &v, 1);
		public static unsafe void Write(this Stream stm, char v) => Write(stm, &v, 2);
		public static unsafe void Write(this Stream stm, double v) => Write(stm, &v, 8);
		public static unsafe void Write(this Stream stm, float v) => Write(stm, &v, 4);
		public static void Write(this Stream stm, byte v) => stm.WriteByte(v);
		public static unsafe void Write(this Stream stm, int v) => Write(stm, &v, 4);
		public static unsafe void Write(this Stream stm, long v) => Write(stm, &v, 8);
		public static unsafe void Write(this Stream stm, short v) => Write(stm, &v, 2);
		public static unsafe void Write(this Stream stm, uint v) => Write(stm, &v, 4);
		public static unsafe void Write(this Stream stm, ulong v) => Write(stm, &v, 8);
		public static unsafe void Write(this Stream stm, ushort v) => Write(stm, &v, 2);
		public static unsafe void Write(this Stream stm, Guid id) => Write(stm, &id, 16);

		public static unsafe void WriteInt24(this Stream stm, int n) => Write(stm, &n, 3);

		// Positive-length-prefixed
		public static void Write(this Stream stm, string? s)
		{
			// Write a -1 for null strings and 0 for empty strings
			if (s == null) {
				Write(stm, -1);
				return;
			}

			var data = System.Text.Encoding.UTF8.GetBytes(s);

			Write(stm, data.Length);
			stm.Write(data, 0, data.Length);
		}

		/// <summary>
		/// Mirror of the private Read: the value's bytes are staged in the per-thread buffer and
		/// written in one call.
		/// </summary>
		private unsafe static void Write(Stream stm, void* p, int n)
		{
			byte* q = (byte*)p;

			var buffer = Buffer;

			for (int i = n - 1; i >= 0; i--)
				buffer[i] = q[i];

			stm.Write(buffer, 0, n);
		}

		public static bool WriteAllLines(this Stream stm, IEnumerable<string> lines) {
			if (stm == null)
				return false;

			// Disposing the writer flushes it and closes stm.
			using var sw = new StreamWriter(stm);
			lines.ForEach(str => sw.WriteLine(str));
			return true;
		}
	}


	public static partial class UnitExtensions {
		/// <summary>
		/// Any unit other than Inch gets "mm"; the weight suffix below includes a leading space,
		/// the length suffix does not.
		/// </summary>
		public static string ToS(this EUnit unit) => unit == EUnit.Inch ? "\"" : "mm";
		public static string ToWtS(this EUnit unit) => unit == EUnit.Inch ? " lb" : " kg";
	}



	public static class LoggingExtensions {
		public static void LogToFile(this Exception ex, string? usrText = null, string? appversion = null) {
			void DoLog(Exception i, string appname, string? l, string n) {
				// Every failure while logging is swallowed by the empty catch, so logging an
				// exception never throws a new one.
				try {
					n ??= BA.FennozaBuild;
					var now = DateTime.Now;

					if (appname.IsBlank())
						appname = "Dradetor";

					// The optional user text is appended between dashed separator lines after the
					// stack text.
					var stack = Debug.GetStackTrace(i, appname);
					string usrtxt = (l ?? "").Trim();
					if (usrtxt.Length > 0)
						stack += "\n----------\n" + usrtxt + "\n----------\n";

					string dir = Path.Combine(BA.LogDir, "errors");
					if (!String.IsNullOrEmpty(appname))
						dir = Path.Combine(dir, appname);
					Directory.CreateDirectory(dir);

					// The name is the local time to the second; off thread 1 the managed thread id
					// is added, e.g. "-TH7".
					var filename = now.ToString("yyMMdd.HHmmss");
					if (Environment.CurrentManagedThreadId != 1)
						filename += $"-TH{Environment.CurrentManagedThreadId}";

					File.WriteAllText(Path.Combine(dir, filename + ".txt"), stack + "\n");
				}
				catch { }
			}

			DoLog(ex, BA.AppName, usrText, appversion);
		}
	}
}
