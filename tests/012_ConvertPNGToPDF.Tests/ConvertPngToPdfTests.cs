using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using iTextSharp.text.pdf;
using Tests.Common;
using Xunit;

namespace ConvertPNGToPDF.Tests
{
    public class ConvertPngToPdfTests : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "png2pdf_" + Guid.NewGuid().ToString("N"));

        public ConvertPngToPdfTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        // A tiny RGB PNG of one colour, made with the framework's own encoder.
        private string Png(string name, int w, int h)
        {
            string path = Path.Combine(dir, name);
            using (var bmp = new System.Drawing.Bitmap(w, h))
            {
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                    g.Clear(System.Drawing.Color.Red);
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            return path;
        }

        // The converter works only while a process named "metacam" runs: a native program copied under that name
        // stands for it here (Mono names a process after its executable file).
        private Process StartMetaCamProcess()
        {
            string sleep = Environment.GetEnvironmentVariable("PATH").Split(Path.PathSeparator)
                .Select(d => Path.Combine(d, "sleep")).First(File.Exists);
            string metacam = Path.Combine(dir, "metacam");
            File.Copy(sleep, metacam);
            Process.Start("chmod", "+x \"" + metacam + "\"").WaitForExit();
            return Process.Start(new ProcessStartInfo(metacam, "60") { UseShellExecute = false });
        }

        [Fact]
        public void Convert_WritesEachPngAsA4PageWhileMetaCamRuns()
        {
            string a = Png("a.png", 120, 80), b = Png("b.png", 60, 90), pdf = Path.Combine(dir, "out.pdf");
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConvertPNGToPDF.exe");

            using (Process metacam = StartMetaCamProcess())
            {
                try
                {
                    Assert.Equal(0, ExeRunner.Run(exe, new[] { pdf, a, b }, timeoutMs: 60000, display: true).ExitCode);
                }
                finally
                {
                    metacam.Kill();
                }
            }

            var reader = new PdfReader(pdf);
            Assert.Equal(2, reader.NumberOfPages);
            var size = reader.GetPageSize(1);
            Assert.Equal(595f, size.Width);
            Assert.Equal(842f, size.Height);
            reader.Close();
        }

        [Fact]
        public void CreatePdf_FullPageImage_CoversTheFirstPageWithoutMargins()
        {
            string pdf = Path.Combine(dir, "full.pdf");
            ITextPDFHelper.CreatePDF(pdf, new System.Collections.Generic.List<string> { Png("full.png", 595, 842) });

            var reader = new PdfReader(pdf);
            Assert.Equal(1, reader.NumberOfPages);
            // the image is drawn 595 by 842 points from the page's lower left corner
            Assert.Contains("595 0 0 842 0 0 cm", System.Text.Encoding.ASCII.GetString(reader.GetPageContent(1)));
            reader.Close();
        }
    }
}
