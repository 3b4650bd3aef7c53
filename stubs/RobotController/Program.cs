// Stands in for the robot controller (a device) that Geom.RobotClient connects to over TCP. It listens on
// 127.0.0.1 and sends every connected client the six current axis values as one line, "AXISPOS:A1=..,A2=..,
// ..A6=..\n", every 100 ms. Lines of six numbers typed on standard input move the axes; "quit" sends ESC
// (27), which ends the clients' listeners, and stops.
//   RobotController [port] [a1 a2 a3 a4 a5 a6]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RobotController
{
	static class Program
	{
		static readonly object sync = new object();
		static readonly List<NetworkStream> clients = new List<NetworkStream>();
		static double[] axes = new double[6];

		static int Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 10;
			if (args.Length >= 7)
				axes = args.Skip(1).Take(6).Select(a => double.Parse(a, CultureInfo.InvariantCulture)).ToArray();

			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("Robot controller on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
			new Thread(() => Accept(listener)) { IsBackground = true }.Start();
			new Thread(Send) { IsBackground = true }.Start();

			string line;
			while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
			{
				var values = line.Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				double[] next = new double[6];
				if (values.Length == 6 && values.Select((v, i) => double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out next[i])).All(ok => ok))
					lock (sync) axes = next;
				else
					Console.WriteLine("Give six axis values.");
			}
			if (line == null)
				Thread.Sleep(Timeout.Infinite); // no console: serve until stopped

			lock (sync)
				foreach (var c in clients)
					try { c.WriteByte(27); c.Flush(); c.Close(); } catch (Exception) { }
			listener.Stop();
			return 0;
		}

		static void Accept(TcpListener listener)
		{
			while (true)
			{
				var client = listener.AcceptTcpClient();
				lock (sync) clients.Add(client.GetStream());
			}
		}

		static void Send()
		{
			while (true)
			{
				lock (sync)
				{
					var text = "AXISPOS:" + string.Join(",", axes.Select((a, i) => "A" + (i + 1) + "=" + a.ToString("0.000", CultureInfo.InvariantCulture))) + "\n";
					var bytes = Encoding.ASCII.GetBytes(text);
					foreach (var c in clients.ToList())
						try { c.Write(bytes, 0, bytes.Length); } catch (Exception) { clients.Remove(c); }
				}
				Thread.Sleep(100);
			}
		}
	}
}
