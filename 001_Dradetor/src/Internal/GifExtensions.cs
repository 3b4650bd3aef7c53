/*
 * Saves an Image or Figure to a stream as GIF, running it through a Quantizer when one is cached
 * on or chosen for the Context; without one, the frame is encoded directly. A fixed-palette
 * quantizer is cached in context.Tag after the first frame, so later frames saved with the same
 * Context share its palette.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using static Dradetor.GifEncoder;

namespace Dradetor.Internal
{
    internal static partial class GifExtensions {
        public static void Save(this Image img, Stream stream, Context context) {
            // A quantizer cached in context.Tag takes priority over choosing one from the format
            // and palette.
            var quantizer = (context.Tag as Quantizer) ?? Quantizer.GetFor(context.Fmt, context.Palette);

            if (quantizer == null) {
                img.Save(stream, ImageFormat.Gif);
                return;
            }
            context.HasFixedPalette = quantizer.UsesFixedPalette;
            using (var bm = quantizer.Quantize(img)) {
                bm.Save(stream, ImageFormat.Gif);
                // Only fixed-palette quantizers are cached, and only when no Tag was set yet.
                if (context.Tag == null && quantizer.UsesFixedPalette)
                    context.Tag = quantizer;
                // The transparent pixel is copied out after quantizing so the caller can use it
                // for this frame.
                context.TransparentPixel = quantizer.TransparentPixel;
            }
        }
        public static void Save(this Figure fig, Stream stream, Context context) {
            var quantizer = (context.Tag as Quantizer) ?? Quantizer.GetFor(context.Fmt, context.Palette);

            if (quantizer == null) {
                fig.ToBitmap().Save(stream, ImageFormat.Gif);
                return;
            }
            context.HasFixedPalette = quantizer.UsesFixedPalette;
            using (var bm = quantizer.Quantize(fig)) {
                bm.Save(stream, ImageFormat.Gif);
                if (context.Tag == null && quantizer.UsesFixedPalette)
                    context.Tag = quantizer;
                context.TransparentPixel = quantizer.TransparentPixel;
            }
        }
    }
}
