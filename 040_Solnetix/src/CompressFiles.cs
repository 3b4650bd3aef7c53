/*
 * Checks gzip writing and reading by writing known text to a fixed file in the per-user
 * application data folder, reading it back and comparing ordinally, and zips a folder through
 * FileZipWrapper. The three file paths are fixed in the constructor. Each round-trip method calls
 * CheckDir first, so the folder exists before the writer opens its file. Both round trips use the
 * same gzip path.
 */
using System;
using System.Windows.Forms;
using System.IO;
using NetFrameworkWrappers;
using Microsoft.VisualBasic;
using Solnetix;

namespace Solnetix
    {
 public class CompressFiles
    {
        private string gzipFileName;

        private string zipFileName;

        private string unzipFileName;
        public CompressFiles()
        {
            gzipFileName = Application.UserAppDataPath + "\\file.gzip";
            zipFileName = Application.UserAppDataPath + "\\file.zip";
            unzipFileName = Application.UserAppDataPath + "\\unzip.txt";
        }

        private void CheckDir()
        {
            if (!Directory.Exists(Application.UserAppDataPath))
                Directory.CreateDirectory(Application.UserAppDataPath);
        }

        public bool WriteRoundTrips()
        {
            CheckDir();
            // The expected text ends in CRLF because WriteLine adds a line ending after "This is a
            // test"; any other ending makes the ordinal comparison fail.
            string expected = "This is a test\r\n";
            GZipFileWriterWrapper writer = new GZipFileWriterWrapper();
            writer.Open(gzipFileName);
            writer.WriteLine("This is a test");
            writer.Close();
            GZipFileReaderWrapper reader = new GZipFileReaderWrapper();
            reader.Open(gzipFileName);
            string result = reader.ReadToEnd();
            reader.Close();
            return String.CompareOrdinal(result, expected) == 0;
        }

        public bool ReadLinesRoundTrip()
        {
            bool ok = true;
            CheckDir();
            int iterCount = 500;
            string testString = "This is a test";
            GZipFileWriterWrapper writer = new GZipFileWriterWrapper();
            writer.Open(gzipFileName);
            for (int i = 1, loopTo = iterCount; i <= loopTo; i++)
                writer.WriteLine(testString);
            writer.Close();
            GZipFileReaderWrapper reader = new GZipFileReaderWrapper();
            reader.Open(gzipFileName);
            int count = 0;
            // Stops at the first line that differs. The count check below also fails the test when
            // the line count is not 500, so 499 matching lines still return false.
            while (!reader.EOF())

            {
                string res = reader.ReadLine();
                if (String.CompareOrdinal(res, testString) != 0)
                {
                    ok = false;
                    break;
                }

                count = checked(count + 1);
            }

            reader.Close();
            if (count != iterCount)
                ok = false;
            return ok;
        }
            
        /// <summary>
        /// Returns true whenever the wrapper returns, and failures surface only as exceptions. The
        /// path is made absolute because ZipCurrent cuts root.Length + 1 characters off each
        /// subfolder path. ZipFolder appends ".zip" to ZipOutPath.
        /// </summary>
        public bool ZipFolderTo(string folderpath ,string ZipOutPath)
        {
            FileZipWrapper fzw = new FileZipWrapper();
            fzw.ZipFolder(Path.GetFullPath(folderpath), ZipOutPath);
            return true;
        }
        }
    }
