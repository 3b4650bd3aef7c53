using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SelnonoMock;
using Tests.Common;
using Valdano.Analytics;
using Valdano.Analytics.AnalyticsSettings;
using Valdano.Analytics.Desktop.MessageModel;
using Valdano.Analytics.MessageModel;
using Valdano.Analytics.MessageReceiverEndpoint;
using Valdano.Analytics.MessageSenderClient;
using Valdano.Analytics.MessageStorage;
using Valdano.Analytics.SelfDiagnosis;
using Xunit;

// The client keeps its settings and diagnosis targets in static state, so the tests run one after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valdano.Analytics.Tests
{
	public class AnalyticsTests : IDisposable
	{
		private const string Route = "api/desktop_analytics/v1/messages_bulk";
		private readonly string mDir;

		public AnalyticsTests()
		{
			mDir = Path.Combine(Path.GetTempPath(), "analytics-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(mDir);
			TcSettings.SettingsPath = Path.Combine(mDir, "settings.json");
			TcSettings.InitializeNew();
			TcSelfDiagnosis.LocalClientEndpointBaseAddress = null;
			TcSelfDiagnosis.CloudEndpointBaseAddress = null;
			Properties.Settings.Default.AnalysisMessageSendInterval = 200;
		}

		public void Dispose()
		{
			try { Directory.Delete(mDir, true); } catch (Exception) { }
		}

		private static string FreeUrl()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return $"http://localhost:{port}/";
		}

		private static HttpClient Client(string user = "<analytics-user>", string password = "<analytics-password>")
		{
			var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
			if (user != null)
			{
				client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
			}
			return client;
		}

		private static Task<HttpResponseMessage> Post(HttpClient client, string receiverUrl, JObject message)
		{
			return client.PostAsync(receiverUrl + "api/message", new StringContent(message.ToString(), Encoding.UTF8, "application/json"));
		}

		private static JObject ProductMessage(string type = "test") => new JObject
		{
			["application_name"] = "Tests",
			["application_version"] = "1.0",
			["application_instance"] = "i1",
			["message_type"] = type,
			["message_content"] = new JObject { ["a"] = 1 },
		};

		private static void WaitFor(Func<bool> condition, int seconds = 15)
		{
			var end = DateTime.UtcNow.AddSeconds(seconds);
			while (!condition())
			{
				Assert.True(DateTime.UtcNow < end, "timed out");
				Thread.Sleep(100);
			}
		}

		private static string[] Received(CollectorServer collector) =>
			File.Exists(collector.StoreFile) ? File.ReadAllLines(collector.StoreFile) : new string[0];

		[Fact]
		public void IrisMessageReachesCollectorThroughRunningClient()
		{
			var receiverUrl = FreeUrl();
			var collectorUrl = FreeUrl();
			using (var collector = new CollectorServer(collectorUrl, Path.Combine(mDir, "collector")))
			{
				var analytics = new TcAnalytics();
				analytics.Start(new TcDesktopMessageFactory(), receiverUrl, collectorUrl, Route, Path.Combine(mDir, "queue.db"));
				try
				{
					var lst = Path.Combine(mDir, "a.lst");
					File.WriteAllText(lst, "BD\nSET_METRIC\nBEGIN_PARTS\nZA,MM,2\nMM,AT,1,10,1,1,,'Name',,'',T\nMM,AT,1,20,1,1,,'Count',,'',Z\nZA,DA,1\nDA,'Bracket',5\nENDE_PARTS\nED\n");
					var selector = Path.Combine(mDir, "sel.json");
					File.WriteAllText(selector, "{\"tables\":[{\"name\":\"PARTS\",\"columns\":[{\"id\":20}]}]}");
					var arguments = new[] { "--analyticsUri=" + receiverUrl.TrimEnd('/'), "--applicationName=Flux", "--applicationVersion=2.1", "--applicationInstance=run7", lst, selector };
					Assert.Equal("", ExeRunner.Run("Iris.exe", arguments, timeoutMs: 20000).Error);

					WaitFor(() => Received(collector).Any(line => line.Contains("lst_content")));
					var message = Received(collector).Select(JObject.Parse).First(m => (string)m["message_type"] == "lst_content");
					Assert.Equal("Flux", (string)message["application_name"]);
					Assert.Equal("run7", (string)message["application_instance"]);
					Assert.Equal("5", (string)message["message_content"]["PARTS"][0]["20"]);
					Assert.Equal(TcAnonymization.GetHashedString(Environment.MachineName), (string)message["host_identifier"]);
					Assert.False(string.IsNullOrEmpty((string)message["network_identifier"]));
					// The client's own start report travels the same way.
					Assert.Contains(Received(collector), line => line.Contains("self_diagnosis_heartbeat"));
					WaitFor(() => new TcMessageStorage(Path.Combine(mDir, "queue.db")).GetMessageCount() == 0);
				}
				finally
				{
					analytics.Stop();
				}
			}
		}

		[Fact]
		public async Task ReceiverRefusesIncompleteOrUnauthenticatedMessages()
		{
			var receiverUrl = FreeUrl();
			var storagePath = Path.Combine(mDir, "queue.db");
			using (TcMessageReceiverStartup.StartEndpoint(new TcDesktopMessageFactory(), receiverUrl, storagePath))
			using (var client = Client())
			using (var anonymous = Client(null))
			{
				var incomplete = ProductMessage();
				incomplete.Remove("application_version");
				Assert.Equal(HttpStatusCode.BadRequest, (await Post(client, receiverUrl, incomplete)).StatusCode);

				var arrayContent = ProductMessage();
				arrayContent["message_content"] = new JArray(1, 2);
				Assert.Equal(HttpStatusCode.BadRequest, (await Post(client, receiverUrl, arrayContent)).StatusCode);

				var unauthenticated = await Post(anonymous, receiverUrl, ProductMessage());
				Assert.Equal(HttpStatusCode.Unauthorized, unauthenticated.StatusCode);
				Assert.Contains(unauthenticated.Headers.WwwAuthenticate, h => h.Scheme == "Basic");

				using (var wrong = Client("<analytics-user>", "wrong"))
				{
					Assert.Equal(HttpStatusCode.Unauthorized, (await Post(wrong, receiverUrl, ProductMessage())).StatusCode);
				}

				Assert.Equal(0, new TcMessageStorage(storagePath).GetMessageCount());
				Assert.Equal(HttpStatusCode.Created, (await Post(client, receiverUrl, ProductMessage())).StatusCode);
				Assert.Equal(1, new TcMessageStorage(storagePath).GetMessageCount());
			}
		}

		[Fact]
		public async Task DisabledAnalyticsRefusesAllButSettingsChange()
		{
			File.WriteAllText(TcSettings.SettingsPath, "{\"enabled\": false}");
			TcSettings.Initialize();
			var receiverUrl = FreeUrl();
			var storagePath = Path.Combine(mDir, "queue.db");
			using (TcMessageReceiverStartup.StartEndpoint(new TcDesktopMessageFactory(), receiverUrl, storagePath))
			using (var client = Client())
			{
				Assert.Equal(HttpStatusCode.Forbidden, (await Post(client, receiverUrl, ProductMessage())).StatusCode);
				Assert.Equal(HttpStatusCode.Created, (await Post(client, receiverUrl, ProductMessage("analytics_settings_changed"))).StatusCode);
				Assert.Equal("analytics_settings_changed", new TcMessageStorage(storagePath).GetMessages().Single().MessageType);
			}
		}

		[Fact]
		public void CorruptStorageFileIsMovedAside()
		{
			var storagePath = Path.Combine(mDir, "queue.db");
			File.WriteAllText(storagePath, new string('x', 16384));

			TcMessageStorage.EnsureDatabaseIntegrity(storagePath);

			Assert.False(File.Exists(storagePath));
			var moved = Directory.GetFiles(mDir, "*-queue.db").Single();
			Assert.Matches(@"^\d{4}-\d{2}-\d{2}-\d{6}-queue\.db$", Path.GetFileName(moved));
			Assert.Equal(new string('x', 16384), File.ReadAllText(moved));
			var storage = new TcMessageStorage(storagePath);
			storage.AddMessage(new TcDesktopMessageFactory().GetAnalyticsMessage(ProductMessage().ToObject<Valdano.Analytics.MessageReceiverEndpoint.Models.TcProductMessage>()));
			Assert.Equal(1, storage.GetMessageCount());
		}

		[Fact]
		public void HousekeepingDropsMessagesPastTheCutOff()
		{
			var storagePath = Path.Combine(mDir, "queue.db");
			var storage = new TcMessageStorage(storagePath);
			var factory = new TcDesktopMessageFactory();
			foreach (var age in new[] { 0, 50, 150 })
			{
				var message = factory.GetAnalyticsMessage(ProductMessage("age" + age).ToObject<Valdano.Analytics.MessageReceiverEndpoint.Models.TcProductMessage>());
				message.MessageTimestampInternal = DateTime.UtcNow.AddDays(-age);
				storage.AddMessage(message);
			}

			using (var housekeeping = new Valdano.Analytics.MessageHousekeeping.TcMessageHousekeeping(storagePath))
			{
				housekeeping.DropOldMessages();
			}

			Assert.Equal(new[] { "age0", "age50" }, storage.GetMessages().Select(m => m.MessageType).ToArray());
		}

		[Fact]
		public async Task BatchRefusedWith400IsTriedOneByOneThenDropped()
		{
			var storagePath = Path.Combine(mDir, "queue.db");
			var storage = new TcMessageStorage(storagePath);
			var factory = new TcDesktopMessageFactory();
			for (var i = 0; i < 3; i++)
			{
				storage.AddMessage(factory.GetAnalyticsMessage(ProductMessage("m" + i).ToObject<Valdano.Analytics.MessageReceiverEndpoint.Models.TcProductMessage>()));
			}
			var collectorUrl = FreeUrl();
			using (var collector = new CollectorServer(collectorUrl, Path.Combine(mDir, "collector"), 400))
			{
				var sender = new TcCyclicMessageSender(collectorUrl, Route, storagePath);
				var response = await sender.SendAnalysisMessages(storage.GetMessages());
				Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
				Assert.Equal(0, storage.GetMessageCount());
			}
		}

		[Fact]
		public async Task CollectorGoneRequestsStopAndKeepsMessages()
		{
			var receiverUrl = FreeUrl();
			var collectorUrl = FreeUrl();
			var storagePath = Path.Combine(mDir, "queue.db");
			using (var collector = new CollectorServer(collectorUrl, Path.Combine(mDir, "collector"), 410))
			{
				var analytics = new TcAnalytics();
				string reason = null;
				analytics.StopRequested += (sender, text) => reason = text;
				analytics.Start(new TcDesktopMessageFactory(), receiverUrl, collectorUrl, Route, storagePath);
				try
				{
					using (var client = Client())
					{
						Assert.Equal(HttpStatusCode.Created, (await Post(client, receiverUrl, ProductMessage())).StatusCode);
					}
					WaitFor(() => reason != null);
					Assert.Contains(new TcMessageStorage(storagePath).GetMessages(), m => m.MessageType == "test");
					Assert.Empty(Received(collector));
				}
				finally
				{
					analytics.Stop();
				}
			}
		}

		[Fact]
		public void StoppedClientSendsNoStoredMessages()
		{
			var collectorUrl = FreeUrl();
			var storagePath = Path.Combine(mDir, "queue.db");
			using (var collector = new CollectorServer(collectorUrl, Path.Combine(mDir, "collector")))
			{
				var analytics = new TcAnalytics();
				analytics.Start(new TcDesktopMessageFactory(), FreeUrl(), collectorUrl, Route, storagePath);
				analytics.Stop();
				new TcMessageStorage(storagePath).AddMessage(new TcDesktopMessageFactory().GetAnalyticsMessage(ProductMessage().ToObject<Valdano.Analytics.MessageReceiverEndpoint.Models.TcProductMessage>()));
				Thread.Sleep(1000);
				Assert.Contains(new TcMessageStorage(storagePath).GetMessages(), m => m.MessageType == "test");
				Assert.DoesNotContain(Received(collector), line => line.Contains("\"test\""));
			}
		}

		[Fact]
		public void StopAfterASendToAnUnreachableCollectorDoesNotThrow()
		{
			var storagePath = Path.Combine(mDir, "queue.db");
			new TcMessageStorage(storagePath).AddMessage(new TcDesktopMessageFactory().GetAnalyticsMessage(ProductMessage().ToObject<Valdano.Analytics.MessageReceiverEndpoint.Models.TcProductMessage>()));
			var analytics = new TcAnalytics();
			analytics.Start(new TcDesktopMessageFactory(), FreeUrl(), FreeUrl(), Route, storagePath);
			Thread.Sleep(1000);
			analytics.Stop();
		}

		[Fact]
		public void NoNewSendCycleStartsWhileTheLastSendAwaitsItsAnswer()
		{
			var storagePath = Path.Combine(mDir, "queue.db");
			new TcMessageStorage(storagePath).AddMessage(new TcDesktopMessageFactory().GetAnalyticsMessage(ProductMessage().ToObject<Valdano.Analytics.MessageReceiverEndpoint.Models.TcProductMessage>()));
			// A collector that takes the connections but never answers.
			var collector = new TcpListener(IPAddress.Loopback, 0);
			collector.Start();
			var sender = new TcCyclicMessageSender($"http://127.0.0.1:{((IPEndPoint)collector.LocalEndpoint).Port}/", Route, storagePath);
			try
			{
				sender.InitCyclicSendTimer();
				Thread.Sleep(1500);
				var connections = 0;
				for (; collector.Pending(); connections++)
				{
					collector.AcceptTcpClient();
				}
				Assert.Equal(1, connections);
			}
			finally
			{
				sender.Dispose();
				collector.Stop();
			}
		}
	}
}
