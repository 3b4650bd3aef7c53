using System.Collections.Generic;
using System.Linq;
using Lst.Model;

namespace Lst.Access {
	/// <summary>
	/// Access class to get values from a column description by using a column ID.
	/// </summary>
	public class TcColumnDescriptionsAccessor {
		private readonly IDictionary<int, int> mIndexById;

		/// <summary>
		/// Constructor to make a  column description acccessor of the given data.
		/// </summary>
		/// <param name="columDescriptions">the column descriptions.</param>
		public TcColumnDescriptionsAccessor(IList<TcColumnDescription> columDescriptions) {
			ColumnDescriptions = columDescriptions;
			mIndexById = MakeIndexById(columDescriptions);
		}

		/// <summary>
		/// The column descriptions.
		/// </summary>
		public IList<TcColumnDescription> ColumnDescriptions { get; }

		/// <summary>
		/// Returns the index of a column description accessed by its ID.
		/// </summary>
		/// <param name="id">the column description ID.</param>
		/// <returns>the index of this description if found.</returns>
		public int GetIndexById(int id) {
			// Throws KeyNotFoundException for an unknown id.
			return mIndexById[id];
		}

		/// <summary>
		/// Tries to returns the index of a column description accessed by its ID.
		/// </summary>
		/// <param name="id">the column description ID.</param>
		/// <returns>the index of this description if found.</returns>
		public bool TryGetIndexById(int id, out int index) {
			return mIndexById.TryGetValue(id, out index);
		}

		/// <summary>
		/// Dictionary.Add throws on a duplicate column id, so building fails for a table with two
		/// columns sharing an id.
		/// </summary>
		private static IDictionary<int, int> MakeIndexById(IList<TcColumnDescription> columDescriptions) {
			var indexById = new Dictionary<int, int>();
			for (var i = 0; i < columDescriptions.Count; ++i) {
				indexById.Add(columDescriptions[i].ID, i);
			}
			return indexById;
		}
	}
}
