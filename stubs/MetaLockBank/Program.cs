// Stand-in for the cloud licence service: runs the refusing MetaLockBank service until Enter is pressed.
// Usage: MetaLockBank.exe [port]   (default 7567)
using System;

namespace MetaLockBank
{
	static class Program
	{
		static int Main(string[] args)
		{
			var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 7567;
			var host = LockBankService.Start(port);
			Console.WriteLine($"MetaLockBank stand-in listening on net.tcp://localhost:{port}/Lanmetec/MetaLockBank (refuses every licence). Press Enter to stop.");
			Console.ReadLine();
			host.Close();
			return 0;
		}
	}
}
