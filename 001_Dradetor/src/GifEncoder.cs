using System;
using System.Drawing;
using System.Linq;
using System.Text;
using sd=System.Drawing;
using sdi=System.Drawing.Imaging;
using System.IO;
using Dradetor.Internal;

namespace Dradetor
{
  /// <summary>
  /// Encoder writes a collection of images into a source stream in GIF format. 
  /// </summary>
  /// <see cref="http://www.codeproject.com/KB/GIF/Gif_Encoder.aspx"/> 
  public sealed class GifEncoder:IDisposable
  {
    private Context?  mContext;
    private readonly Stream mStm;

    /// <summary>Creates gif encoder.</summary>
    public GifEncoder(Stream stream,int delay=33,int repeat=0,EGifFmt fmt=EGifFmt.Default,Color32[] palette=null)
    {
      Delay=delay;
      Repeat=(short)repeat;
      mStm=stream;
      mContext=new(fmt){Palette=palette};
    }

    /// <summary>
    /// Writes to the underlaying stream the rest data and releases the stream. 
    /// </summary>
    public void Dispose()
    {
      Finish();
    }

    /// <summary>Gets gif format context.</summary>
    internal class Context
    {
      public readonly EGifFmt             Fmt;
      public int             FrameCount;
      public bool            CanReadColors=true;
      public bool            HasFixedPalette;
      public byte            TransparentPixel=0xff;
      public object          Tag;
      public Color32[]       Palette;

      /// <summary>Creates gif context.</summary>
      public Context(EGifFmt fmt)
      {
        Fmt=fmt;
      }
    }

    private class FrameData
    {
      private readonly Context mContext;
      public char[] GifSignature=new char[6];
      public byte[] ColorTable=Array.Empty<byte>();
      public byte[] ScreenDescriptor=new byte[7];
      public byte[] ImageDescriptor=new byte[10];
      public ByteStm ImageData=new();
      public EVersion Version;
      private readonly ByteStm Stm;

      public enum EVersion
      {
        GIF87a,
        GIF89a
      }

      public enum EBlockType:int
      {
        ImageDescriptor=0x2C,// ','
        Extension=0x21,// '!'
        Trailer=0x3B // ';' 
      }

      public FrameData(Image img,Context ctx)
      {
        mContext=ctx;
        using var ms=new MemoryStream();
        img.Save(ms,ctx);
        Stm=new ByteStm(ms.ToArray());
        LoadData();
      }

      public FrameData(Figure fig,Context ctx)
      {
        mContext=ctx;
        using var ms=new MemoryStream();
        fig.Save(ms,ctx);
        Stm=new ByteStm(ms.ToArray());
        LoadData();
      }

      private EBlockType NextBlockType=>(EBlockType)Stm.PeekByte;

      private void LoadData()
      {
        if(!CheckSignature())
          throw new PXDebugError("File is not a gif!");

        ReadScreenDescriptor();

        // The loop ends only at a trailer byte; any other block type byte makes it spin forever,
        // and a truncated stream fails inside ByteStm.
        for(;;)
          switch(NextBlockType)
          {
            case EBlockType.ImageDescriptor:
              ReadImageDescriptor();
              break;
            case EBlockType.Extension:
              ThrowAwayExtensionBlock();
              break;
            case EBlockType.Trailer:
              return; // EOF
          }
      }


      private bool CheckSignature()
      {
        for(int i=0; i<6; ++i)
          GifSignature[i]=(char)Stm.ReadByte();

        var sig=new string(GifSignature);
        if(sig==EVersion.GIF89a.ToString())
          Version=EVersion.GIF89a;
        else
          if(sig==EVersion.GIF87a.ToString())
            Version=EVersion.GIF87a;
          else
            return false;
        return true;
      }

      private void ReadScreenDescriptor()
      {
        Stm.Read(ScreenDescriptor);
        // Bit 7 of the packed byte flags a global table and the low three bits give its size.
        var globalFlag=(ScreenDescriptor[4]&0x80)!=0;
        if(globalFlag)
          ReadColorTable(ScreenDescriptor[4]&0x07);
        // Without a fixed palette each frame's colors go out as a local table, so the global flag
        // is cleared to keep the shared screen descriptor from claiming a table that is never
        // written.
        if(!mContext.HasFixedPalette)
          ScreenDescriptor[4]&=0x7F; // clear global flag
      }

      private void ReadColorTable(int pixels)
      {
        // The size field n means 2^(n+1) entries of three bytes each; for example n=7 gives 256
        // entries, 768 bytes.
        int colorTableLength=3*(int)Math.Pow(2,pixels+1);
        // Once the fixed palette from the first frame has been written, later tables are skipped
        // instead of copied.
        if(mContext.CanReadColors)
        {
          Array.Resize(ref ColorTable,colorTableLength);
          Stm.Read(ColorTable);
        }
        else
          Stm.Skip(colorTableLength);
      }

      private void ReadImageDescriptor()
      {
        Stm.Read(ImageDescriptor);
        // Only the packed byte at index 9 matters here; its bit 7 marks a local color table.
        if((ImageDescriptor[9]&0x80)!=0)
          ReadColorTable(ImageDescriptor[9]&0x07);
        else
        {
          // use a global color table
          var pixels=ScreenDescriptor[4]&0x07;
          // When the frame borrows the global table, its size bits are copied into the local size
          // field so that the table can be written as a local table.
          ImageDescriptor[9]&=0xF8; // Clear number of Global Color Table sorted entries
          ImageDescriptor[9]|=(byte)pixels; // Fill in number of Global Color Table sorted entries
        }
        // Setting the local flag pairs with the table that Append writes after this descriptor;
        // the two must agree or decoders misread the image data.
        if(!mContext.HasFixedPalette)
        {
          // write a local color table.
          ImageDescriptor[9]|=0x80;
        }
        else
          ImageDescriptor[9]&=0x7F; // no local table follows: the frame uses the fixed (global) one

        ReadImageData();
      }

      private void ReadImageData()
      {
        // The first byte is the LZW minimum code size and is copied unchanged.
        ImageData.WriteByte(Stm.ReadByte());

        var blockLength=Stm.PeekByte;
        // Sub-blocks are copied with their length byte, so a block of length L moves L+1 bytes.
        while(blockLength!=0x00)
        {
          ImageData.Write(Stm,blockLength+1);
          blockLength=Stm.PeekByte;
        }

        // The zero terminator is copied too, so ImageData is a self-contained data section.
        ImageData.WriteByte(Stm.ReadByte());
      }

      private void ThrowAwayExtensionBlock()
      {
        // This skips the introducer and the label, then every length-prefixed sub-block, then the
        // terminator.
        Stm.Skip(2);
        while(Stm.PeekByte!=0x00)
          Stm.Skip(Stm.PeekByte+1);
        Stm.Skip(1);
      }
    }

    private static readonly byte[] HeaderBlock={0x47,0x49,0x46,0x38,0x39,0x61}; // GIF89a

    public int        Delay   { get; }
    public short      Repeat  { get; }
    public int        FrameCount => mContext?.FrameCount??0;

    /// <summary>Appends frame to gif image.</summary>
    public void AddFrame(Image image,int delay=-1)
    {
      Append(new FrameData(image,mContext),delay);
    }

    public void AddFrame(Figure fig,int delay=-1)
    {
      Append(new FrameData(fig,mContext),delay);
    }

    /// <summary>Appends frame to gif image.</summary>
    private void Append(FrameData gif,int delay)
    {
      void Append(byte[] data)
      {
        mStm.Write(data,0,data.Length);
      }

      // The header, screen descriptor, optional global table and loop block are written only
      // before the first frame, so every frame must share the first frame's screen size.
      if(FrameCount==0)
      {
        // Header
        Append(HeaderBlock);

        // Logical screen descriptor
        Append(gif.ScreenDescriptor);

        if(mContext.HasFixedPalette)
        {
          // Global color table
          Append(gif.ColorTable);
          // The first frame's table becomes the global palette, so later frames no longer need
          // their own tables read.
          mContext.CanReadColors=false;
        }

        // Write the Netscape application extension
        // to define a repeating (looping) animation
        Append(CreateApplicationExtensionBlock(Repeat));
      }

      // Write graphic control extension
      Append(CreateGraphicsControlExtensionBlock(delay>-1?delay:Delay));

      // Write image descriptor
      Append(gif.ImageDescriptor);

      if(!mContext.HasFixedPalette)
        Append(gif.ColorTable);

      Append(gif.ImageData.Data);

      mContext.FrameCount++;
    }

    // NETSCAPE2.0 Application Extension Block
    private static byte[] CreateApplicationExtensionBlock(short repeat)
    {
      var applicationExtensionBlock=new byte[]
      {
         0x21, // (I)'!'   GIF Extension code
         0xFF, // (I)      Application Extension Label
         0x0B, // (I)Block size = 11
         0x4E, // (I)'N'
         0x45, // (I)'E'
         0x54, // (I)'T'
         0x53, // (I)'S'
         0x43, // (I)'C'
         0x41, // (I)'A'
         0x50, // (I)'P'
         0x45, // (I)'E'
         0x32, // (I)'2'
         0x2E, // (I)'.'
         0x30, // (I)'0'
         0x03, // (I)Sub-block length = 3
         repeat!=0?(byte)0x01:(byte)0x00, // (S)
         0x00, // (S)Repeat count, lo-byte first(0=loop forever)
         0x00, // (S)Repeat count, hi-byte
         0x00  // (I)Terminator
      };
      // A negative count is clamped to zero, which means loop forever.
      if(repeat<0)
        repeat=0;
      applicationExtensionBlock[16]=(byte)(repeat&0xff);
      applicationExtensionBlock[17]=(byte)((repeat>>8)&0xff);
      applicationExtensionBlock[18]=0x00; // Block Terminator

      return applicationExtensionBlock;
    }

    private byte[] CreateGraphicsControlExtensionBlock(int delay)
    {
      var graphicsControlExtensionBlock=new byte[]
      {
         0x21, // (I)'!'   GIF Extension code
         0xF9, // (I)        Graphic Control Label
         0x04, // (I)        Byte size
         0x09, // (S)        Packed Field Fill
         0x00, // (L)Delay in 100's of a second**
         0x00, // (L)Delay in 100's of a second
         0x00, // (S)Transparent Color Index
         0x00  // (I)Block Terminator
      };
      // Delays are given in milliseconds and GIF stores hundredths, so 33 ms becomes 3 and values
      // under 10 ms become zero.
      var aDelay=(short)(delay/10);
      graphicsControlExtensionBlock[4]=(byte)(aDelay&0xff);
      graphicsControlExtensionBlock[5]=(byte)((aDelay>>8)&0xff);
      // The packed value 0x09 sets the transparency flag, so this index is treated as transparent
      // in every frame.
      graphicsControlExtensionBlock[6]=mContext.TransparentPixel;
      graphicsControlExtensionBlock[7]=0x00; // Block Terminator

      return graphicsControlExtensionBlock;
    }

    private void Finish()
    {
      if(mStm==null)
        return;

      // The trailer is written on every call, so disposing twice appends a second trailer.
      mStm.WriteByte((byte)';');
    }
  }
}
