// A second client for the server tests: "<Dradetor.ini> <login> <password>" starts as the desktop does
// (BA.Init, AppName, PX.Init) on that ini, then logs in; the exit code is 0 when it logs in.
using Dradetor;

namespace LoginClient
{
	static class Program
	{
		static int Main(string[] args)
		{
			BA.Ini.Filename = args[0];
			BA.Init();
			BA.AppName = "Dradetor";
			PX.Init();
			return DB.Login(args[1], args[2]) ? 0 : 1;
		}
	}
}
