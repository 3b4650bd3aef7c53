using System.Collections.Generic;

namespace Lst.Model {
	/// <summary>
	/// A Table is a data set collection with a similar column structure (column descriptions).
	/// </summary>
	public class TcTable {
		/// <summary>
		/// Name of the table.
		/// </summary>
		public string Name;
		/// <summary>
		/// All Specifications for the table.
		/// </summary>
		public IList<TcColumnDescription> ColumDescriptions;
		/// <summary>
		/// All Data sets inside the table.
		/// </summary>
		public IList<TcDataSet> DataSets;

		/// <summary>
		/// Constructor to ini a Table-setting.
		/// </summary>
		public TcTable() {
			ColumDescriptions = new List<TcColumnDescription>();
			DataSets = new List<TcDataSet>();
		}
	}
}
