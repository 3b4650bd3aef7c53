using System;
using Lst.Model;

namespace Lst.Access {
	/// <summary>
	/// Helper Methods to search in File for specific data.
	/// </summary>
	public static class TcFileExtensions {

		/// <summary>
		/// Tries to find the index of a table inside a file by its name.
		/// </summary>
		/// <param name="file">the opened file.</param>
		/// <param name="tableName">The table name to search for.</param>
		/// <returns>the index of the given table or -1 if the table was not found.</returns>
		public static int TryGetTableIndexByName(this TcFile file, string tableName) {
			for (var index = 0; index < file.Tables.Count; ++index) {
				if (file.Tables[index].Name.Equals(tableName, StringComparison.InvariantCultureIgnoreCase)) {
					return index;
				}
			}
			return -1;
		}

		/// <summary>
		/// Tries to find a table inside a file by its name.
		/// </summary>
		/// <param name="file">the opened file.</param>
		/// <param name="tableName">The table name to search for.</param>
		/// <returns>the table with the given name or null if the table was not found.</returns>
		public static TcTable TryGetTableByName(this TcFile file, string tableName) {
			// Returns null for -1 so callers need not check the index.
			var tableIndex = TryGetTableIndexByName(file, tableName);
			return tableIndex >= 0 ? file.Tables[tableIndex] : null;
		}
	}
}
