/*
 * Writes a TcFile in the layout TcReader parses: BD, one measuring-system line, then each table as
 * BEGIN_ name, column count, MM lines, data count, DA lines with optional text blocks and ENDE_
 * name, and finally ED. Lines holding a single C are comment lines the parser skips, used here as
 * separators. All output goes through one TextWriter, flushed at the end of Write.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Text;
using Lst.Model;

namespace Lst.Persistency {
	/// <summary>
	/// A Class for writing a lst table file.
	/// </summary>
	public class TcWriter {
		/// <summary>
		/// Constructor to write to a stream.
		/// </summary>
		/// <param name="stream">Stream to write a file to.</param>
		public TcWriter(Stream stream, Encoding encoding) {
			// The StreamWriter is never disposed here, so the stream stays open; the Flush at the
			// end of Write is what pushes buffered text into it.
			mWriter = new StreamWriter(stream, encoding);
		}

		/// <summary>
		/// Constructor to write to a stream.
		/// </summary>
		/// <param name="stream">TextWriter to write a file to.</param>
		public TcWriter(TextWriter stream) {
			mWriter = stream;
		}

		/// <summary>
		/// Writes a lst file.
		/// </summary>
		/// <param name="file">the file to write.</param>
		public void Write(TcFile file) {
			mWriter.WriteLine("BD");
			WriteHeader(file.Header);
			mWriter.WriteLine('C');
			WriteTables(file.Tables);
			mWriter.WriteLine("ED");
			mWriter.Flush();
		}

		private void WriteHeader(TcFileHeader header) {
			// Only METRIC and IMPERIAL are mapped, to the same keywords ReadHeader accepts.
			switch (header.MeasuringSystem) {
			case TeMeasuringSystem.METRIC: {
				mWriter.WriteLine("SET_METRIC");
				break;
			}
			case TeMeasuringSystem.IMPERIAL: {
				mWriter.WriteLine("SET_INCH");
				break;
			}
			default: {
				throw new Exception("Unknown type");
			}
			}
		}

		private void WriteTables(IList<TcTable> tables) {
			foreach (var table in tables) {
				WriteTable(table);
			}
		}

		private void WriteTable(TcTable table) {
			mWriter.WriteLine("BEGIN_" + table.Name);
			mWriter.WriteLine('C');
			WriteColumnDescriptions(table.ColumDescriptions);
			mWriter.WriteLine('C');
			WriteDataSets(table.ColumDescriptions, table.DataSets);
			mWriter.WriteLine('C');
			mWriter.WriteLine("ENDE_" + table.Name);
			mWriter.WriteLine('C');
		}

		private void WriteColumnDescriptions(ICollection<TcColumnDescription> columDescriptions) {
			mWriter.Write("ZA");
			mWriter.Write(TcConstants.TcTable.FIELD_SEPARATOR);
			mWriter.Write("MM");
			mWriter.Write(TcConstants.TcTable.FIELD_SEPARATOR);
			mWriter.WriteLine(columDescriptions.Count);
			foreach (var columnDescription in columDescriptions) {
				WriteColumnDescription(columnDescription);
			}
		}

		private void WriteColumnDescription(TcColumnDescription columnDescription) {
			mWriter.Write("MM");
			mWriter.Write(TcConstants.TcTable.FIELD_SEPARATOR);
			mWriter.Write("AT"); // Ident Zeile Spaltenattribut
			mWriter.Write(TcConstants.TcTable.FIELD_SEPARATOR);
			mWriter.Write("1"); // Identifikation der Wirksamkeit der Spaltenattribute
			mWriter.Write(TcConstants.TcTable.FIELD_SEPARATOR);
			// The ID is right-aligned in four characters, so 7 becomes three spaces and 7; the
			// parser skips that leading whitespace.
			mWriter.Write("{0,4}", columnDescription.ID); // Spaltennummer in unteren Tabellenbereich
			mWriter.Write(TcConstants.TcTable.FIELD_SEPARATOR);
			mWriter.Write("1"); // Ausgabe Spalten aktiv
			mWriter.Write(TcConstants.TcTable.FIELD_SEPARATOR);
			mWriter.Write("1"); // Ausgelesen mit PRBasic entfaellt fuer eine selektive Ausgabe
			mWriter.Write(TcConstants.TcTable.FIELD_SEPARATOR);
			// Two separators in a row leave an empty field, which the parser reads as a null
			// token.
			mWriter.Write(TcConstants.TcTable.FIELD_SEPARATOR);
			// The quoted name is padded to 40 characters after the closing quote, so the padding
			// is skipped as whitespace on reading.
			mWriter.Write("{0,-40}", TcConstants.TcTable.STRING_SEPARATOR + columnDescription.Name + TcConstants.TcTable.STRING_SEPARATOR); // Name der Spalten
			mWriter.Write(TcConstants.TcTable.FIELD_SEPARATOR);
			mWriter.Write(TcConstants.TcTable.FIELD_SEPARATOR);
			// The unit is wrapped in literal apostrophes rather than in STRING_SEPARATOR.
			mWriter.Write("'{0}'", columnDescription.Unit); // Zeichenbegrenzer Einheit der Spalten
			mWriter.Write(TcConstants.TcTable.FIELD_SEPARATOR);
			// T and Z are the only type codes the reader's ToValueType accepts.
			switch (columnDescription.ValueType) {
			case TeValueType.TEXT: mWriter.WriteLine("T"); break;
			case TeValueType.NUMBER: mWriter.WriteLine("Z"); break;
			default: {
				throw new Exception("Invalid value type!");
			}
			}
		}

		private void WriteDataSets(IList<TcColumnDescription> columDescriptions, IList<TcDataSet> dataSets) {
			mWriter.Write("ZA");
			mWriter.Write(TcConstants.TcTable.FIELD_SEPARATOR);
			mWriter.Write("DA");
			mWriter.Write(TcConstants.TcTable.FIELD_SEPARATOR);
			mWriter.WriteLine(dataSets.Count);
			foreach (var dataSet in dataSets) {
				WriteDataSet(columDescriptions, dataSet);
			}
		}

		private void WriteDataSet(IList<TcColumnDescription> columDescriptions, TcDataSet dataSet) {
			// Each data set needs exactly one value per column, since column i's type decides how
			// value i is written.
			if (columDescriptions.Count != dataSet.Values.Count) {
				throw new ArgumentException("Column description and data set have different counts.");
			}
			mWriter.Write("DA");
			mWriter.Write(TcConstants.TcTable.FIELD_SEPARATOR);
			// Tracks the current physical line length; DA plus its separator counts as 3.
			var lineLen = "DA".Length + 1;

			for (var i = 0; i < dataSet.Values.Count; ++i) {
				var value = (string)null;
				switch (columDescriptions[i].ValueType) {
				case TeValueType.TEXT: value = TcConstants.TcTable.STRING_SEPARATOR + dataSet.Values[i] + TcConstants.TcTable.STRING_SEPARATOR; break;
				case TeValueType.NUMBER: value = dataSet.Values[i]; break;
				default: {
					throw new Exception("Invalid value type!");
				}
				}

				// The separator goes after every value but the last and counts toward the wrap
				// check.
				if (i + 1 < dataSet.Values.Count) {
					value += TcConstants.TcTable.FIELD_SEPARATOR;
				}
				// newline if maximum length of read lines reached
				if ((lineLen + value.Length) >= MAX_LINE_LENGTH) {
					// Wraps before a value would bring the line to MAX_LINE_LENGTH or beyond: at
					// length 60 a 12-character value gives 72, so a new line starts with
					// LINE_CONNECTOR and two spaces at length 3, which the line reader joins back
					// onto the same data set. A value longer than the limit is still written
					// whole.
					mWriter.WriteLine();
					mWriter.Write(TcConstants.TcTable.LINE_CONNECTOR);
					mWriter.Write("  ");
					lineLen = 3;
				}
				mWriter.Write(value);
				lineLen += value.Length;
			}
			mWriter.WriteLine();
			if (dataSet.Attachment != null) {
				var textAttachment = dataSet.Attachment as TcTextAttachment;
				if (textAttachment != null) {
					mWriter.WriteLine("START_TEXT");
					// A newline is added after the text only if it lacks one, so STOP_TEXT always
					// starts its own line.
					mWriter.Write(textAttachment.Text);
					if (!textAttachment.Text.EndsWith("\n")) {
						mWriter.WriteLine();
					}
					mWriter.WriteLine("STOP_TEXT");
				} else {
					// Only TcTextAttachment can be written; any other attachment type throws.
					throw new Exception("Unknown attachment class.");
				}
			}
		}

		readonly TextWriter mWriter;
		const int MAX_LINE_LENGTH = 71;
	}
}
