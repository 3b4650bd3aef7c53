// Start of the cloud analytics collector stand-in:
//   mono SelnonoMock.exe [--url=http://localhost:11001/] [--store=DIR] [--status=CODE]
// It runs until it is ended (Ctrl+C or a signal) and prints one line per request.
using System;
using System.IO;
using System.Threading;

namespace SelnonoMock
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			var url = "http://localhost:11001/";
			var store = Path.Combine(Path.GetTempPath(), "SelnonoMock");
			int? status = null;
			foreach (var arg in args)
			{
				if (arg.StartsWith("--url=")) url = arg.Substring(6);
				else if (arg.StartsWith("--store=")) store = arg.Substring(8);
				else if (arg.StartsWith("--status=")) status = int.Parse(arg.Substring(9));
				else
				{
					Console.Error.WriteLine("usage: SelnonoMock.exe [--url=http://localhost:11001/] [--store=DIR] [--status=CODE]");
					return 2;
				}
			}
			using (var server = new CollectorServer(url, store, status))
			{
				Console.WriteLine($"Collector stand-in listening on {url}, storing to {server.StoreFile}");
				new ManualResetEvent(false).WaitOne();
			}
			return 0;
		}
	}
}
