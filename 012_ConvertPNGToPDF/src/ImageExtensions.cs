using iTextSharp.text;

namespace ConvertPNGToPDF
{
    /// <summary>
    /// Image.ScaleToFit(Rectangle) of later iTextSharp versions, which the served iTextSharp port lacks.
    /// </summary>
    static class ImageExtensions
    {
        public static void ScaleToFit(this Image image, Rectangle rect)
        {
            image.ScaleToFit(rect.Width, rect.Height);
        }
    }
}
