/*
 * Resolves a file name against the process's current working directory.
 */
using System.IO;

namespace DrateTo.Cmd.CS
{
	public static class Base
	{
		public static string GetLocalFile(string file)
		{
			return Path.Combine(Directory.GetCurrentDirectory(), file);
		}
	}
}
