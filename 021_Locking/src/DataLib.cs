/*
 * Extension helpers shared by the locking code: byte and string conversions, line splitting, the
 * framed and compressed wire format, JSON to plain values, compression, and simple CSV handling.
 * Lock sends requests with EncodeC and reads replies with DecodeC. EncodeS and DecodeS are the
 * matching pair for the side that answers. Each frame carries a marker for its sender, which lets
 * a decoder tell framed data from raw bytes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Locking
{
	internal static partial class DataLib
	{
		/// <summary>
		/// Returns a new array with b2 after b1, so [1,2] and [3] give [1,2,3].
		/// </summary>
		public static byte[] Add(this byte[] b1, byte[] b2)
		{
			var b = new byte[b1.Length + b2.Length];
			Array.ConstrainedCopy(b1, 0, b, 0, b1.Length);
			Array.ConstrainedCopy(b2, 0, b, b1.Length, b2.Length);
			return b;
		}

		/// <summary>
		/// Copies from pos to the end; pos equal to the length gives an empty array.
		/// </summary>
		public static byte[] Slice(this byte[] b1, int pos)
		{
			var b = new byte[b1.Length - pos];
			Array.ConstrainedCopy(b1, pos, b, 0, b.Length);
			return b;
		}

		public static byte[] Slice(this byte[] b1, int pos, int len)
		{
			var b = new byte[len];
			Array.ConstrainedCopy(b1, pos, b, 0, len);
			return b;
		}

		public static T Cast<T>(this object obj) => Cast(obj, default(T));

		/// <summary>
		/// Null and DBNull give def. An exact type match is returned as is, enums go through
		/// Enum.ToObject, and other types go through Convert.ChangeType. Any failure gives def, so
		/// Cast&lt;int&gt;((long)5) is 5 and Cast&lt;int&gt;("x", -1) is -1.
		/// </summary>
		public static T Cast<T>(this object obj, T def)
		{
			if (IsNull(obj)) return def;
			if (typeof(T) == obj.GetType()) return (T)obj;

			try
			{
				if (typeof(T).IsEnum) return (T)Enum.ToObject(typeof(T), obj);
				obj = Convert.ChangeType(obj, typeof(T));
				return (T)obj;
			}
			catch (Exception)
			{
				return def;
			}
		}

		public static string ToS(this byte[] b)
		{
			return IsNullOrEmpty(b) ? "" : Encoding.UTF8.GetString(b);
		}

		/// <summary>
		/// Reads the first 8 bytes in machine byte order, as BitConverter does.
		/// </summary>
		public static long ToL(this byte[] b)
		{
			return BitConverter.ToInt64(b, 0);
		}

		public static int ToN(this byte[] b)
		{
			return BitConverter.ToInt32(b, 0);
		}

		public static byte[] ToB(this string s)
		{
			return UTF8Encoding.UTF8.GetBytes(s);
		}

		public static byte[] ToB(this long l)
		{
			return BitConverter.GetBytes(l);
		}

		public static byte[] ToB(this int n)
		{
			return BitConverter.GetBytes(n);
		}

		public static byte[] ToB(this UInt32 n)
		{
			return BitConverter.GetBytes(n);
		}

		public static byte[] ToB(this UInt16 n)
		{
			return BitConverter.GetBytes(n);
		}

		private readonly static string[] sEmpty = new string[0];
		/// <summary>
		/// Null stays null and "" gives an empty array. CRLF becomes LF first, and a trailing
		/// newline leaves an empty last item: "a\nb\n" gives ["a","b",""].
		/// </summary>
		public static string[] ToLines(this string s)
		{
			return s == null ? null : s.Length == 0 ? sEmpty : s.Replace("\r\n", "\n").Split('\n');
		}

		public static string Clean(this string s)
		{
			return s.Replace('\r', ' ').Replace('\n', ' ').Trim();
		}

		public static bool IsBlank(this string s)
		{
			return string.IsNullOrWhiteSpace(s);
		}

		public static bool IsOK(this ERR result) => result == ERR.OK;

		public static bool IsOK<T>(this Tuple<ERR, T> result) => result.Item1 == ERR.OK;

		public static bool IsErr<T>(this Tuple<ERR, T> result, ERR err) => result.Item1 == err;

		public static bool IsNull(this object obj)
		{
			return obj == null || obj.GetType() == typeof(DBNull);
		}

		/// <summary>
		/// Arrays implement ICollection&lt;T&gt;, so this also serves string[] and byte[].
		/// </summary>
		public static bool IsNullOrEmpty<T>(this ICollection<T> coll)
		{
			return coll == null || coll.Count == 0;
		}

		/// <summary>
		/// Hashes the Encoding.Default bytes with SHA-256 and XORs the four 8-byte words; null or
		/// empty text gives 0. The default encoding can differ between runtimes, so the same text
		/// can hash differently.
		/// </summary>
		public static long GetLongHash(this string text)
		{
			var h = 0L;
			if (!String.IsNullOrEmpty(text))
			{
				using(var sha = SHA256.Create())
				{
					var b = sha.ComputeHash(Encoding.Default.GetBytes(text));
					h = BitConverter.ToInt64(b, 0) ^ 
						BitConverter.ToInt64(b, 8) ^ 
						BitConverter.ToInt64(b, 16) ^ 
						BitConverter.ToInt64(b, 24);
				}
			}
			return h;
		}

		/// <summary>
		/// Each encoder writes its own marker and each decoder checks for the other side's marker:
		/// DecodeC expects ServerSign and DecodeS expects ClientSign.
		/// </summary>
		private readonly static UInt32 ClientSign = 0xEA42BD91;
		private readonly static UInt32 ServerSign = 0x81C31A59;
		public static byte[] EncodeS(this byte[] data, UInt16 version = 2) => Encode(data, ServerSign, version);
		public static byte[] DecodeS(this byte[] data, out UInt16 version, out DateTime ts) 
			=> Decode(data, ClientSign, out version, out ts);

		public static byte[] EncodeC(this byte[] data, UInt16 version = 2) => Encode(data, ClientSign, version);
		public static byte[] DecodeC(this byte[] data)
			=> Decode(data, ServerSign, out var _, out var _);

		/// <summary>
		/// Writes one 0x01 byte and then the GZip-compressed data. Any exception is ignored, so the
		/// file can be missing or partial.
		/// </summary>
		public static void SaveRequest(this byte[] data, string reqfile)
		{
			try
			{
				using (var fstream = File.Open(reqfile, FileMode.Create))
				{
					fstream.WriteByte(0x01);
					using (var zipper = new GZipStream(fstream, CompressionMode.Compress))
					{
						zipper.Write(data, 0, data.Length);
					}
				}
			}
			catch { }
		}

		// Communication helpers
		// DO NOT CHANGE THE FOLLOWING METHODS
		private static byte[] Encode(byte[] data, UInt32 sign, UInt16 version)
		{
			// Version 0, null or empty data passes through unchanged. Otherwise the frame is a
			// 4-byte marker and a 2-byte version, plus, for version 2, an 8-byte local file time,
			// so the header is 14 bytes. Then comes the body, compressed with Deflate under the
			// client marker and GZip otherwise.
			if (version == 0 || data.IsNullOrEmpty())
				return data;

			using (var stream = new MemoryStream())
			{
				stream.Write(sign.ToB(), 0, 4);
				stream.Write(version.ToB(), 0, 2);
				if (version == 2)
				{
					var time = DateTime.Now.ToFileTime();
					stream.Write(time.ToB(), 0, 8);
				}

				Stream compressor;
				if (sign == ClientSign)
				{
					compressor = new DeflateStream(stream, CompressionMode.Compress);
				}
				else
				{
					compressor = new GZipStream(stream, CompressionMode.Compress);
				}
				// The compressor must be disposed before ToArray so its last block is flushed;
				// ToArray still works after the MemoryStream is closed.
				using (compressor)
				{
					compressor.Write(data, 0, data.Length);
				}
				return stream.ToArray();
			}
		}

		private static byte[] Decode(byte[] data, UInt32 sign, out UInt16 version, out DateTime ts)
		{
			version = 0;
			ts = DateTime.Now;

			// Data that is too short or has the wrong marker is returned as is, with version 0 and
			// the current time.
			if (data.IsNullOrEmpty() || data.Length < 6 || BitConverter.ToUInt32(data, 0) != sign)
				return data;

			version = BitConverter.ToUInt16(data, 4);
			var offset = 6;
			if (version == 2)
			{
				var time = BitConverter.ToInt64(data, offset);
				ts = DateTime.FromFileTime(time);
				offset += 8;
			}

			// The body begins after the 6- or 14-byte header, and the decompressor is picked by
			// the expected marker, mirroring Encode.
			MemoryStream ms = new MemoryStream(data.Slice(offset));
			Stream decompressor;
			if (sign == ClientSign)
			{
				decompressor = new DeflateStream(ms, CompressionMode.Decompress);
			}
			else
			{
				decompressor = new GZipStream(ms, CompressionMode.Decompress);
			}
			using (decompressor) {
				// ms is reassigned to a fresh output stream here, so the returned array holds the
				// decompressed bytes.
				decompressor.CopyTo(ms = new MemoryStream());
			}
			return ms.ToArray();
		}

		public static byte[] Serialize(this object obj, bool compress = false)
		{
			// Null gives null; otherwise the result is UTF-8 JSON, GZip-compressed when compress
			// is true.
			if (obj == null) return null;
			using(var stream = new MemoryStream())
			{
				JsonSerializer.Serialize(stream, obj);
				var b = stream.ToArray();
				return compress ? b.Compress() : b;
			}
		}
		
		/// <summary>
		/// Gives plain values: an object becomes a Dictionary&lt;string, object&gt;, an array a List&lt;object&gt;, and
		/// numbers long (or double), so Cast can convert them back.
		/// </summary>
		public static object Deserialize(this byte[] data, bool compressed = false)
		{
			var b = compressed ? data.Decompress() : data;
			using (var doc = JsonDocument.Parse(b))
				return ToValue(doc.RootElement);
		}

		static object ToValue(JsonElement e)
		{
			switch (e.ValueKind)
			{
				case JsonValueKind.Object: return e.EnumerateObject().ToDictionary(p => p.Name, p => ToValue(p.Value));
				case JsonValueKind.Array: return e.EnumerateArray().Select(ToValue).ToList();
				case JsonValueKind.String: return e.GetString();
				// Integers that fit a long become long and anything else becomes double, so 3
				// gives 3L and 1.5 gives 1.5. Repeated property names make ToDictionary throw.
				case JsonValueKind.Number: return e.TryGetInt64(out var l) ? (object)l : e.GetDouble();
				case JsonValueKind.True: return true;
				case JsonValueKind.False: return false;
				default: return null;
			}
		}

		/// <summary>
		/// GZip by default and Deflate when usezip is false; Decompress must be called with the
		/// same choice.
		/// </summary>
		public static byte[] Compress(this byte[] input, bool usezip = true)
		{
			byte[] b;
			using (var m = new MemoryStream())
			{
				var z = usezip ? (Stream)new GZipStream(m, CompressionMode.Compress) 
					: new DeflateStream(m, CompressionMode.Compress);
				using (z)
				{
					z.Write(input, 0, input.Length);
				}
				b = m.ToArray();
			}
			return b;
		}

		public static byte[] Decompress(this byte[] data, bool usezip = true)
		{
			byte[] b;
			using (var m = new MemoryStream(data))
			{
				Stream z =
					usezip ? (Stream)new GZipStream(m, CompressionMode.Decompress) :
						new DeflateStream(m, CompressionMode.Decompress);
				var ms = new MemoryStream();
				using (z)
				{
					z.CopyTo(ms);
				}
				b = ms.ToArray();
			}
			return b;
		}

		private static NumberFormatInfo sInvariantFormat;
		/// <summary>
		/// A new NumberFormatInfo is culture-independent and uses '.' as the decimal separator.
		/// </summary>
		public static NumberFormatInfo InvariantFormat => sInvariantFormat ?? (sInvariantFormat = new NumberFormatInfo());

		public static bool EqualsIC(this string s, string other) => s != null && s.Equals(other, StringComparison.OrdinalIgnoreCase);

		public static bool StartsWithIC(this string s, string sub) => s.StartsWith(sub, StringComparison.OrdinalIgnoreCase);

		public static double ToDouble(this string s, double fDefault = 0)
		{
			if (s == null) return fDefault;
			double num;
			var t = NumberStyles.Float;
			// Commas become dots first, so "1,5" gives 1.5 while "1,234.5" fails and gives
			// fDefault.
			if (double.TryParse(s.Replace(',', '.'), t, InvariantFormat, out num))
				return num;
			return fDefault;
		}

		public static int ToInt(this string s, int nDefault = 0)
		{
			int num;
			if (!int.TryParse(s, out num)) return nDefault;
			return num;
		}

		/// <summary>
		/// Pads with default(T) up to nElemCount and never shortens a longer list.
		/// </summary>
		public static List<T> ToList<T>(this IEnumerable<T> collection, int nElemCount)
		{
			var l = collection.ToList();
			while (l.Count < nElemCount)
				l.Add(default(T));
			return l;
		}

		/// <summary>
		/// Quote characters are removed from each value, and a value that contains the trimmed
		/// separator is wrapped in quotes, so ["a","b,c"] gives a,'b,c'.
		/// </summary>
		public static string ToCSV<T>(this IEnumerable<T> collection, string separator = ",", string quote = "'")
		{
			var bFirst = true;
			if (collection == null)
				return "";
			var sout = new StringBuilder();
			var sep = separator.Trim();
			foreach (var t in collection)
			{
				if (!bFirst)
					sout.Append(separator);
				bFirst = false;
				var v = t?.ToString() ?? "";
				if (v.Contains(quote))
					v = v.Replace(quote, "");
				if (v.Contains(sep))
					v = quote + v + quote;
				sout.Append(v);
			}
			return sout.ToString();
		}

		/// <summary>
		/// A state machine. B starts a field and skips whitespace, S and s collect inside single or
		/// double quotes, and W collects up to the next comma. After a closing quote, characters up
		/// to the comma are still kept: " 'a,b' ,c" gives ["a,b ","c"], and "" gives [""].
		/// </summary>
		public static string[] SplitCSV(string s)
		{
			var fields = new List<string>();

			var sra = "";
			var state = 'B'; // Start is B
			foreach (var ch in s)
			{
				switch (state)
				{
					case 'B':
						if (ch == '\'')
						{
							state = 'S';
						}
						else if (ch == '\"')
						{
							state = 's';
						}
						else if (ch == ',')
						{
							fields.Add(sra);
						}
						else if (!char.IsWhiteSpace(ch))
						{
							sra += ch;
							state = 'W';
						}

						break;
					case 's':
						if (ch == '"')
						{
							state = 'W';
						}
						else
						{
							sra += ch;
						}
						break;
					case 'S':
						if (ch == '\'')
						{
							state = 'W';
						}
						else
						{
							sra += ch;
						}
						break;
					case 'W':
						if (ch == ',')
						{
							fields.Add(sra);
							sra = "";
							state = 'B';
						}
						else
						{
							sra += ch;
						}
						break;
				}
			}
			fields.Add(sra);

			return fields.ToArray();
		}

		/// <summary>
		/// Removes one pair of matching outer quotes: "'x'" gives x, but "'x\"" is returned
		/// unchanged.
		/// </summary>
		public static string Unquote(this string s)
		{
			if (s.Length >= 2)
			{
				var ch0 = s[0];
				var ch1 = s[s.Length - 1];
				if (ch0 == ch1 && (ch0 == '"' || ch0 == '\''))
					return s.Substring(1, s.Length - 2);
			}
			return s;
		}
	}
}
