// Image data of the engine; the same class stands in the Dradetor library under its own namespace.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Flux
{
  /// <summary>Values of type <b>Figure</b> represent <b>Image</b> data
  /// using an in-memory byte array with multiple pixel-storage formats.
  /// </summary>

  public class Figure
  {                    
    /// <summary>Supported internal formats used for pixel storage.</summary>

    public enum EFmt {
      /// <summary> R, G and B, stored in individual bytes 
      /// left to right, top to bottom.</summary>
      PixelRGB,       
      /// <summary> R, G and B, stored in individual bytes with a spare/alpha byte between pixels, 
      /// left to right, top to bottom.</summary>
      PixelRGBA,                
      /// <summary>A ZIP archive containing a 3D model.</summary>
      U3D,                    
      /// <summary>Array of arrays of NPoint2</summary>
      PlineArrayCurl,
      /// <summary> 1bpp mono bitmap, horizontal line order is bottom to top</summary>
      PixelMono,
      // Other names of the 1bpp mono format
      Mono1bpp = PixelMono, MONO = PixelMono, gray = PixelMono
    }

    /// <summary>
    /// Pixel bytes, stored row by row, each row Stride bytes long; the layout depends on Fmt.
    /// </summary>
    public byte[] Data;
    public EFmt Fmt;
    public int Width, Height;
    /// <summary>The width (in bytes) of a horizontal line.</summary>
    public int Stride;

    /// <summary>The image as a WPF bitmap; setting it replaces the pixels with the bitmap's, as BGRA.</summary>
    public BitmapSource Bitmap
    {
      get => ToBitmapSource();
      set
      {
        var src = value.Format == PixelFormats.Bgra32 ? value : new FormatConvertedBitmap(value, PixelFormats.Bgra32, null, 0);
        Width = src.PixelWidth; Height = src.PixelHeight; Stride = Width * 4; Fmt = EFmt.PixelRGBA;
        Data = new byte[Stride * Height];
        src.CopyPixels(Data, Stride, 0);
      }
    }
    public string Filename;

    public static Func<System.IO.Stream,Figure>
      LoadBitmap = null;

    /// <summary>
    /// Stride is taken as given and never checked against width and format, for example 100 RGB
    /// pixels need at least 300.
    /// </summary>
    public Figure(EFmt fmt, byte[] data, int x, int y, int stride)
      { Fmt=fmt; Data=data; Width=x; Height=y; Stride=stride; }
    /// <summary>
    /// Leaves Width, Height and Stride at zero, so the pixel methods have nothing to work with on
    /// such a figure.
    /// </summary>
    public Figure(EFmt fmt, byte[] data)
      { Fmt=fmt; Data=data; }

    public static Figure Blank(NPoint2 size)
    { // bitmap with all pixels set to white.
      // Four bytes per pixel with no row padding; a 10x5 figure takes 200 bytes and has a stride
      // of 40.
      var data = new byte[size.X*4*size.Y];
      // Setting every byte, the alpha byte included, gives opaque white.
      for(int j=0; j<data.Length; ++j) data[j] = 255; // red=255;green=255;blue=255;
      return new Figure(EFmt.PixelRGBA,data,size.X,size.Y,size.X*4);
    }
    /// <summary>
    /// Compares format and raw bytes only, so two figures of different sizes but equal byte counts
    /// can still match.
    /// </summary>
    public bool Identical(Figure b)
    {
      if (Fmt!=b.Fmt || Data.Length!=b.Data.Length)  
        return false;
      for(int j=Data.Length-1; j>=0; --j) 
        if (Data[j]!=b.Data[j])  
          return false;
      return true;
    }

    /// <summary>Find the bounding rectangle of the non-whitespace content of a bitmap.</summary>

    public void GetContentRectangle(out int left, out int top, out int right, out int bottom)
    {                 
      // If the whole image matches the corner colour, top ends at Height, bottom at -1, left at
      // Width and right at -1, so the result is an inverted rectangle.
      left = 0; right = Width; top = 0; bottom = Height;
      Func<int,int,uint> getpix = null;
      switch(Fmt) {
      case EFmt.PixelRGB: 
        getpix = GetPixelRGB; 
        break;
      case EFmt.PixelRGBA: 
        getpix = GetPixelARGB; 
        break;
      default: 
        Except.CodingError(CodingError.E.NotSupported);
        return;
      }
      // The top-left pixel is taken as the background colour.
      uint bgnd = getpix(0,0);
      bool rowBlank(int y) {
        for(int x=Width-1; x>=0; --x) { if (getpix(x,y)!=bgnd) return false; }
        return true; }
      bool colBlank(int x) {
        for(int y=Height-1; y>=0; --y) { if (getpix(x,y)!=bgnd) return false; }
        return true; }
      // Right and bottom end up as the last content row or column, inclusive, not one past it.
      for(top=0; top<Height && rowBlank(top); ++top) { }
      for(bottom=Height-1; bottom>=0 && rowBlank(bottom); --bottom) { }
      for(left=0; left<Width && colBlank(left); ++left) { }
      for(right=Width-1; right>=0 && colBlank(right); --right) { }
    }

 
    uint GetPixelRGB(int x, int y)
      { int p=y*Stride+x*3;
        // Packs the three bytes into 0xRRGGBB order as they are stored, and is used only to
        // compare for equality.
        return Data[p]*65536U+ Data[p+1]*256U+ Data[p+2]; }
    uint GetPixelARGB(int x, int y)
      { int p=y*Stride+x*4;
        // Packs all four bytes, alpha included, so a pixel with a different alpha counts as
        // content.
        return Data[p]*16777216U+ Data[p+1]*65536U+ Data[p+2]*256U+ Data[p+3]; }

    /// <summary>Set a color in the image.</summary>
    /// <summary>
    /// The pixel as 0xAARRGGBB (mono: a set bit is opaque black, a clear bit opaque white); 0 outside the image.
    /// </summary>
    public uint GetPixel(int x, int y)
    {
      if (x<0||x>=Width || y<0||y>=Height)
        return 0;
      switch(Fmt) {
      case EFmt.PixelRGB:
        { int p=y*Stride+x*3;
          return 0xff000000u | (uint)Data[p+2]<<16 | (uint)Data[p+1]<<8 | Data[p]; }
      case EFmt.PixelRGBA:
        { int p=y*Stride+x*4;
          return (uint)Data[p+3]<<24 | (uint)Data[p+2]<<16 | (uint)Data[p+1]<<8 | Data[p]; }
      case EFmt.PixelMono:
        return IsOnMono(x, y) ? 0xff000000u : 0xffffffffu;
      }
      return 0;
    }

    /// <summary>
    /// True when the bit of a 1bpp mono image at (x, y) is set (leftmost pixel in the high bit); false
    /// outside the image.
    /// </summary>
    public bool IsOnMono(int x, int y)
    {
      if (x<0||x>=Width || y<0||y>=Height)
        return false;
      return (Data[y*Stride + (x>>3)] & (0x80 >> (x&7))) != 0;
    }

    public void SetPixel(int x, int y, Color32 rgb)
    {                    
      // Coordinates outside the image are ignored without error.
      if (x<0||x>=Width || y<0||y>=Height) 
        return;
      switch(Fmt) {
      case EFmt.PixelRGB: 
        { int p=y*Stride+x*3;
          // Bytes are written in B, G, R order so they match the Bgr24 and Bgra32 layout used by
          // ToBitmapSource.
          Data[p+2]=rgb.R; Data[p+1]=rgb.G; Data[p]=rgb.B;
          break; }
      case EFmt.PixelRGBA: 
        { int p=y*Stride+x*4;
          // The written pixel is always fully opaque.
          Data[p+3]=255; Data[p+2]=rgb.R; Data[p+1]=rgb.G; Data[p]=rgb.B;
          break;}}
    }

    /// <summary>Matching pixels are darkened to 33% of their value.
    /// All differing pixels are white.</summary>

    public Figure Diff(Figure b)
    {
      // Expects b to have the same size and stride as this figure; a smaller b.Data throws when
      // indexed.
      if (Fmt!=EFmt.PixelRGB) Except.CodingError(CodingError.E.NotSupported);
      var bits = new byte[Data.Length];
      var rr = new Figure(Fmt,bits,Width,Height,Stride);

      for(int r=0; r<Height; ++r) {
        int ofs = r*Stride;
        for(int x=0; x<Width; ++x) {
          bool eq=true;
          for(int k=0; k<3; ++k) { if (Data[ofs+x*3+k]!=b.Data[ofs+x*3+k]) eq=false; }
          if (eq) {
            // Multiplying by 0.33 and truncating turns 255 into 84.
            for(int k=0; k<3; ++k) { bits[ofs+x*3+k] = (byte)(Data[ofs+x*3+k]*0.33); }
          } else {
            for(int k=0; k<3; ++k) { bits[ofs+x*3+k] = 255; }
          }
        }
      }

      return rr;
    }
    /// <summary>Flip the figure along a horizontal axis.</summary>
    public void FlipY()
    {
      if (Fmt!=EFmt.PixelRGB && Fmt!=EFmt.PixelRGBA) 
        Except.CodingError(CodingError.E.NotSupported);
      var t = new byte[Stride];
      // Swaps row j with row Height-1-j; for odd heights the middle row stays in place.
      for(int j=Height/2-1; j>=0; --j) {
        int r=Height-j-1;
        int jj=j*Stride, rr=r*Stride;
        Array.Copy(Data,jj,t,0,Stride);
        Array.Copy(Data,rr,Data,jj,Stride);
        Array.Copy(t,0,Data,rr,Stride);
      }
    }
    /// <summary>Convert figure to WPF bitmap format.</summary>

    public BitmapSource ToBitmapSource()
    {                        
      int x=Width,y=Height, stride=Stride;

      // The bitmap expects bits in Bgr order
      WriteableBitmap bmp = null;
      switch (Fmt) {
      case EFmt.PixelRGB: 
      case EFmt.PixelRGBA:
        var bmpfmt = Fmt==EFmt.PixelRGB ? PixelFormats.Bgr24 : PixelFormats.Bgra32;
        bmp = new WriteableBitmap(x,y,96,96,bmpfmt,null);

        bmp.Lock();
        // Copies row by row because the back buffer stride may be larger than Stride.
        for(int j=0;j<Height;++j)
          Marshal.Copy(Data, j*stride,
            IntPtr.Add(bmp.BackBuffer, bmp.BackBufferStride*j), stride);
        break;

      case EFmt.PixelMono:
        bmp = new WriteableBitmap(x, y, 96, 96, PixelFormats.Bgra32, null);
        bmp.Lock();
        int k = 0;
        var src = Data;
        for(int j=0;j<y;++j) {
          k = j*stride;
          // Rows are written from the bottom up because mono lines are stored bottom to top.
          unsafe {  uint* dst = (uint*)IntPtr.Add(bmp.BackBuffer,
                      (y-j-1)*bmp.BackBufferStride)
                      .ToPointer();
            // The last byte of a row may be partly used when the width is not a multiple of 8;
            // each source row starts Stride bytes after the previous one.
            for(int i=0;i<(x+7)/8;++i) { 
              int b = src[k++];
              for(int l=7; l>=0 && i*8+7-l<x; --l) 
                { if ((b&(1<<l))!=0) *dst = 0xff000000; 
                  dst++; }
            }
          }
        }
        break;
      }

      // Any other format leaves bmp null, and this line then throws.
      bmp.AddDirtyRect(new System.Windows.Int32Rect(0,0,x,y));
      bmp.Unlock();
      
      return bmp;
    }
 
    public void Save(string file)
      { System.IO.File.WriteAllBytes(file, ToBitmapSource().ToPNG()); }
    public byte[] ToBytes(string format)
    { var bs = ToBitmapSource();
      switch (format.ToLower()) {
      case "png":  return BitmapSourceExtensions.ToPNG(bs);
      case "bmp":  return BitmapSourceExtensions.ToBMP(bs);
      case "jpg":
      case "jpeg": return BitmapSourceExtensions.ToJPEG(bs);
      case "gif":  return BitmapSourceExtensions.ToGIF(bs);
      default: throw new ArgumentException("Unknown format: "+format);}
    }
      
    /// <summary>Is the figure not empty and does it hold bytes other than 0x00 and 0xFF?</summary>

    public bool IsValid => !Data.IsBlank() && Data.Any(x => x!=0x00 && x!=0xFF);
  }
}
