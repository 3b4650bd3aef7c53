// Stands in for the Orbiter update web service: start it, point the client at it with
// x-orbiter-debug=1 and x-orbiter-testing-server=http://127.0.0.1:<port>.
using System;
using System.IO;
using System.Threading;

namespace OrbiterServer
{
    public static class Program
    {
        /// <summary>OrbiterServer.exe [--port 7132] [--data OrbiterServerData]</summary>
        public static void Main(string[] args)
        {
            var port = 7132;
            var dataDir = "OrbiterServerData";
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--data") dataDir = args[i + 1];
            }
            using (var server = new Server(port, Path.GetFullPath(dataDir)))
            {
                server.Start();
                Console.WriteLine($"Orbiter stand-in at {server.Url}, data in {server.DataDir} (API keys: {Path.Combine(server.DataDir, Server.ApiKeysFile)}). Enter stops it.");
                if (Console.ReadLine() == null)
                    Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
