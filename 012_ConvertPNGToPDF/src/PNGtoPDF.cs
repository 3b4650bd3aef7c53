/*
 * Turns command-line PNG paths into one PDF, but only while a process named metacam is running. On
 * load, the form checks for that process, reads the arguments and passes the output path and image
 * list to ITextPDFHelper, which writes each image scaled to A4 with zero margins. The app then
 * exits whether or not conversion ran.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.IO;

namespace ConvertPNGToPDF
{
    public partial class PNGtoPDF : Form
    {
        bool IsMetaCAMRunning = false;

        public PNGtoPDF()
        {
            Visible = false;
            InitializeComponent();
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            CheckMetaCAMRunning();
            var args = Environment.GetCommandLineArgs();

            // args[0] is the executable, so ["app.exe", "out.pdf", "a.png"] (count 3) is the
            // smallest accepted set.
            if (args.Count() > 2 && IsMetaCAMRunning)
            {
                string pdfOutputPath = args[1];
                var pngListPaths = new List<string>();

                foreach (var value in args)
                {
                    pngListPaths.Add(value);
                }

                // Removes every matching entry, so a PNG path equal to the executable or output
                // path is also dropped.
                pngListPaths.RemoveAll(x => x == args[0] || x == args[1]);
                CreatePDFFile(pdfOutputPath, pngListPaths);
            }
            else
            {
                MessageBox.Show("Invalid arguments passed: Command arguments expected <PDFOutputPath> <PNGFilePath1> <PNGFilePath2> <PNGFilePath3>");
            }

            Application.Exit();
        }

        private void CheckMetaCAMRunning()
        {
            // ProcessName has no ".exe" extension, and == compares case-sensitively.
            var metaCAMProcess = (Process.GetProcesses().FirstOrDefault(x => x.ProcessName == "metacam"));

            if (metaCAMProcess == null)
            {
                IsMetaCAMRunning = false;
            }
            else
            {
                IsMetaCAMRunning = true;
            }
        }

        private void CreatePDFFile(string pdfOutputPath, List<string> pngList)
        {
            ITextPDFHelper.CreatePDF(pdfOutputPath, pngList);
            Application.Exit();
        }
    }

    public class ITextPDFHelper
    {
        public static void CreatePDF(string fileToCreate, List<string> pngFiles)
        {
            Document document = new Document();

            PdfWriter.GetInstance(document, new FileStream(fileToCreate, FileMode.Create));

            // Margins set before Open apply to the first page too.
            document.SetMargins(0f, 0f, 0f, 0f);
            document.Open();

            foreach (string pngFile in pngFiles)
            {
                Image png = Image.GetInstance(pngFile);
                // Keeps the aspect ratio while fitting within A4's width and height.
                png.ScaleToFit(PageSize.A4);

                document.Add(png);
            }

            // Close finishes the PDF and releases the FileStream.
            document.Close();
        }
    }
}
