/*
 * Escapes text for SQL literals and LIKE patterns, reads a document name by id, and trims
 * characters invalid in file names from the ends of names.
 */
using System.Text;

namespace Dradetor;

public static class DBUtils
{
	private static char[] sInvalidFileChars = Path.GetInvalidFileNameChars().Append(';').ToArray();

	public static string SQLClean(this string? str, int maxlen = 0, bool iMatching=false)
	{
		if (string.IsNullOrEmpty(str)) return str;
		// Truncation happens before escaping, so the result can be longer than maxlen.
		if (maxlen > 0 && str.Length > maxlen)
			str = str.Substring(0, maxlen);

		// The builder is created only at the first character that needs escaping, so a string
		// without one is returned unchanged. lastclean holds the index of the last escaped
		// character. For "a'b", the builder gets "a" then "''" with lastclean=1, and the tail adds
		// "b", giving "a''b".
		StringBuilder? sb = null;
		var lastclean = -1;
		for (var i = 0; i < str.Length; i++)
		{
			switch (str[i])
			{
				case '\'':
				case '{':
				case '}':
					if (sb == null) { sb = new StringBuilder(str.Substring(0, i)); }
					else
					{
						lastclean++;
						if (lastclean < str.Length) sb.Append(str.Substring(lastclean, i - lastclean));
					}
					lastclean = i;
					sb.Append(str[i]).Append(str[i]);
					break;

				case '%':
				case '[':
				case ']':
				case '_':
					if (iMatching)
					{
						if (sb == null) { sb = new StringBuilder(str.Substring(0, i)); }
						else
						{
							lastclean++;
							if (lastclean < str.Length) sb.Append(str.Substring(lastclean, i - lastclean));
						}
						lastclean = i;
						sb.AppendFormat("[{0}]", str[i]);
					}
					break;
			}
		}
		if (sb != null)
		{
			lastclean++;
			if (lastclean < str.Length) sb.Append(str.Substring(lastclean, str.Length - lastclean));
			str = sb.ToString();
		}
		return str;
	}

	/// <summary>The name of the document, or null when there is none with the id.</summary>
	public static string GetDocumentName(Id id) => DB.Query<string>("SELECT Name FROM Documents WHERE ID={0}", id);

	/// <summary>
	/// Trim removes invalid characters and ';' only at the start and end, not inside the name.
	/// </summary>
	public static string CleanupFilename(this string name)
	{
		return name.Trim(sInvalidFileChars);
	}
}
