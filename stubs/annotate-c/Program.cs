// Stands in for annotate-c.exe, the outside Cybelec program finisher (not available here) that the Cybelec
// writer runs as annotate-c "<program.cxf>" "<program>" "<system folder>" after writing the program text to
// the .cxf file. It writes that text to the program file unchanged; it cannot make the control's own form.
using System;
using System.IO;

namespace AnnotateC
{
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 3)
			{
				Console.Error.WriteLine("Usage: annotate-c program.cxf program systemfolder");
				return 2;
			}
			if (!File.Exists(args[0]))
			{
				Console.Error.WriteLine("annotate-c: " + args[0] + " not found");
				return 1;
			}
			File.Copy(args[0], args[1], true);
			return 0;
		}
	}
}
