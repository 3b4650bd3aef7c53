namespace Lst.Model {
	/// <summary>
	/// Additional text content of a Table entry.
	/// </summary>
	public class TcTextAttachment : TiAttachment {
		/// <summary>
		/// Text attached to a Table entry.
		/// </summary>
		public string Text;
	}
}
