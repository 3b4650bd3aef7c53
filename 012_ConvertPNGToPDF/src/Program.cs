using System;
using System.Windows.Forms;

namespace ConvertPNGToPDF
{
    static class Program
    {
        /// <summary>
        /// ConvertPNGToPDF.exe &lt;PDFOutputPath&gt; &lt;PNGFilePath1&gt; [...]: the form reads the arguments in its Load handler.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                Application.Run(new PNGtoPDF());
            }
            catch (ObjectDisposedException)
            {
                // Mono disposes the form at once when its Load handler calls Application.Exit, before Run shows it.
            }
        }
    }
}
