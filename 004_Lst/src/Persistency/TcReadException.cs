/*
 * Builds read errors whose message starts with the parser's current line number, so each failure
 * points at the line being read when it was raised; the internal factory methods give one fixed
 * message per kind of corruption.
 */
using System;

namespace Lst.Persistency {
	/// <summary>
	/// Exception for all reader exception
	/// </summary>
	public class TcReadException : Exception {
		readonly TcParser mParser;

		internal static TcReadException Corrupt(TcParser parser) {
			return new TcReadException("Corrupt LST file.", parser);
		}

		internal static TcReadException CorruptString(TcParser parser) {
			return new TcReadException("Corrupt string.", parser);
		}

		internal static TcReadException UnknownHeaderLine(TcParser parser) {
			return new TcReadException("Unknown header: '" + parser.Token + "'.", parser);
		}

		internal static TcReadException CorruptTableDefinition(TcParser parser) {
			return new TcReadException("Corrupt table definition.", parser);
		}
		internal static TcReadException UnknownValueType(string valueType, TcParser parser) {
			return new TcReadException("Unknown value type '" + valueType + "'.", parser);
		}

		internal static TcReadException CorruptFieldEntry(TcParser parser) {
			return new TcReadException("Corrupt field.", parser);
		}

		/// <summary>
		/// LineNumber is read at construction, so the exception must be created before the parser
		/// moves on.
		/// </summary>
		TcReadException(string message, TcParser parser) : base("ERROR in line " + parser.LineNumber + ": " + message) {
			mParser = parser;
		}
	}
}
