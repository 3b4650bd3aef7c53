namespace Atom {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Text;

	/// <summary>
	/// Extension methods of the library: binary stream reading and writing (little-endian
	/// primitives; strings as an int byte count, -1 for null, then UTF-8 bytes), primitive kinds,
	/// flat indexing of multi-dimensional arrays, and a few collection methods.
	/// </summary>
	public static class Extensions {

		#region Stream reading

		static byte[] ReadExact(Stream stm, int cb) {
			byte[] buf = new byte[cb];
			int read = 0;
			while( read < cb ) {
				int n = stm.Read(buf, read, cb - read);
				if( n <= 0 )
					throw new EndOfStreamException();
				read += n;
			}
			return buf;
		}

		public static bool ReadBool(this Stream stm) { return ReadExact(stm, 1)[0] != 0; }
		public static char ReadChar(this Stream stm) { return BitConverter.ToChar(ReadExact(stm, 2), 0); }
		public static short ReadShort(this Stream stm) { return BitConverter.ToInt16(ReadExact(stm, 2), 0); }
		public static ushort ReadUShort(this Stream stm) { return BitConverter.ToUInt16(ReadExact(stm, 2), 0); }
		public static int ReadInt(this Stream stm) { return BitConverter.ToInt32(ReadExact(stm, 4), 0); }
		public static uint ReadUInt(this Stream stm) { return BitConverter.ToUInt32(ReadExact(stm, 4), 0); }
		public static long ReadLong(this Stream stm) { return BitConverter.ToInt64(ReadExact(stm, 8), 0); }
		public static ulong ReadULong(this Stream stm) { return BitConverter.ToUInt64(ReadExact(stm, 8), 0); }
		public static float ReadFloat(this Stream stm) { return BitConverter.ToSingle(ReadExact(stm, 4), 0); }
		public static double ReadDouble(this Stream stm) { return BitConverter.ToDouble(ReadExact(stm, 8), 0); }

		public static string ReadString(this Stream stm) {
			int len = stm.ReadInt();
			if( len == -1 )
				return null;
			return Encoding.UTF8.GetString(ReadExact(stm, len));
		}

		/// <summary>
		/// Everything from the current position to the end of the stream.
		/// </summary>
		public static byte[] ReadAll(this Stream stm) {
			using( var ms = new MemoryStream() ) {
				stm.CopyTo(ms);
				return ms.ToArray();
			}
		}

		public static object ReadPrim(this Stream stm, PrimKind kind) {
			switch( kind ) {
				case PrimKind.Bool: return stm.ReadBool();
				case PrimKind.Byte: return ReadExact(stm, 1)[0];
				case PrimKind.Char: return stm.ReadChar();
				case PrimKind.Double: return stm.ReadDouble();
				case PrimKind.Float: return stm.ReadFloat();
				case PrimKind.Int: return stm.ReadInt();
				case PrimKind.Long: return stm.ReadLong();
				case PrimKind.Short: return stm.ReadShort();
				case PrimKind.String: return stm.ReadString();
				case PrimKind.UInt: return stm.ReadUInt();
				case PrimKind.ULong: return stm.ReadULong();
				case PrimKind.UShort: return stm.ReadUShort();
				default: throw new IOException(string.Format("Cannot read primitive of kind {0}", kind));
			}
		}

		#endregion

		#region Stream writing

		static Stream WriteBytes(Stream stm, byte[] data) {
			stm.Write(data, 0, data.Length);
			return stm;
		}

		public static Stream Write(this Stream stm, bool v) { stm.WriteByte(v ? (byte)1 : (byte)0); return stm; }
		public static Stream Write(this Stream stm, char v) { return WriteBytes(stm, BitConverter.GetBytes(v)); }
		public static Stream Write(this Stream stm, short v) { return WriteBytes(stm, BitConverter.GetBytes(v)); }
		public static Stream Write(this Stream stm, ushort v) { return WriteBytes(stm, BitConverter.GetBytes(v)); }
		public static Stream Write(this Stream stm, int v) { return WriteBytes(stm, BitConverter.GetBytes(v)); }
		public static Stream Write(this Stream stm, uint v) { return WriteBytes(stm, BitConverter.GetBytes(v)); }
		public static Stream Write(this Stream stm, long v) { return WriteBytes(stm, BitConverter.GetBytes(v)); }
		public static Stream Write(this Stream stm, ulong v) { return WriteBytes(stm, BitConverter.GetBytes(v)); }
		public static Stream Write(this Stream stm, float v) { return WriteBytes(stm, BitConverter.GetBytes(v)); }
		public static Stream Write(this Stream stm, double v) { return WriteBytes(stm, BitConverter.GetBytes(v)); }

		public static Stream Write(this Stream stm, string s) {
			if( s == null )
				return stm.Write(-1);
			byte[] data = Encoding.UTF8.GetBytes(s);
			stm.Write(data.Length);
			return WriteBytes(stm, data);
		}

		public static Stream WritePrim(this Stream stm, PrimKind kind, object v) {
			switch( kind ) {
				case PrimKind.Bool: return stm.Write((bool)v);
				case PrimKind.Byte: stm.WriteByte((byte)v); return stm;
				case PrimKind.Char: return stm.Write((char)v);
				case PrimKind.Double: return stm.Write((double)v);
				case PrimKind.Float: return stm.Write((float)v);
				case PrimKind.Int: return stm.Write((int)v);
				case PrimKind.Long: return stm.Write((long)v);
				case PrimKind.Short: return stm.Write((short)v);
				case PrimKind.String: return stm.Write((string)v);
				case PrimKind.UInt: return stm.Write((uint)v);
				case PrimKind.ULong: return stm.Write((ulong)v);
				case PrimKind.UShort: return stm.Write((ushort)v);
				default: throw new IOException(string.Format("Cannot write primitive of kind {0}", kind));
			}
		}

		#endregion

		#region Types and arrays

		static readonly Dictionary<Type, PrimKind> sPrimKinds = new Dictionary<Type, PrimKind> {
			{ typeof(bool), PrimKind.Bool }, { typeof(byte), PrimKind.Byte }, { typeof(char), PrimKind.Char },
			{ typeof(double), PrimKind.Double }, { typeof(float), PrimKind.Float }, { typeof(int), PrimKind.Int },
			{ typeof(long), PrimKind.Long }, { typeof(short), PrimKind.Short }, { typeof(string), PrimKind.String },
			{ typeof(uint), PrimKind.UInt }, { typeof(ulong), PrimKind.ULong }, { typeof(ushort), PrimKind.UShort },
		};

		/// <summary>
		/// The kind of the exact type; enums and every other type are Unknown.
		/// </summary>
		public static PrimKind GetPrimKind(this Type type) {
			PrimKind pk;
			return sPrimKinds.TryGetValue(type, out pk) ? pk : PrimKind.Unknown;
		}

		public static int GetElemCount(this Array array) {
			int n = 1;
			for( int i = 0 ; i < array.Rank ; i++ )
				n *= array.GetLength(i);
			return n;
		}

		/// <summary>
		/// Splits a flat element number into one index per dimension, the first dimension varying
		/// fastest.
		/// </summary>
		public static void GetSplitIndices(this Array array, int n, int[] idx) {
			for( int i = 0 ; i < array.Rank ; i++ ) {
				int m = array.GetLength(i);
				idx[i] = n % m;
				n /= m;
			}
		}

		#endregion

		#region Collections

		public static void RemoveLast<T>(this List<T> list) {
			list.RemoveAt(list.Count - 1);
		}

		public static void ForEach<T>(this IEnumerable<T> items, Action<T> action) {
			foreach( T item in items )
				action(item);
		}

		public static int IndexOf<T>(this T[] array, T item) {
			return Array.IndexOf(array, item);
		}

		public static string ToCSV<T>(this IEnumerable<T> items) {
			return string.Join(",", items);
		}

		#endregion
	}
}
