using System;
using System.Collections.Generic;
using static Lst.Persistency.TcConstants;

namespace Lst.Persistency {
	/// <summary>
	/// A Class to read fields of a single line in a table section.
	/// </summary>
	internal class TcTableLineReader {
		/// <summary>
		/// Constructor to read a tableLine from a parser.
		/// </summary>
		/// <param name="parser">the parser with the lines.</param>
		public TcTableLineReader(TcParser parser) {
			mParser = parser;
			mFields = null;
			mConnectFields = false;
		}

		/// <summary>
		/// Returns the read fields. The Fields are only valid after calling Read.
		/// </summary>
		public IList<string> Fields => mFields;

		/// <summary>
		/// Reads the parser as table entries. Line connectors are handles as one table line.
		/// </summary>
		public void Read() {
			// A fresh list each call; callers keep the returned list, so it must not be reused.
			mFields = new List<String>();
			mParser.TrySkipWhiteSpacesCommentsOrLineEnd();
			while (mParser.TryReadValueOrString()) {
				AddField(mParser.Token);
				mParser.TryReadFieldSeparator();
				if (!TryReadLineOrFieldConnector()) {
					break;
				}
			}
		}

		/// <summary>
		/// Adds a field to the fields.
		/// </summary>
		/// <param name="value">the value to add.</param>
		void AddField(string value) {
			// After a field connector the next value is appended to the previous field, joining
			// one value split over two lines.
			if (mConnectFields) {
				if (mFields.Count == 0) {
					throw TcReadException.CorruptFieldEntry(mParser);
				}
				mFields[mFields.Count - 1] += value;
			} else {
				mFields.Add(value);
			}
		}

		/// <summary>
		/// Scans for line and field connectors inside a table definition.
		/// </summary>
		/// <returns>true if there are more fields.</returns>
		private bool TryReadLineOrFieldConnector() {
			mConnectFields = false;
			var hasMoreFields = true;
			mParser.TrySkipWhiteSpaces();
			// Not at a line end means the next field follows on the same line.
			if (mParser.IsAtLineEnd) {
				mParser.ReadNextChar();
				if (!mParser.IsOk) {
					hasMoreFields = false;
				} else if (mParser.Char == TcTable.FIELD_CONNECTOR) {
					mConnectFields = true;
					mParser.ReadNextChar();
				} else if (mParser.Char == TcTable.LINE_CONNECTOR) {
					mParser.ReadNextChar();
				} else {
					hasMoreFields = false;
				}
			}
			return hasMoreFields;
		}

		readonly TcParser mParser;
		private List<string> mFields;
		private bool mConnectFields;
	}
}
