using System.Windows.Media.Imaging;

namespace Flux.API {
  /// <summary>
  /// Wrapper over an engine image; size and pixels come from its bitmap.
  /// </summary>
  public class Figure {
    internal readonly Flux.Figure Q;

    /// <summary>
    /// Width of image in pixels
    /// </summary>
    public int Width => Q.Bitmap.PixelWidth;

    /// <summary>
    /// Height of image in pixels
    /// </summary>
    public int Height => Q.Bitmap.PixelHeight;

    /// <summary>
    /// Adjust the image size
    /// </summary>
    /// <param name="cx">New x size</param>
    /// <param name="cy">New y size</param>
    public void Resize(int cx, int cy) {
      // Replaces the bitmap with a resized copy, so a BitmapSource read earlier keeps the old
      // size.
      Q.Bitmap = Q.Bitmap.Resize(cx, cy);
    }

    protected internal Figure(Flux.Figure q) => Q = q;
    /// <summary>
    /// Null engine figure gives a null wrapper.
    /// </summary>
    internal static Figure Wrap(Flux.Figure q) => q is null ? default : new Figure(q);
    public override string ToString() => Q.ToString();
    public override int GetHashCode() => Q.GetHashCode();
    public override bool Equals(object obj) => obj is Figure a && a.Q.Equals(Q);

    /// <summary>
    /// Retrieve the Bitmap image
    /// </summary>
    public BitmapSource Bitmap => Q.Bitmap;
    public void Save(string file) => Q.Save(file);
    /// <summary>
    /// fmt is passed through unchanged to the engine.
    /// </summary>
    public byte[] ToBytes(string fmt) => Q.ToBytes(fmt);
  }
}
