/*
 * Byte-array helpers for a flat binary format: concatenation and slicing, readers that decode
 * integers, ids and enums at an offset, and ToB writers that produce the matching bytes. Each
 * reader taking a ref offset reads at the current position and then advances by the width it
 * consumed, so successive calls walk a buffer field by field. A second part serializes loosely
 * typed values keyed by TypeCode, with Guid given a private code; Read must be called with the
 * same sequence of codes that Write used, since the stream does not record them.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Text;

namespace Dradetor;

public static class DataLib
{
	/// <summary>
	/// TypeCode has no member for Guid, so 255, outside the defined codes, stands for it in
	/// GetTypeCode, Read, Write and GetCorrespondingType.
	/// </summary>
	private const TypeCode TypeCode_Guid = (TypeCode)255;

	public static byte[] Add(this byte[] b1, byte[] b2)
	{
		// The result holds b1 then b2; for lengths 3 and 2, b2 starts at index 3.
		var buff = new byte[b1.Length + b2.Length];
		Array.ConstrainedCopy(b1, 0, buff, 0, b1.Length);
		Array.ConstrainedCopy(b2, 0, buff, b1.Length, b2.Length);
		return buff;
	}

	public static byte[] Slice(this byte[] b1, int pos)
	{
		// Returns the bytes from pos to the end; pos equal to Length yields an empty array.
		var buff = new byte[b1.Length - pos];
		Array.ConstrainedCopy(b1, pos, buff, 0, buff.Length);
		return buff;
	}

	public static byte[] Slice(this byte[] b1, int pos, int len)
	{
		var buff = new byte[len];
		Array.ConstrainedCopy(b1, pos, buff, 0, len);
		return buff;
	}

	public static string ToS(this byte[] b)
	=>
	b == null ? null : Encoding.UTF8.GetString(b);

	public static string ToS(this byte[] b, int offset)
	=>
	b == null ? null : Encoding.UTF8.GetString(b, offset, b.Length - offset);

	public static Id ToId(this byte[] b, int offset = 0)
	{
		// Reads 4 bytes at offset as an Int32 in the machine's byte order and casts it to Id;
		// ToB(Id) writes the same 4 bytes.
		return (Id)BitConverter.ToInt32(b, offset);
	}

	public static Id ToId(this byte[] b, ref int offset)
	{
		int ofs0 = offset;
		// Advances first, then reads at the saved start: from offset 0 this reads bytes 0 to 3 and
		// leaves offset at 4.
		offset += 4;
		return b.ToId(ofs0);
	}

	public static T ToEnum<T>(this byte[] b, int offset = 0)
	where T : struct
	{
		// Enums always take 8 bytes here, matching ToB(Enum), whatever their underlying type.
		return (T)Enum.ToObject(typeof(T), BitConverter.ToInt64(b, offset));
	}

	public static T ToEnum<T>(this byte[] b, ref int offset)
	where T : struct
	{
		int ofs0 = offset;
		offset += 8;
		return b.ToEnum<T>(ofs0);
	}

	public static int ToN(this byte[] b, int offset = 0)
	{
		return BitConverter.ToInt32(b, offset);
	}

	public static int ToN(this byte[] b, ref int offset)
	{
		int ofs0 = offset;
		offset += 4;
		return b.ToN(ofs0);
	}

	public static short ToSh(this byte[] b, int offset = 0)
	{
		return BitConverter.ToInt16(b, offset);
	}

	public static short ToSh(this byte[] b, ref int offset)
	{
		int ofs0 = offset;
		offset += 2;
		return b.ToSh(ofs0);
	}

	public static long ToL(this byte[] b, int offset = 0)
	{
		return BitConverter.ToInt64(b, offset);
	}

	public static long ToL(this byte[] b, ref int offset)
	{
		int ofs0 = offset;
		offset += 8;
		return b.ToL(ofs0);
	}

	public static byte[] ToB(this int n)
	{
		return BitConverter.GetBytes(n);
	}

	public static byte[] ToB(this Id id)
	{
		return BitConverter.GetBytes((int)id);
	}

	public static byte[] ToB(this Enum n)
	{
		// A ulong enum value keeps its bits, so values above long.MaxValue are stored as well.
		return BitConverter.GetBytes(Convert.GetTypeCode(n) == TypeCode.UInt64 ? unchecked((long)Convert.ToUInt64(n)) : Convert.ToInt64(n));
	}

	public static byte[] ToB(this short s)
	{
		return BitConverter.GetBytes(s);
	}

	public static byte[] ToB(this long l)
	{
		return BitConverter.GetBytes(l);
	}

	public static byte[] ToB(this string s)
	=>
	s == null ? null : Encoding.UTF8.GetBytes(s);

	#region TypeCode extensions

	public static TypeCode GetTypeCode(this Type type)
	{
		TypeCode code = Type.GetTypeCode(type);
		// Type.GetTypeCode reports Guid as Object, so Guid is singled out here; other Object types
		// keep TypeCode.Object.
		if (code == TypeCode.Object && type == typeof(Guid)) { return TypeCode_Guid; }

		return code;
	}

	/// <summary>Random corresponding readers and writers, far easier than using generics if you really don't know</summary> 
	public static object Read(this BinaryReader reader, TypeCode code)
	{
		switch (code) {
			case TypeCode.Boolean: return reader.ReadBoolean();
			case TypeCode.Byte: return reader.ReadByte();
			case TypeCode.Char: return reader.ReadChar();
			// Only Ticks are stored, so the value comes back with DateTimeKind.Unspecified.
			case TypeCode.DateTime: return new DateTime(reader.ReadInt64());
			// DBNull consumes the one placeholder byte that Write puts.
			case TypeCode.DBNull: reader.ReadByte(); return DBNull.Value;
			case TypeCode.Decimal: return reader.ReadDecimal();
			case TypeCode.Double: return reader.ReadDouble();
			case TypeCode.Int16: return reader.ReadInt16();
			case TypeCode.Int32: return reader.ReadInt32();
			case TypeCode.Int64: return reader.ReadInt64();
			case TypeCode.SByte: return reader.ReadSByte();
			case TypeCode.Single: return reader.ReadSingle();
			case TypeCode.String: return reader.ReadString();
			case TypeCode.UInt16: return reader.ReadUInt16();
			case TypeCode.UInt32: return reader.ReadUInt32();
			case TypeCode.UInt64: return reader.ReadUInt64();
			case TypeCode_Guid: return new Guid(reader.ReadBytes(16));
		}
		// Codes without a case, such as Object or Empty, read nothing and return null; Write
		// writes nothing for them.
		return null;
	}

	public static void Write(this BinaryWriter writer, TypeCode code, object data)
	{
		switch (code) {
			// data must already be the exact type for its code; unboxing a boxed int as long, for
			// example, throws InvalidCastException.
			case TypeCode.Boolean: writer.Write((bool)data); break;
			case TypeCode.Byte: writer.Write((byte)data); break;
			case TypeCode.Char: writer.Write((char)data); break;
			case TypeCode.DateTime: writer.Write(((DateTime)data).Ticks); break;
			case TypeCode.DBNull: writer.Write((byte)0); break;
			case TypeCode.Decimal: writer.Write((decimal)data); break;
			case TypeCode.Double: writer.Write((double)data); break;
			case TypeCode.Int16: writer.Write((short)data); break;
			case TypeCode.Int32: writer.Write((int)data); break;
			case TypeCode.Int64: writer.Write((long)data); break;
			case TypeCode.SByte: writer.Write((sbyte)data); break;
			case TypeCode.Single: writer.Write((float)data); break;
			case TypeCode.String: writer.Write((string)data); break;
			case TypeCode.UInt16: writer.Write((ushort)data); break;
			case TypeCode.UInt32: writer.Write((uint)data); break;
			case TypeCode.UInt64: writer.Write((ulong)data); break;
			// ToByteArray gives 16 bytes, which Read takes back with ReadBytes(16).
			case TypeCode_Guid: writer.Write(((Guid)data).ToByteArray()); break;
		}
	}

	public static Type GetCorrespondingType(this TypeCode code)
	{
		switch (code) {
			case TypeCode.Boolean: return typeof(bool);
			case TypeCode.Byte: return typeof(byte);
			case TypeCode.Char: return typeof(char);
			case TypeCode.DateTime: return typeof(DateTime);
			case TypeCode.DBNull: return typeof(DBNull);
			case TypeCode.Decimal: return typeof(decimal);
			case TypeCode.Double: return typeof(double);
			case TypeCode.Int16: return typeof(short);
			case TypeCode.Int32: return typeof(int);
			case TypeCode.Int64: return typeof(long);
			case TypeCode.SByte: return typeof(sbyte);
			case TypeCode.Single: return typeof(float);
			case TypeCode.String: return typeof(string);
			case TypeCode.UInt16: return typeof(ushort);
			case TypeCode.UInt32: return typeof(uint);
			case TypeCode.UInt64: return typeof(ulong);
			case TypeCode_Guid: return typeof(Guid);
			// Object, Empty and any unlisted code map to object.
			default: return typeof(Object);
		}
	}
	#endregion
}
