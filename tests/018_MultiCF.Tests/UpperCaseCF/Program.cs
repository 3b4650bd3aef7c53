// Test input for MultiCF: a code finisher that writes <in> upper-cased to <out>.
using System.IO;

namespace UpperCaseCF
{
	static class Program
	{
		static int Main(string[] args)
		{
			File.WriteAllText(args[1], File.ReadAllText(args[0]).ToUpperInvariant());
			return 0;
		}
	}
}
