// Stand-in for the logger program (logger.exe) that receives Atom.Log lines: it hosts
// Atom.LogRemoting at tcp://localhost:8080/LogRemoting and writes every received line to the
// console and appends it to a log file (first argument, else logger.log beside the exe).
using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using Atom;

namespace Logger
{
	static class Program
	{
		static readonly object sLock = new object();

		static int Main(string[] args)
		{
			string logfile = args.Length > 0 ? args[0]
				: Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "logger.log");

			bool createdNew;
			using (var mtx = new Mutex(false, "LogRemoting", out createdNew))
			{
				var props = new Hashtable { { "port", 8080 }, { "bindTo", "127.0.0.1" } };
				TcpChannel channel;
				try
				{
					channel = new TcpChannel(props, null, null);
					ChannelServices.RegisterChannel(channel, false);
				}
				catch (Exception e)
				{
					// Another logger already listens on the port.
					Console.Error.WriteLine("logger: cannot listen on port 8080: " + e.Message);
					return 1;
				}
				RemotingConfiguration.RegisterWellKnownServiceType(typeof(LogRemoting), "LogRemoting", WellKnownObjectMode.Singleton);

				LogRemoting.Handlers += (color, app, msg) =>
				{
					string line = string.Format("[{0}] {1}", app, msg);
					lock (sLock)
					{
						Console.WriteLine(line);
						File.AppendAllText(logfile, line + Environment.NewLine);
					}
				};
				Console.WriteLine("logger: listening on tcp://localhost:8080/LogRemoting");
				Thread.Sleep(Timeout.Infinite);
			}
			return 0;
		}
	}
}
