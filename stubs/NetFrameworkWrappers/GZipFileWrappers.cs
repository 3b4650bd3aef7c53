// Stand-in for the NetFrameworkWrappers library: line-oriented text files stored GZip-compressed,
// written and read through System.IO.Compression.GZipStream.
using System.IO;
using System.IO.Compression;
using System.Text;

namespace NetFrameworkWrappers
{
    /// <summary>Writes text lines (ended by "\r\n") into a GZip-compressed file.</summary>
    public class GZipFileWriterWrapper
    {
        private StreamWriter writer;

        public void Open(string fileName)
        {
            writer = new StreamWriter(new GZipStream(File.Create(fileName), CompressionMode.Compress), new UTF8Encoding(false));
            writer.NewLine = "\r\n";
        }

        public void WriteLine(string text)
        {
            writer.WriteLine(text);
        }

        public void Close()
        {
            writer.Close();
            writer = null;
        }
    }

    /// <summary>Reads the text of a GZip-compressed file.</summary>
    public class GZipFileReaderWrapper
    {
        private StreamReader reader;

        public void Open(string fileName)
        {
            reader = new StreamReader(new GZipStream(File.OpenRead(fileName), CompressionMode.Decompress), Encoding.UTF8);
        }

        public string ReadLine()
        {
            return reader.ReadLine();
        }

        public string ReadToEnd()
        {
            return reader.ReadToEnd();
        }

        public bool EOF()
        {
            return reader.Peek() < 0;
        }

        public void Close()
        {
            reader.Close();
            reader = null;
        }
    }
}
