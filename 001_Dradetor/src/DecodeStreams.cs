/*
 * Decoding streams that read compressed data one byte at a time. DecodeBase makes a read-only,
 * forward-only Stream whose Read is built on ReadByte, so subclasses only supply ReadByte.
 * FlateDecode reads and checks the two-byte zlib header from the source, then inflates the rest
 * with DeflateStream, optionally undoing a per-row PNG Up predictor. LegoDecode checks an
 * eight-byte prefix, then passes every read to an inner FlateDecode over the same source.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Dradetor
{
  /// <summary>Base class of all decoders.</summary>
  public abstract class DecodeBase:Stream
  {
    protected readonly Stream mStream;

    protected DecodeBase(Stream stm)
      {
      mStream=stm;
      }

    public override int Read(byte[] buffer,int offset,int count)
      {
      // Copies byte by byte through ReadByte; at end of data it returns how many bytes were
      // filled, so a short count means the stream is exhausted.
      for(int i=0; i<count; ++i)
        {
        int value=ReadByte();
        if(value==-1)
          return i;
        buffer[offset+i]=(byte)value;
        }
      return count;
      }
    public override bool CanRead { get { return true; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanTimeout { get { return false; } }
    public override bool CanWrite { get { return false; } }
    public override long Length { get { throw new NotSupportedException(); } }
    public override long Position
      {
      get { throw new NotSupportedException(); }
      set { throw new NotSupportedException(); }
      }
    public override void Flush()
      {
      //ignore, can't write
      }
    public override long Seek(long offset,SeekOrigin origin)
      {
      throw new NotSupportedException();
      }
    public override void SetLength(long value)
      {
      throw new NotSupportedException();
      }
    public override void Write(byte[] buffer,int offset,int count)
      {
      throw new NotSupportedException();
      }
    }

  /// <summary>FlateDecode decodes flate encoded streams.</summary>
  public class FlateDecode:DecodeBase
    {
    public FlateDecode(Stream stm) : this(stm,new())
      {
      }

    private FlateDecode(Stream stm,Dictionary<string,object> decodeparms) : base(stm)
      {
      // The header is consumed before DeflateStream is created, since DeflateStream expects raw
      // deflate data with no zlib wrapper.
      int cmf=stm.ReadByte();
      int flg=stm.ReadByte();

      // bit 5 in the FLG byte indicates a preset dictionary
      if((flg&32)!=0)
        stm.ReadInt32();

      // checksum check
      if((((cmf<<8)+flg)%31)!=0)
        throw new IOException("Incorrect checksum in FlateDecode header");

      object ocolumns;
      if(decodeparms.TryGetValue("Columns",out ocolumns))
        {
        mcColumns=(int)ocolumns;
        mPrev=new byte[mcColumns];
        mcRead=0;
        }

      object opred;
      if(decodeparms.TryGetValue("Predictor",out opred))
        {
        int pred=(int)opred;
        if(pred!=1)
          {
          // PNG predictors
          if(pred>=10 && pred<15)
            {
            }
          else
            throw new IOException("Unsupported predictor {0}".Fmt(pred));
          }
        }

      mDeflate=new DeflateStream(stm,CompressionMode.Decompress);
      }
    public override int ReadByte()
      {
      int b=mDeflate.ReadByte();

      if(mcColumns==0)
        return b;

      // Each row of mcColumns bytes starts with a filter byte that is not output; only filter 2
      // (Up) is accepted.
      if(mcRead==0)
        {
        // this is the predictor
        // normal for Flate is 2
        if(b!=2)
          throw new IOException("Unsupported predictor");
        b=mDeflate.ReadByte();
        }
      // Up prediction adds the byte from the same column of the previous row, wrapping mod 256,
      // e.g. previous 250 plus 10 gives 4.
      b=(byte)(b+mPrev[mcRead]); // prediction
      mPrev[mcRead]=(byte)b;
      mcRead=(mcRead+1)%mcColumns;
      return b;
      }

    private DeflateStream mDeflate;
    private int mcColumns;
    private int mcRead;
    private byte[] mPrev;
    }


  /// <summary>Lego decodes a Lego head wrapped deflate stream.</summary>
  public class LegoDecode:DecodeBase
    {
    public LegoDecode(Stream stm) : base(stm)
      {
      // The first int must match the fixed value below; the second is read and ignored.
      int cc=stm.ReadInt32();
      stm.ReadInt32();
      if(cc!=998215846)
        throw new IOException("Invalid Lego Compressed Stream");
      mFlate=new FlateDecode(stm);
      }

    public override void Close()
      {
      if(mStream!=null)
        mStream.Close();
      }

    public override int ReadByte()
      {
      return mFlate.ReadByte();
      }

    private FlateDecode mFlate;
    }
}
