using System.Collections.Generic;

namespace Lst.Model {
	/// <summary>
	/// A single table entry (row).
	/// </summary>
	public class TcDataSet {
		/// <summary>
		/// The values of a single entry.
		/// </summary>
		public IList<string> Values;
		/// <summary>
		/// Optional additional data.
		/// </summary>
		public TiAttachment Attachment;
		/// <summary>
		/// Constructor to ini a Table-setting.
		/// </summary>
		public TcDataSet() {
			Values = new List<string>();
			Attachment = null;
		}
	}
}
