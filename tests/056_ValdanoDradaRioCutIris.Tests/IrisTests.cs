using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Tests.Common;
using Xunit;

namespace Valdano.DradaRio.Cut.Iris.Tests {
	public class IrisTests {
		const string Lst =
			"BD\nSET_METRIC\nBEGIN_PARTS\nZA,MM,2\nMM,AT,1,10,1,1,,'Name',,'',T\nMM,AT,1,20,1,1,,'Count',,'',Z\n" +
			"ZA,DA,2\nDA,'Bracket',5\nDA,'Plate',7\nENDE_PARTS\nED\n";

		static string Write(string name, string text) {
			var path = Path.Combine(Path.GetTempPath(), "iris-" + Guid.NewGuid().ToString("N") + name);
			File.WriteAllText(path, text);
			return path;
		}

		static string Iris(params string[] args) {
			var (_, output, error) = ExeRunner.Run("Iris.exe", args, timeoutMs: 60000);
			return output + error;
		}

		static string Selector(string method) =>
			Write(".json", "{\"tables\":[{\"name\":\"PART\",\"columns\":[{\"id\":10,\"name\":\"n\",\"hashMethod\":\"" + method + "\"},{\"id\":20}]}]}");

		[Fact]
		public void PrintsSelectedColumnsHashedWithUid() {
			var json = JObject.Parse(Iris(Write(".lst", Lst), Selector("md5")));
			var rows = (JArray)json["PARTS"];
			Assert.Equal(2, rows.Count);
			Assert.Equal("tcZEeH1mo3stDn7vrxFQaw==", (string)rows[0]["n"]);
			Assert.Equal("7", (string)rows[1]["20"]);
			Assert.True(Guid.TryParse((string)json["_uid"], out _));
		}

		[Fact]
		public void MissingArgumentPrintsUsageAndUnknownHashReportsError() {
			Assert.Contains("Missing program arguments", Iris(Write(".lst", Lst)));
			var output = Iris(Write(".lst", Lst), Selector("CRC32"));
			Assert.Contains("ArgumentException", output);
			Assert.DoesNotContain("_uid", output);
		}

		[Fact]
		public void PostsMessageToAnalyticsServer() {
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			var port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			var listener = new HttpListener { AuthenticationSchemes = AuthenticationSchemes.Basic };
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			try {
				var received = Task.Run(() => {
					var ctx = listener.GetContext();
					var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
					var user = ((HttpListenerBasicIdentity)ctx.User.Identity).Name;
					ctx.Response.StatusCode = 201;
					ctx.Response.Close();
					return Tuple.Create(ctx.Request.Url.AbsolutePath, user, body);
				});
				Iris("--analyticsUri=http://127.0.0.1:" + port, "--applicationName=Flux", "--fabServerHash=abc",
					Write(".lst", Lst), Selector("PLAIN"));
				Assert.True(received.Wait(30000));
				var msg = JObject.Parse(received.Result.Item3);
				Assert.Equal("/api/message", received.Result.Item1);
				Assert.False(string.IsNullOrEmpty(received.Result.Item2));
				Assert.Equal("Flux", (string)msg["application_name"]);
				Assert.Equal("lst_content", (string)msg["message_type"]);
				Assert.Equal("abc", (string)msg["message_content"]["fab_server"]);
				Assert.Equal("Bracket", (string)msg["message_content"]["PARTS"][0]["n"]);
			} finally {
				listener.Close();
			}
		}
	}
}
