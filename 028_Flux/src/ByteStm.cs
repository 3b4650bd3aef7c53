/*
 * Serializes values into a growable byte array and reads them back, using separate read and write
 * cursors over one buffer. Fixed-size values are copied byte by byte in the machine's byte order.
 * Strings and byte arrays get a variable-length size prefix, in which -1 marks null. Nothing
 * records types, so reads must repeat the write order exactly.
 */
using System;
using System.Text;

namespace Flux
{
  public class ByteStm
  {
    #region   Construction
    public ByteStm()
    {
      mData = Array.Empty<byte>();
      ReadPtr = WritePtr = 0;
    }
    /// <summary>
    /// Holds the given array itself, with all of it readable; the first write then grows into a new
    /// array. A null array throws at data.Length.
    /// </summary>
    public ByteStm(byte[] data)
    {
      mData      = data;
      ReadPtr    = 0;
      WritePtr   = data.Length;
    }
    #endregion 
    #region   Raw Read Operations
    public unsafe bool       ReadBoolean() { bool v; Read(&v, 1); return v; }
    public unsafe char       ReadChar()    { char v; Read(&v, 2); return v; }
    public          DateTime ReadDateTime() { return DateTime.FromBinary(ReadInt64()); }
    public unsafe short      ReadInt16()   { short v; Read(&v, 2); return v; }
    public unsafe int        ReadInt32()   { int v; Read(&v, 4); return v; }
    public unsafe long       ReadInt64()   { long v; Read(&v, 8); return v; }
    public unsafe ushort     ReadUInt16()  { ushort v; Read(&v, 2); return v; }
    public unsafe uint       ReadUInt32()  { uint v; Read(&v, 4); return v; }
    public unsafe ulong      ReadUInt64()  { ulong v; Read(&v, 8); return v; }
    public unsafe byte       ReadByte()    { byte v; Read(&v, 1); return v; }
    public unsafe sbyte      ReadSByte()   { sbyte v; Read(&v, 1); return v; }
    public unsafe float      ReadSingle()  { float v; Read(&v, 4); return v; }
    public unsafe double     ReadDouble()  { double v; Read(&v, 8); return v; }
    #endregion 
    
    #region   High-Level Read Support
    /// <summary>
    /// A size of -1 returns null, which is the marker written for a null array.
    /// </summary>
    public          byte[]   ReadByteArray() { int size=ReadIntV(); if (size==-1) return null; var a=new byte[size]; Array.Copy(mData, ReadPtr, a, 0, size); ReadPtr+=size; return a; }
    public          Guid     ReadGuid()      { var a = new byte[16]; Array.Copy(mData, ReadPtr, a, 0, 16); ReadPtr+=16; return new Guid(a); }
    public          string   ReadString()    { int size=ReadIntV(); if (size==-1) return null; string s=Encoding.UTF8.GetString(mData, ReadPtr, size); ReadPtr += size; return s; }
    
    /// <summary>
    /// Collects 7 bits per byte, low bits first, until it reads a byte without the high bit, then
    /// removes WriteIntV's +1 bias. Bytes C9 01 give 73 + (1 &lt;&lt; 7) = 201, which is returned
    /// as 200.
    /// </summary>
    public unsafe int        ReadIntV()
    {
      var count = 0; 
      var n     = 0;
      while (true)
      {
        int b = 0; Read(&b, 1);
        if ((b & 0x80) == 0)
        {
          if (count>0)
            n |= (b << count);
          else
            n = b;
          break;
        }
        if (count > 0)
          n |= ((b & 0x7f) << count);
        else
          n = (b&0x7f);
        count += 7;
      }
      return n - 1;
    }
    #endregion
    #region   Raw Write Operations
    public unsafe void WriteBoolean(bool b)             { Write(&b, 1); }
    public unsafe void WriteChar(char c)                { Write(&c, 2); }
    public          void WriteDateTime(DateTime dt)     { WriteInt64(dt.ToBinary()); }
    public unsafe void WriteInt16(short n)              { Write(&n, 2); }
    public unsafe void WriteInt32(int n)                { Write(&n, 4); }
    public unsafe void WriteInt64(long n)               { Write(&n, 8); }
    public unsafe void WriteUInt16(ushort n)            { Write(&n, 2); }
    public unsafe void WriteUInt32(uint n)              { Write(&n, 4); }
    public unsafe void WriteUInt64(ulong n)             { Write(&n, 8); }
    public unsafe void WriteByte(byte b)                { Write(&b, 1); }
    public unsafe void WriteSByte(sbyte b)              { Write(&b, 1); }
    public unsafe void WriteSingle(float f)             { Write(&f, 4); }
    public unsafe void WriteDouble(double f)            { Write(&f, 8); }
    #endregion

    #region   High-Level Write Support
    public void WriteByteArray(byte[] data)             { if (data==null) { WriteIntV(-1); return; } int size=data.Length; WriteIntV(size); EnsureSpace(size); Array.Copy(data, 0, mData, WritePtr, size); WritePtr+=size; }
    /// <summary>
    /// No size prefix is written, so the reader must already know count.
    /// </summary>
    public void WriteByteArray2(byte[] data, int start, int count) 
    {
      EnsureSpace(count); 
      Array.Copy(data, start, mData, WritePtr, count); 
      WritePtr+=count; 
    }
    public void WriteGuid(Guid guid)
    {
      byte[] bytes = guid.ToByteArray();
      EnsureSpace(16); 
      Array.Copy(bytes, 0, mData, WritePtr, 16); 
      WritePtr+=16;
    }
    public void WriteString(string s)                   { if (s==null) { WriteIntV(-1); return; } WriteByteArray(Encoding.UTF8.GetBytes(s)); }
    /// <summary>
    /// Biases n by one so that null (-1) becomes a single zero byte; anything below -1 throws.
    /// WriteIntV(200) writes C9 01.
    /// </summary>
    public unsafe void WriteIntV(int n)
    {
      n++;
      if (n<0) 
        throw new ArgumentOutOfRangeException(nameof(n));
      while (true)
      {
        if (n < 128)
        {
          // Writes n's first byte in memory, which is its low byte on little-endian machines.
          Write(&n, 1);
          return;
        }
        else
        {
          int nextByte = (n&0x7F)|0x80;
          Write(&nextByte, 1);
          n >>= 7;
        }
      }
    }
    #endregion

    #region   Properties
    /// <summary>
    /// Reading Data shrinks the buffer to WritePtr, so the next write must grow it again.
    /// </summary>
    public byte[] Data => Trim(); 
    public byte[] UntrimmedData => mData; 
    /// <summary>
    /// Read never checks WritePtr, so callers test EOF first.
    /// </summary>
    public bool EOF => ReadPtr >= WritePtr;
    #endregion
    #region   Implementation
    /// <summary>
    /// Grows to the larger of the needed size + 16 and twice the current size. A full 10-byte
    /// buffer needing 4 more bytes gives max(30, 20) = 30.
    /// </summary>
    private void EnsureSpace(int space) { int orgsz = mData.Length; int newsz = WritePtr+space; if (orgsz < newsz) Array.Resize(ref mData, Math.Max(newsz+16, orgsz * 2)); }
    public unsafe void Read(void* dest, int cb)
    {
      byte* d=(byte*)dest;
      for (int i=0; i<cb; i++)
      {
        d[i]=mData[ReadPtr++];
      }
    }
    private byte[] Trim()
    {
      Array.Resize(ref mData, WritePtr);
      return mData;
    }
    public unsafe void Write(void* src, int cb)
    {
      EnsureSpace(cb);
      int orgsz = mData.Length;
      int newsz = WritePtr+cb;
      if (orgsz<newsz)
        Array.Resize(ref mData, Math.Max(newsz+16, orgsz*2));
      byte* s=(byte*)src;
      for (int i=0; i<cb; i++)
      {
        mData[WritePtr++] = s[i];
      }
    }
    #endregion
    #region   Members
    private          byte[]         mData;
    /// <summary>
    /// Both cursors are public, so callers can rewind or seek by assigning them.
    /// </summary>
    public           int            ReadPtr;
    public           int            WritePtr;
    #endregion 
  }
}
