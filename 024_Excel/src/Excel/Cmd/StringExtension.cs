/*
 * String helpers for importing. One tests for a .csv extension, one looks a name up in
 * Program.Customs without regard to case, and one splits a CSV line with a small character state
 * machine.
 */
namespace Excel.Cmd;

public static class StringExtension
{
	public static bool IsCSV(this string s)
	{
		if (s == null || s.Length == 0) {
			return false;
		}

		// Only the extension is compared, lowercased, so "Orders.CSV" counts as CSV.
		var ext = Path.GetExtension(s).ToLower();
		return ext == ".csv";
	}
	
	public static bool IsCustomField(this string s)
	{
		if (s == null || s.Length == 0) {
			return false;
		}

		return Program.Customs.Contains(s, StringComparer.OrdinalIgnoreCase);
	}
	
	/// <summary>
	/// Tracing a, "b,c" ,'d' gives ["a", "b,c ", "d"]. The commas inside quotes are kept, and
	/// spaces before a field are skipped. After a closing quote the state is Word, so the trailing
	/// space stays in the field.
	/// </summary>
	public static string[] SplitCSV(this string s)
	{
		if ( s == null )
			return null;

		var words = new List<string>();
		var sb = "";
		char state = States.Begin;

		foreach (char c in s)
		{
			switch (state)
			{
				case States.Begin:
					if ( c == '\'' ) {
						state = States.SQte;
						continue;
					}
					
					if ( c == '"' ) {
						state = States.Qte;
						continue;
					}

					if ( c == ',' ) {
						// In Begin the buffer is still empty, so a comma here records an empty
						// field; ",," yields three empty strings.
						words.Add(sb);
						continue;
					}
					
					if ( char.IsWhiteSpace(c)) { 
						continue; 
					}

					sb += c;
					state = States.Word;
					continue;
					
				case States.Qte:
					if (c == '"') {
						state = States.Word;
						continue;
					}
					
					sb += c;
					continue;

				case States.SQte:
					if ( c == '\'' ) {
						state = States.Word;
						continue;
					}

					sb += c;
					continue;
				
				case States.Word:
					break;
					
				default:
					continue;
			}

			if ( c == ',' ) {
				words.Add(sb);
				sb = "";
				state = States.Begin;
			}
			else {
				sb += c;
			}
		}
		
		// The last field is always added, so an empty string gives one empty field.
		words.Add(sb);

		return words.ToArray();
	}

	#region helpers
	static class States
	{
		public const char Begin = 'B';
		public const char SQte	= 'S';
		public const char Qte	= 's';
		public const char Word	= 'W';
	}
	#endregion
}
