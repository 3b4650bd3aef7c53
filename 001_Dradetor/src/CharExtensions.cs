namespace Dradetor
{
	public static class CharExtensions
	{
		/// <summary>
		/// Only ASCII 0-9 are accepted here, unlike char.IsDigit, which also accepts other Unicode
		/// digits.
		/// </summary>
		public static bool IsDigit(this char ch) => ch >= '0' && ch <= '9';
		public static bool IsIdentifier(this char ch) => char.IsLetterOrDigit(ch) || ch=='_';
		/// <summary>
		/// Check if a char is start of a valid identifier (may have more in another string)
		/// </summary>
		public static bool IsIdentifierStart(this char ch) => char.IsLetter(ch) || (ch=='_');
	}
}
