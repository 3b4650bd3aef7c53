namespace Dradetor;

/// <summary>
/// Lazily loads queries defined in the text file queries.txt contained in wad/core package.
/// To use this class, the format is simple: one section per sql query. Begin sections with a square [sectionname] followed by the query spanning one or more lines. Comments start with a ;
/// </summary>
public static class Queries
{
	public static Dictionary<string,string> All;

	static readonly object _sync = new(); 

	static volatile bool _loaded;

	// Lazily load the gxt, treat errors as fatal.
	public static string Get(string name)
	{

		// Loads the file once on first use; a missing file or a duplicate section name throws.
		if (!_loaded)
		{
			lock (_sync)
			{
				if (_loaded) return All[name];
				All = [];
				using var stream = PX.OpenRead(@"wad:core\queries.txt");
				using var reader = new StreamReader(stream);
				var key = "";
				var strings = "";
				var l = reader.ReadLine();
				while (null != l)
				{
					l = l.Trim();
					if (l.Length > 0 && !l.StartsWith(";"))	// skip comments and empty strings
					{
						if (l.StartsWith("["))
						{
							Add(ref key, ref strings);
							// Removes every bracket in the header, so the key is the section name.
							key = l.Replace("[", "").Replace("]", "");
						}
						else
						{
							// Lines of a query are joined with newlines after trimming.
							if (strings != "") strings += "\n";
							strings += l;
						}
					}

					l = reader.ReadLine();
				}
				Add(ref key, ref strings);
				_loaded = true;
			}
		}

		// Throws KeyNotFoundException when the name is not a section in the file.
		return All[name];
	}

	private static void Add(ref string key, ref string value)
	{
		// Sections with no body, and text before the first header, are dropped.
		if (! string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(value))
			All.Add(key,value);

		key = "";
		value = "";

	}


}
