using System;

namespace Lst.Model {
	/// <summary>
	/// A Specification for a single colum of a lst file Table.
	/// </summary>
	public class TcColumnDescription {
		/// <summary>
		/// Unit id.
		/// </summary>
		public int ID;
		/// <summary>
		/// Specification name.
		/// </summary>
		public string Name;
		/// <summary>
		/// Unit of the column (e.g. mm)
		/// </summary>
		public string Unit;
		/// <summary>
		/// The type of the value (<see cref="TeValueType"/>).
		/// </summary>
		public TeValueType ValueType;
	}
}
