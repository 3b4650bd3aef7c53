/*
 * Reads one table section from a shared TcParser into a TcTable, with a TcTableLineReader
 * splitting each logical line into fields. Read runs the sections in a fixed order: begin line,
 * column count and MM lines, data count and DA lines with text attachments, end line. Each step
 * reads lines until one does not belong to it and leaves that line in the line reader's Fields for
 * the next step to check, so the steps cannot be reordered.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using Lst.Model;

namespace Lst.Persistency {
	/// <summary>
	/// A Class to read a table section in a lst file.
	/// </summary>
	internal class TcTableReader {
		/// <summary>
		/// Constructor to read a table from a parser.
		/// </summary>
		/// <param name="parser">the parser with the lines.</param>
		public TcTableReader(TcParser parser) {
			mParser = parser;
			mTableLineReader = new TcTableLineReader(mParser);
			mTable = new TcTable();
		}

		/// <summary>
		/// Returns the read table. The Table is only valid after calling Read.
		/// </summary>
		public TcTable Table => mTable;

		/// <summary>
		/// Reads the parse as table.
		/// </summary>
		public void Read() {
			ReadBegin();
			ReadColumnDescriptions();
			ReadData();
			ReadEnd();
		}

		private void ReadBegin() {
			// scan header
			if ((mParser.Token == null) || !mParser.Token.StartsWith("BEGIN_")) {
				throw TcReadException.CorruptTableDefinition(mParser);
			}
			// The caller has already read the BEGIN_ line into Token; the rest of it becomes the
			// table name, e.g. BEGIN_TOOLS gives TOOLS, and the next line, the column count, is
			// then read into Fields.
			mTable.Name = mParser.Token.Substring("BEGIN_".Length);
			mTableLineReader.Read();
		}

		private void ReadColumnDescriptions() {
			ReadCountDataSet("MM");
			mTable.ColumDescriptions = new List<TcColumnDescription>();
			while (mParser.IsOk) {
				mTableLineReader.Read();
				if (!IsColumDescriptionLine()) {
					break;
				}
				AddColumnSpecification();
			}
		}

		private void AddColumnSpecification() {
			// Each MM line must have exactly FIELD_COUNT fields; int.Parse on the ID field throws
			// a FormatException, not a read exception, on non-numeric text.
			if ((mTableLineReader.Fields.Count != TcConstants.TcTable.TcColumnDescription.FIELD_COUNT) || !IsColumDescriptionLine()) {
				throw TcReadException.CorruptTableDefinition(mParser);
			} else {
				var columnSpecification = new TcColumnDescription();
				columnSpecification.ID = int.Parse(mTableLineReader.Fields[TcConstants.TcTable.TcColumnDescription.COLUMN_ID_INDEX]);
				columnSpecification.Name = mTableLineReader.Fields[TcConstants.TcTable.TcColumnDescription.NAME_INDEX];
				columnSpecification.Unit = mTableLineReader.Fields[TcConstants.TcTable.TcColumnDescription.UNIT_INDEX];
				var valueTypeString = mTableLineReader.Fields[TcConstants.TcTable.TcColumnDescription.VALUE_TYPE_INDEX];
				columnSpecification.ValueType = ToValueType(valueTypeString);
				mTable.ColumDescriptions.Add(columnSpecification);
			}
		}
		private TeValueType ToValueType(string valueTypeString) {
			// Matching is case-sensitive: only uppercase T and Z are accepted.
			switch (valueTypeString) {
			case "T":
				return TeValueType.TEXT;
			case "Z":
				return TeValueType.NUMBER;
			default:
				throw TcReadException.UnknownValueType(valueTypeString, mParser);
			}
		}

		private void ReadData() {
			// The line that ended the column loop must be the ZA/DA count line.
			ReadCountDataSet("DA");
			mTable.DataSets = new List<TcDataSet>();
			while (mParser.IsOk) {
				mTableLineReader.Read();
				if (IsDataSetLine()) {
					AddDataSet();
				} else if (IsAttachmentStartLine()) {
					var attachment = ReadAttachment();
					AddAttachment(attachment);
				} else {
					break;
				}
			}
		}

		private void AddDataSet() {
			// A data line holds its DA marker plus one value per column, so a table with 3 columns
			// needs 4 fields.
			if ((mTableLineReader.Fields.Count != (mTable.ColumDescriptions.Count + 1)) || !IsDataSetLine()) {
				throw TcReadException.CorruptTableDefinition(mParser);
			} else {
				var dataSet = new TcDataSet();
				// The line reader builds a new list on each Read, so the data set may keep it;
				// removing the marker aligns the values with the column indexes.
				dataSet.Values = mTableLineReader.Fields;
				dataSet.Values.RemoveAt(TcConstants.TcTable.TcData.ID_INDEX);
				// dataAttachment included in line
				if (mParser.IsOk && (mParser.Token == "START_TEXT")) {
					dataSet.Attachment = ReadAttachment();
				}
				mTable.DataSets.Add(dataSet);
			}
		}

		private TiAttachment ReadAttachment() {
			var text = new StringBuilder();
			// Raw lines are copied up to, but not including, STOP_TEXT, each followed by
			// Environment.NewLine; the STOP_TEXT line itself is consumed, and end of input also
			// ends the text.
			while (mParser.TryReadLine() && (mParser.Token != "STOP_TEXT")) {
				text.AppendLine(mParser.Token);
			}
			return new TcTextAttachment { Text = text.ToString() };
		}

		private void AddAttachment(TiAttachment attachment) {
			// A standalone START_TEXT line belongs to the latest data set and replaces any
			// attachment it had; before any data set it is an error.
			if (mTable.DataSets.Count == 0) {
				throw TcReadException.CorruptTableDefinition(mParser);
			}
			mTable.DataSets[mTable.DataSets.Count - 1].Attachment = attachment;
		}

		private void ReadEnd() {
			// The end marker is compared case-sensitively with the exact table name; afterwards
			// the next content line is read so TcReader sees another BEGIN_ line or ED.
			if ((mTableLineReader.Fields.Count != 1) || (mTableLineReader.Fields[0] != "ENDE_" + mTable.Name)) {
				throw TcReadException.CorruptTableDefinition(mParser);
			}
			mParser.TryReadContentLine();
		}

		private int ReadCountDataSet(string ID) {
			if ((mTableLineReader.Fields.Count != TcConstants.TcTable.TcCount.FIELDS_COUNT) || (mTableLineReader.Fields[TcConstants.TcTable.TcCount.ID_INDEX] != "ZA") || (mTableLineReader.Fields[TcConstants.TcTable.TcCount.TARGET_ID_INDEX] != ID)) {
				throw TcReadException.CorruptTableDefinition(mParser);
			}
			return int.Parse(mTableLineReader.Fields[TcConstants.TcTable.TcCount.COUNT_INDEX]);
		}

		private bool IsColumDescriptionLine() {
			var fields = mTableLineReader.Fields;
			// Unlike the end marker, the MM and DA markers are matched ignoring case.
			return (fields.Count > 1) && string.Equals(fields[TcConstants.TcTable.TcColumnDescription.ID_INDEX], "MM", StringComparison.InvariantCultureIgnoreCase);
		}

		private bool IsDataSetLine() {
			var fields = mTableLineReader.Fields;
			return ((fields.Count > 1) && string.Equals(fields[TcConstants.TcTable.TcData.ID_INDEX], "DA", StringComparison.InvariantCultureIgnoreCase));
		}

		private bool IsAttachmentStartLine() {
			return (
				(mTableLineReader.Fields.Count == 1) &&
				(mTableLineReader.Fields[0] == "START_TEXT")
			);
		}

		readonly TcParser mParser;
		readonly TcTableLineReader mTableLineReader;
		TcTable mTable;
	}
}
