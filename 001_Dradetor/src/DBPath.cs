namespace Dradetor;

public static class DBPath
{
	/// <summary>
	/// Example: "/a/b/" gives ("b", "/a"); "/a" gives ("a", "/"); "/" gives ("/", null).
	/// </summary>
	public static (string Name, string? Parent) GetNameAndParent(string dmspath)
	{
		// The root folder does not have a parent path, so return the right info
		if (dmspath.Length > 1) dmspath = dmspath.TrimEnd('/');
		else if (dmspath.Length == 1 && dmspath[0] == '/') return ("/", null);

		var parentPath = "/";
		var name = dmspath;
		var idx = dmspath.LastIndexOf('/');
		if (idx >= 0)
		{
			name = dmspath[(idx+1)..];
			// A name with no slash, or directly under the root, gets "/" as its parent.
			if (idx > 0) parentPath = dmspath[..idx];
		}
		return (name, parentPath);
	}

	public static string GetNameWOExtn(string dmspath) => GetNameAndParent(dmspath).Name.GetPathWOExtn();
}
