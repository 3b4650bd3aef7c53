using System.Collections.Generic;

namespace Lst.Model {
	/// <summary>
	/// The top level object of the lst file that contains the file-header and all tables.
	/// </summary>
	public class TcFile {
		/// <summary>
		/// The file header.
		/// </summary>
		public TcFileHeader Header;
		/// <summary>
		/// All tables are listed here.
		/// </summary>
		public IList<TcTable> Tables;
		/// <summary>
		/// Constructor to ini a Table-setting.
		/// </summary>
		public TcFile() {
			Header = new TcFileHeader();
			Tables = new List<TcTable>();
		}
	}
}
