using System.Collections.Generic;
using System.Linq;
using Lst.Model;

namespace Lst.Access {
	/// <summary>
	/// Accessor to access a table.
	/// </summary>
	public class TcTableAccessor {
		/// <summary>
		/// Constructor to make a table accessor.
		/// </summary>
		/// <param name="table">table of this access.</param>
		public TcTableAccessor(TcTable table) {
			Table = table;
			ColumnDescriptions = new TcColumnDescriptionsAccessor(Table.ColumDescriptions);
			DataSets = MakeDataSets(Table, ColumnDescriptions);
		}

		/// <summary>
		/// The base table.
		/// </summary>
		public TcTable Table { get; }

		/// <summary>
		/// The description of the table.
		/// </summary>
		public TcColumnDescriptionsAccessor ColumnDescriptions { get; }

		/// <summary>
		/// Returns all table entries available.
		/// </summary>
		public IList<TcDataSetAccessor> DataSets { get; }

		/// <summary>
		/// Returns the first dataset with a column-value like columnValue.
		/// </summary>
		/// <param name="columnId">the column-ID of columnValue.</param>
		/// <param name="columnValue">the value of a dataset for the given columnId.</param>
		/// <returns>the wanted dataset or null if there is no match.</returns>
		public TcDataSetAccessor TryGetDataSetByColumnValue(int columnId, string columnValue) {
			// Throws for an unknown column id instead of returning null.
			var columnIndex = ColumnDescriptions.GetIndexById(columnId);
			// Exact, case-sensitive comparison with the stored string; a null field matches only a
			// null columnValue.
			return DataSets.FirstOrDefault(x => x.DataSet.Values[columnIndex] == columnValue);
		}
		
		/// <summary>
		/// Wraps every row with the one shared column accessor so id lookups use the same index.
		/// </summary>
		private IList<TcDataSetAccessor> MakeDataSets(TcTable table, TcColumnDescriptionsAccessor columnDescriptions) {
			var dataSets = new List<TcDataSetAccessor>();
			foreach (var dataSet in table.DataSets) {
				dataSets.Add(new TcDataSetAccessor(dataSet, columnDescriptions));
			}
			return dataSets;
		}
	}
}
