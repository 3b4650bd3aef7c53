using System;
using System.Collections.Generic;
using Lst.Model;

namespace Lst.Access {
	/// <summary>
	/// A Accessor to access certain tables via name.
	/// </summary>
	public class TcFileAccessor {
		/// <summary>
		/// Constructor to make a file accessor.
		/// </summary>
		/// <param name="file">the file of this access.</param>
		public TcFileAccessor(TcFile file) {
			File = file;
			Tables = MakeTables(File);
		}

		/// <summary>
		/// The file of this accessor.
		/// </summary>
		public TcFile File { get; }

		/// <summary>
		/// Returns the specified table by name.
		/// </summary>
		/// <param name="name">name of the wanted table.</param>
		/// <returns>the accessor of the wanted table.</returns>
		public TcTableAccessor this[string name] => Tables[name.ToUpper()];

		/// <summary>
		/// All tables of this accessors.
		/// </summary>
		public IDictionary<string, TcTableAccessor> Tables { get; }

		/// <summary>
		/// Tries to return the specified table by name.
		/// </summary>
		/// <param name="name">name of the wanted table.</param>
		/// <returns>the accessor of the wanted table or null.</returns>
		public TcTableAccessor TryGetTable(string name) {
			TcTableAccessor tableAccessor;
			// Unlike the indexer this returns null for an unknown name; the name is upper-cased
			// to match the keys.
			Tables.TryGetValue(name.ToUpper(), out tableAccessor);
			return tableAccessor;
		}

		private static IDictionary<string, TcTableAccessor> MakeTables(TcFile file) {
			var tables = new Dictionary<string, TcTableAccessor>();
			foreach (var table in file.Tables) {
				// ToUpper uses the current culture, and two tables whose names differ only by case
				// make Add throw.
				tables.Add(table.Name.ToUpper(), new TcTableAccessor(table));
			}
			return tables;
		}
	}
}
