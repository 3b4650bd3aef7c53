namespace Lst.Model {
	/// <summary>
	/// Additional content attached to a Table entry.
	/// </summary>
	public interface TiAttachment {
	}
}
