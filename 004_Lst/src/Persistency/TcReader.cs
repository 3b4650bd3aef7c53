using System;
using System.Linq;
using System.IO;
using System.Text;
using Lst.Model;

namespace Lst.Persistency {
	/// <summary>
	/// A Class to read a lst file.
	/// </summary>
	public class TcReader {
		private TcFile mFile;
		readonly TcParser mParser;

		/// <summary>
		/// Constructor to read a tcFile from a stream. Default is Encoding.Default.
		/// </summary>
		/// <param name="stream">the stream with the lst file.</param>
		public TcReader(Stream stream) {
			mParser = new TcParser(stream, Encoding.Default);
		}

		/// <summary>
		/// Constructor to read a tcFile from a stream.
		/// </summary>
		/// <param name="stream">the stream with the lst file.</param>
		/// <param name="encoding">the encoding of the stream.</param>
		public TcReader(Stream stream, Encoding encoding) {
			mParser = new TcParser(stream, encoding);
		}

		/// <summary>
		/// Returns the read file. The File is only valid after calling Read or TryRead.
		/// </summary>
		public TcFile File => mFile;

		/// <summary>
		/// Reads the stream as lst file.
		/// </summary>
		public void Read() {
			if (!TryRead()) {
				throw TcReadException.Corrupt(mParser);
			}
		}

		/// <summary>
		/// Tries to read the stream as lst file.
		/// </summary>
		/// <returns>true if the stream begins like a lst file, otherwise false.</returns>
		public bool TryRead() {
			// Cleared first so File stays null when the input does not start with the BD marker.
			mFile = null;
			mParser.TryReadContentLine();
			// read begin of file
			var isFileOk = (mParser.Token == "BD");
			// Only a BD start line makes this a file; anything after that which breaks the format
			// throws instead of returning false.
			if (isFileOk) {
				mParser.TryReadContentLine();
				mFile = new TcFile();
				ReadHeader();
				ReadTables();
				//read end of file
				if (mParser.Token != "ED") {
					throw TcReadException.Corrupt(mParser);
				}
			}
			return isFileOk;
		}

		/// <summary>
		/// Header lines run until the first BEGIN_ line; only the two measuring-system keywords are
		/// accepted, and the last one wins.
		/// </summary>
		private void ReadHeader() {
			mFile.Header = new TcFileHeader();
			// ende of header marked by start of table
			while ((mParser.Token != null) && !mParser.Token.StartsWith("BEGIN_")) {
				// read File infos
				if (mParser.Token == "SET_METRIC") {
					mFile.Header.MeasuringSystem = TeMeasuringSystem.METRIC;
				} else if (mParser.Token == "SET_INCH") {
					mFile.Header.MeasuringSystem = TeMeasuringSystem.IMPERIAL;
				} else {
					throw TcReadException.UnknownHeaderLine(mParser);
				}
				mParser.TryReadContentLine();
			}
		}

		/// <summary>
		/// ReadTable leaves the token on the line after the table end, so this loop sees the next
		/// BEGIN_ or the ED marker.
		/// </summary>
		private void ReadTables() {
			while ((mParser.Token != null) && mParser.Token.StartsWith("BEGIN_")) {
				ReadTable();
			}
		}

		private void ReadTable() {
			var tableReader = new TcTableReader(mParser);
			tableReader.Read();
			mFile.Tables.Add(tableReader.Table);
		}
	}
}
