using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Dradetor.Internal
{
    /// <summary>
    /// Turns an image into an 8-bit GIF frame over a fixed palette: each pixel takes the nearest
    /// palette colour. Without a palette there is no quantizer, and the framework's GIF encoder
    /// picks the colours.
    /// </summary>
    internal sealed class Quantizer
    {
        readonly Color32[] mPalette;
        readonly Dictionary<int, byte> mNearest = new Dictionary<int, byte>();

        Quantizer(Color32[] palette)
        {
            mPalette = palette;
            var t = Array.FindIndex(palette, c => c.A == 0);
            TransparentPixel = t < 0 ? (byte)0xff : (byte)t;
        }

        public static Quantizer GetFor(EGifFmt fmt, Color32[] palette)
            => palette.IsBlank() ? null : new Quantizer(palette.Take(256).ToArray());

        public bool UsesFixedPalette => true;

        /// <summary>The palette index of the transparent colour, 0xff when the palette has none.</summary>
        public byte TransparentPixel { get; }

        public Bitmap Quantize(Figure fig)
        {
            using (var bm = fig.ToBitmap())
                return Quantize(bm);
        }

        public Bitmap Quantize(Image img)
        {
            using var src = new Bitmap(img);
            int cx = src.Width, cy = src.Height, stride = (cx + 3) & ~3;
            var idx = new byte[stride * cy];
            for (int y = 0; y < cy; y++)
                for (int x = 0; x < cx; x++)
                    idx[y * stride + x] = Nearest(src.GetPixel(x, y));

            var bm = new Bitmap(cx, cy, PixelFormat.Format8bppIndexed);
            var pal = bm.Palette;
            for (int i = 0; i < pal.Entries.Length; i++)
                pal.Entries[i] = i < mPalette.Length ? Color.FromArgb(mPalette[i].A, mPalette[i].R, mPalette[i].G, mPalette[i].B) : Color.Black;
            bm.Palette = pal;
            var bd = bm.LockBits(new Rectangle(0, 0, cx, cy), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
            for (int y = 0; y < cy; y++)
                Marshal.Copy(idx, y * stride, bd.Scan0 + y * bd.Stride, cx);
            bm.UnlockBits(bd);
            return bm;
        }

        /// <summary>The palette index nearest to c (transparent pixels to the transparent entry).</summary>
        byte Nearest(Color c)
        {
            if (c.A == 0 && TransparentPixel != 0xff)
                return TransparentPixel;
            var key = c.ToArgb();
            if (mNearest.TryGetValue(key, out var n))
                return n;
            int best = 0, bestd = int.MaxValue;
            for (int i = 0; i < mPalette.Length; i++)
            {
                int dr = c.R - mPalette[i].R, dg = c.G - mPalette[i].G, db = c.B - mPalette[i].B;
                var d = dr * dr + dg * dg + db * db;
                if (d < bestd)
                {
                    bestd = d;
                    best = i;
                }
            }
            return mNearest[key] = (byte)best;
        }
    }

    internal static partial class GifExtensions
    {
        /// <summary>The pixels of a figure as a GDI+ bitmap.</summary>
        public static Bitmap ToBitmap(this Figure fig)
        {
            if (fig.Fmt == Figure.EFmt.PixelMono)
            {
                // Mono lines are stored bottom to top, 8 pixels a byte, set bits black.
                var mono = new Bitmap(fig.Width, fig.Height, PixelFormat.Format32bppArgb);
                int rowBytes = fig.Stride;
                for (int j = 0; j < fig.Height; j++)
                    for (int i = 0; i < fig.Width; i++)
                        if ((fig.Data[j * rowBytes + i / 8] & (0x80 >> (i % 8))) != 0)
                            mono.SetPixel(i, fig.Height - j - 1, Color.Black);
                return mono;
            }
            var fmt = fig.Fmt == Figure.EFmt.PixelRGB ? PixelFormat.Format24bppRgb : PixelFormat.Format32bppArgb;
            var bm = new Bitmap(fig.Width, fig.Height, fmt);
            var bd = bm.LockBits(new Rectangle(0, 0, fig.Width, fig.Height), ImageLockMode.WriteOnly, fmt);
            for (int j = 0; j < fig.Height; j++)
                Marshal.Copy(fig.Data, j * fig.Stride, bd.Scan0 + j * bd.Stride, Math.Min(fig.Stride, bd.Stride));
            bm.UnlockBits(bd);
            return bm;
        }
    }
}
