/*
 * Extension methods that key out a colour, rescale, or encode WPF bitmaps. ChromaKey converts the
 * image to Bgra32, copies it into a WriteableBitmap and edits its pixel buffer in place. Resize
 * draws the image at the target size into a visual and renders that to a new bitmap. The four To*
 * encoders each wrap the bitmap in a single frame and save it to an in-memory byte array.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Flux;

public static class BitmapSourceExtensions
{
    public static unsafe BitmapSource ChromaKey(this BitmapSource input, Color32 mask)
    {
        // Bgra32 makes every pixel four bytes, so the loop below can read each pixel as one uint.
        if (input.Format != PixelFormats.Bgra32)
            input = new FormatConvertedBitmap(input, PixelFormats.Bgra32, null, 0.5);
        WriteableBitmap bmp = new(input);
        bmp.Lock();
        int cx = bmp.PixelWidth;
        int cy = bmp.PixelHeight;
        // Bgra32 read as a little-endian uint puts alpha in the top byte, so only fully opaque
        // pixels match. For example, R=255, G=0, B=255 gives 0xFFFF00FF.
        uint maskU32 = (uint)(0xff000000 + (mask.R << 16) + (mask.G << 8) + mask.B);
        for (int iy = 0; iy < cy; iy++) {
            // Rows can be padded, so each row starts at stride/4 uints rather than at cx.
            uint* pU32 = (uint*)bmp.BackBuffer + iy * bmp.BackBufferStride / 4;
            for (int ix = 0; ix < cx; ix++) {
                // A matching pixel becomes 0, which is fully transparent black.
                if (*pU32 == maskU32)
                    *pU32 = 0;
                pU32++;
            }
        }
        bmp.Unlock();
        // Freezing makes the bitmap read-only, so other threads can use it.
        bmp.Freeze();
        return bmp;
    }

    public static BitmapSource Resize(this BitmapSource input, int cx, int cy)
    {
        Rect rect = new Rect(0, 0, cx, cy);

        DrawingGroup drawingGroup = new DrawingGroup();
        RenderOptions.SetBitmapScalingMode(drawingGroup, BitmapScalingMode.HighQuality);
        drawingGroup.Children.Add(new ImageDrawing(input, rect));

        DrawingVisual drawingVisual = new DrawingVisual();
        using (DrawingContext drawingContext = drawingVisual.RenderOpen()) {
            drawingContext.DrawDrawing(drawingGroup);
        }

        // The bitmap is rendered at 96 DPI, so its pixel size equals cx by cy.
        RenderTargetBitmap resizedImage = new RenderTargetBitmap(cx, cy, 96, 96, PixelFormats.Default);
        resizedImage.Render(drawingVisual);
        return resizedImage;

    }

    /// <returns>Encoded image bytes.</returns>
    public static byte[] ToBMP(this BitmapSource input)
    {
        BmpBitmapEncoder enc = new BmpBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(input));
        using (MemoryStream ms = new MemoryStream()) {
            enc.Save(ms);
            return ms.ToArray();
        }
    }

    /// <returns>Encoded image bytes.</returns>
    public static byte[] ToGIF(this BitmapSource input)
    {
        GifBitmapEncoder enc = new GifBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(input));
        using (MemoryStream ms = new MemoryStream()) {
            enc.Save(ms);
            return ms.ToArray();
        }
    }
    public static byte[] ToJPEG(this BitmapSource input)
    {
        JpegBitmapEncoder enc = new JpegBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(input));
        using (MemoryStream ms = new MemoryStream()) {
            enc.Save(ms);
            return ms.ToArray();
        }
    }

    /// <returns>Encoded image bytes.</returns>
    public static byte[] ToPNG(this BitmapSource input)
    {
        PngBitmapEncoder enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(input));
        using (MemoryStream ms = new MemoryStream()) {
            enc.Save(ms);
            return ms.ToArray();
        }
    }
}
