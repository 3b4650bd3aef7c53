using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Geom.Tests
{
	public class RobotClientTests
	{
		// Connects a RobotClient to a controller on this machine that sends the given lines, and gives the
		// six axis values once the last axis reads -180 (or after 5 s).
		static double[] AxesAfterSending(string lines)
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			try
			{
				Environment.SetEnvironmentVariable("GEOM_ROBOT_HOST", "127.0.0.1");
				Environment.SetEnvironmentVariable("GEOM_ROBOT_PORT", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
				var robot = new RobotClient();
				var accept = listener.AcceptTcpClientAsync();

				robot.Init();

				Assert.True(accept.Wait(5000));
				using (var controller = accept.Result)
				{
					var stream = controller.GetStream();
					var bytes = Encoding.ASCII.GetBytes(lines);
					stream.Write(bytes, 0, bytes.Length);
					var clock = Stopwatch.StartNew();
					while (robot.Get(5) != -180 && clock.ElapsedMilliseconds < 5000)
						Thread.Sleep(10);
					stream.WriteByte(27); // ends the client's listener

					return new[] { robot.Get(0), robot.Get(1), robot.Get(2), robot.Get(3), robot.Get(4), robot.Get(5) };
				}
			}
			finally
			{
				Environment.SetEnvironmentVariable("GEOM_ROBOT_HOST", null);
				Environment.SetEnvironmentVariable("GEOM_ROBOT_PORT", null);
				listener.Stop();
			}
		}

		[Fact]
		public void Init_ReadsAxisValuesFromTheController()
		{
			Assert.Equal(new[] { 10.5, -20, 30.25, 0, 90, -180 }, AxesAfterSending("AXISPOS:A1=10.5,A2=-20,A3=30.25,A4=0,A5=90,A6=-180\n"));
		}

		[Fact]
		public void Init_SkipsAShortLineAndReadsTheNextOne()
		{
			Assert.Equal(new[] { 10.5, -20, 30.25, 0, 90, -180 }, AxesAfterSending("\nAXISPOS:A1=1\nAXISPOS:A1=10.5,A2=-20,A3=30.25,A4=0,A5=90,A6=-180\n"));
		}

		[Fact]
		public void Init_ReadsDecimalPointsUnderACommaDecimalCulture()
		{
			var culture = CultureInfo.CurrentCulture;
			try
			{
				CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // under Mono the listener thread takes it on
				Assert.Equal(new[] { 10.5, -20, 30.25, 0, 90, -180 }, AxesAfterSending("AXISPOS:A1=10.5,A2=-20,A3=30.25,A4=0,A5=90,A6=-180\n"));
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
		}
	}
}
