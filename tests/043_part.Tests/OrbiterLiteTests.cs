using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Orbiter.API;
using Orbiter.API.Base;
using Orbiter.API.Utils;
using OrbiterServer;
using OrbiterServer.Utils;
using Tests.Common;
using Xunit;

// The tool keeps its credentials in one file per machine and 'kill' stops every copy of it: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OrbiterLite.Tests
{
    public class OrbiterLiteTests : IDisposable
    {
        const string Email = "dev@example.com";
        const string ApiKey = "T3stKey+/=";
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Orbiter.Lite.exe");
        static readonly bool OnWindows = Environment.OSVersion.Platform == PlatformID.Win32NT;

        readonly string _root = Path.Combine(Path.GetTempPath(), "orbiter-lite-" + Guid.NewGuid().ToString("N"));
        readonly string _work;
        readonly Server _server;
        readonly string _savedCredentials;

        public OrbiterLiteTests()
        {
            _work = Path.Combine(_root, "work");
            Directory.CreateDirectory(_work);
            _server = StartServer(Path.Combine(_root, "server"));
            // Before its command the tool asks for its own latest build; this one is not newer.
            PostBuild(_server, "orbiter", NewBuild("0.0", Upload(_server, "orbiter", "Orbiter.Lite.exe", new byte[] { 1 })));
            if (File.Exists(OrbiterInfo.CredentialsFilePath))
                _savedCredentials = File.ReadAllText(OrbiterInfo.CredentialsFilePath);
        }

        public void Dispose()
        {
            _server.Dispose();
            if (_savedCredentials != null) File.WriteAllText(OrbiterInfo.CredentialsFilePath, _savedCredentials);
            else if (File.Exists(OrbiterInfo.CredentialsFilePath)) File.Delete(OrbiterInfo.CredentialsFilePath);
            try { Directory.Delete(_root, true); } catch { }
        }

        // ---- jobs ----

        [Fact]
        public void Version_PrintsToolVersionAndServer()
        {
            var (code, output) = Run("version");
            Assert.Equal(0, code);
            Assert.Contains("[Orbiter.Lite]", output);
            Assert.Contains("Server: " + _server.Url, output);
        }

        [Fact]
        public void Ping_ReachesServer()
        {
            var (code, output) = Run("ping");
            Assert.Equal(0, code);
            Assert.Contains("Ping successful!", output);
        }

        [Fact]
        public void Check_ListsBuildAndFileSizes_PerLine()
        {
            var setup = Upload(_server, "fennoza", "Fennoza-Setup.exe", new byte[1234]);
            var notes = Upload(_server, "fennoza", "ReleaseNotes.txt", Encoding.UTF8.GetBytes("notes"));
            PostBuild(_server, "fennoza", NewBuild("2.4", setup, notes));
            PostBuild(_server, "fennoza", NewBuild("2.5", setup, notes));
            PostBuild(_server, "fennoza", NewBuild("2.6", setup, notes, isInternal: true));
            Api(_server, HttpMethod.Put, "/api/products/fennoza/makeLatest?latestBuild=2.4&isInternal=False");

            var (code, output) = Run("check", "fennoza");
            Assert.Equal(0, code);
            Assert.Contains("2.5\n[FILES]\nReleaseNotes.txt -- 5\nFennoza-Setup.exe -- 1234", output.Replace("\r", ""));
            Assert.Contains("2.6\n[FILES]", Run("check", "fennoza", "--internal").output.Replace("\r", ""));
            Assert.Contains("2.4\n[FILES]", Run("check", "FENNOZA", "--latestRecommended").output.Replace("\r", ""));
        }

        [Fact]
        public void Check_ProductWithoutBuilds_Exits5()
        {
            Assert.Equal(5, Run("check", "vulcan").code);
        }

        [Fact]
        public void Download_WritesFilesIntoOutputPath()
        {
            var setupBytes = Enumerable.Range(0, 3 * 1024 * 1024 + 7).Select(i => (byte)(i * 31)).ToArray();
            var setup = Upload(_server, "flux", "Flux-Setup.exe", setupBytes);
            var notes = Upload(_server, "flux", "ReleaseNotes.txt", Encoding.UTF8.GetBytes("notes"));
            PostBuild(_server, "flux", NewBuild("3.0", setup, notes));

            var (code, _) = Run("download", "flux", "--outputPath", "Out Dir");
            Assert.Equal(0, code);
            Assert.Equal(setupBytes, File.ReadAllBytes(Path.Combine(_work, "Out Dir", "Flux-Setup.exe")));
            Assert.Equal("notes", File.ReadAllText(Path.Combine(_work, "Out Dir", "ReleaseNotes.txt")));
            Assert.Empty(Directory.GetFiles(Path.Combine(_work, "Out Dir"), "buffer_*"));
        }

        [Fact]
        public void Download_BuildWithThreePrerequisites_WritesEachOne()
        {
            var setup = Upload(_server, "flux", "Flux-Setup.exe", new byte[] { 1 });
            var prerequisites = new[] { "a.msi", "b.msi", "c.msi" }.Select(n => Upload(_server, "flux", n, Encoding.UTF8.GetBytes(n))).ToArray();
            PostBuild(_server, "flux", NewBuild("3.4", setup, prerequisites: prerequisites));

            Assert.Equal(0, Run("download", "flux", "--outputPath", "dl").code);
            Assert.Equal("c.msi", File.ReadAllText(Path.Combine(_work, "dl", "c.msi")));
        }

        [Fact]
        public void Download_FileNameLeavingTheFolder_Exits10_AndWritesNothingOutside()
        {
            var link = Upload(_server, "flux", "payload.bin", new byte[] { 1, 2, 3 });
            PostBuild(_server, "flux", NewBuild("3.1", new Product { Filename = "../escaped.bin", DownloadLink = link.DownloadLink }));

            Assert.Equal(10, Run("download", "flux", "--outputPath", "dl").code);
            Assert.False(File.Exists(Path.Combine(_work, "escaped.bin")));
        }

        [Fact]
        public void Download_FileThatCannotBeFetched_Exits10()
        {
            PostBuild(_server, "flux", NewBuild("3.2", new Product { Filename = "Flux-Setup.exe", DownloadLink = DeadLink() }));

            Assert.Equal(10, Run("download", "flux", "--outputPath", "dl").code);
        }

        [Fact]
        public void ApiKeyLogin_WithWrongKey_Exits4()
        {
            if (OnWindows) return;
            var (code, output) = RunOnTerminal("apikey_login", ("Email:", Email), ("API KEY:", "wrong-key"));
            Assert.True(code == 4, output);
        }

        [Fact]
        public void StoredCredentials_WithAccentedEmail_AreReadBackUnchanged()
        {
            OrbiterClient.SetCredentials("j\u00fcrgen.m\u00fcller@example.com", ApiKey, new Cookie("OrbiterSession", "none"));
            Assert.Equal("j\u00fcrgen.m\u00fcller@example.com", OrbiterClient.GetCredentials().Email);
        }

        [Fact]
        public void Build_MadeUnderJapaneseLocale_IsAcceptedByTheServer()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ja-JP");
            try { PostBuild(_server, "flux", NewBuild("3.3", Upload(_server, "flux", "Flux.exe", new byte[] { 1 }))); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
        }

        [Fact]
        public void ApiKeyLogin_AsksOnConsole_ThenAuthPingPasses()
        {
            if (OnWindows) return; // the console is given here by a pseudo-terminal (script)
            var (code, output) = RunOnTerminal("apikey_login", ("Email:", Email), ("API KEY:", ApiKey));
            Assert.True(code == 0, output);
            Assert.Contains("Logged in successfully!", output);
            Assert.DoesNotContain(ApiKey, output);

            Assert.Equal(0, Run("auth_ping").code);
        }

        [Fact]
        public void AuthPing_WithWrongKey_Exits2_AndUploadIsRefused()
        {
            StoreCredentials("wrong-key");
            Assert.Equal(2, Run("auth_ping").code);
            File.WriteAllText(Path.Combine(_work, "a.txt"), "a");
            Assert.Equal(2, Run("upload", "fennoza", "--file", "a.txt").code);
        }

        [Fact]
        public void Upload_FileAndBuild_AreServedAfterwards()
        {
            StoreCredentials(ApiKey);
            var bytes = Encoding.UTF8.GetBytes("setup bytes");
            File.WriteAllBytes(Path.Combine(_work, "Vulcan-Setup.exe"), bytes);

            var (code, output) = Run("upload", "vulcan", "--file", "Vulcan-Setup.exe");
            Assert.Equal(0, code);
            var link = output.Split('\n').Select(l => l.Trim()).Single(l => l.StartsWith(_server.Url + "/"));
            Assert.Equal(bytes, new HttpClient().GetByteArrayAsync(link).Result);
            Assert.Equal(4, Run("upload", "vulcan", "--file", "Vulcan-Setup.exe").code);
            Assert.Equal(0, Run("upload", "vulcan", "--file", "Vulcan-Setup.exe", "--overwrite").code);

            var build = NewBuild("1.5", new Product { Filename = "Vulcan-Setup.exe", DownloadLink = link });
            File.WriteAllText(Path.Combine(_work, "build.json"), build.SerializeProperly());
            Assert.Equal(0, Run("upload", "vulcan", "--build", "build.json").code);
            Assert.Contains("Vulcan-Setup.exe -- " + bytes.Length, Run("check", "vulcan").output);
        }

        [Fact]
        public void Upload_GenerateBuildTemplate_FromStoredBuild()
        {
            StoreCredentials(ApiKey);
            PostBuild(_server, "flux", NewBuild("4.2", Upload(_server, "flux", "Flux.exe", new byte[] { 1 })));

            Assert.Equal(0, Run("upload", "flux", "--generateBuildTemplate", "4.2").code);
            var template = File.ReadAllText(Path.Combine(_work, "flux_template.json")).DeserializeProperly<Build>();
            Assert.Equal("4.2", template.Version);
            Assert.Equal(Email, template.LastUpdatedByUser);
            Assert.Equal("Flux.exe", template.ProductBuild.Filename);
        }

        [Fact]
        public void Update_MakeRecommended_ChangesLatestRecommended()
        {
            StoreCredentials(ApiKey);
            var file = Upload(_server, "rightangle", "Ra.exe", new byte[] { 1 });
            PostBuild(_server, "rightangle", NewBuild("1.0", file));
            PostBuild(_server, "rightangle", NewBuild("1.1", file));

            Assert.Equal(0, Run("update", "rightAngle", "--makeRecommended", "1.0").code);
            Assert.Contains("1.0\n[FILES]", Run("check", "rightangle", "--latestRecommended").output.Replace("\r", ""));
            Assert.Equal(4, Run("update", "rightangle", "--makeRecommended", "1.1", "--internal").code);
        }

        [Fact]
        public void Delete_Build_KeepsRecommendedOne()
        {
            StoreCredentials(ApiKey);
            var file = Upload(_server, "fluxsdk", "Sdk.zip", new byte[] { 1 });
            PostBuild(_server, "fluxsdk", NewBuild("1.0", file));
            PostBuild(_server, "fluxsdk", NewBuild("1.1", file));
            Api(_server, HttpMethod.Put, "/api/products/fluxsdk/makeLatest?latestBuild=1.0&isInternal=False");

            Assert.Equal(4, Run("delete", "fluxSDK", "1.0").code);
            Assert.Equal(0, Run("delete", "fluxSDK", "1.1").code);
            Assert.Equal(HttpStatusCode.NotFound, Api(_server, HttpMethod.Get, "/api/products/fluxsdk?buildVersion=1.1"));
            Assert.Equal(HttpStatusCode.OK, Api(_server, HttpMethod.Get, "/api/products/fluxsdk?buildVersion=1.0"));
        }

        [Fact]
        public void Delete_DownloadLink_KeepsFilesBuildsReferTo()
        {
            StoreCredentials(ApiKey);
            var used = Upload(_server, "fennoza", "Used.exe", new byte[] { 1 });
            var unused = Upload(_server, "fennoza", "Unused.exe", new byte[] { 2 });
            PostBuild(_server, "fennoza", NewBuild("5.0", used));

            Assert.Equal(4, Run("delete", "fennoza", "--downloadLink", used.DownloadLink).code);
            Assert.Equal(0, Run("delete", "fennoza", "--downloadLink", unused.DownloadLink).code);
            Assert.Equal(HttpStatusCode.NotFound, Api(_server, HttpMethod.Get, new Uri(unused.DownloadLink).AbsolutePath));
            Assert.Equal(HttpStatusCode.OK, Api(_server, HttpMethod.Get, new Uri(used.DownloadLink).AbsolutePath));
        }

        [Fact]
        public void Kill_StopsOtherRunningCopy()
        {
            // A copy waiting on a server that accepts the connection and never answers.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            var waiting = Start($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}", "ping");
            try
            {
                Thread.Sleep(1500);
                Assert.False(waiting.HasExited);
                Assert.Equal(0, Run("kill").code);
                Assert.True(waiting.WaitForExit(10000));
            }
            finally
            {
                if (!waiting.HasExited) waiting.Kill();
                silent.Stop();
            }
        }

        [Fact]
        public void Kill_LeavesProgramsOtherThanMonoOnTheToolFileRunning()
        {
            using (var tail = Process.Start(new ProcessStartInfo("tail", $"-f \"{Exe}\"") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                try
                {
                    Assert.Equal(0, Run("kill").code);
                    Assert.False(tail.WaitForExit(500));
                }
                finally { if (!tail.HasExited) tail.Kill(); }
            }
        }

        [Fact]
        public void NewerToolOnServer_IsDownloaded_AndSelfUpdateReplacesTheExe()
        {
            var app = Path.Combine(_root, "app");
            Directory.CreateDirectory(app);
            var exe = Path.Combine(app, "Orbiter.Lite.exe");
            File.Copy(Exe, exe);
            var newer = File.ReadAllBytes(Exe).Concat(Encoding.ASCII.GetBytes("NEWER")).ToArray();
            using (var server = StartServer(Path.Combine(_root, "server2")))
            {
                var link = Upload(server, "orbiter", "Orbiter.Lite.exe", newer);
                PostBuild(server, "orbiter", NewBuild("1.0", link, prerequisites: new[] { link }));

                var (code, _) = RunWith(server.Url, exe, "ping");
                Assert.Equal(1, code); // handed over to the downloaded copy
                Assert.Equal(newer, File.ReadAllBytes(Path.Combine(_work, "tmp_orbiter", "Orbiter.Lite.exe")));
                for (var i = 0; i < 100 && !File.ReadAllBytes(exe).SequenceEqual(newer); i++) Thread.Sleep(200);
                Assert.Equal(newer, File.ReadAllBytes(exe));
            }
        }

        [Fact]
        public void NewerToolThatCannotBeFetched_CommandStillRuns()
        {
            var dead = new Product { Filename = "Orbiter.Lite.exe", DownloadLink = DeadLink() };
            PostBuild(_server, "orbiter", NewBuild("1.0", dead, prerequisites: new[] { dead }));

            var (code, output) = Run("ping");
            Assert.True(code == 0, output);
            Assert.Contains("Ping successful!", output);
        }

        [Fact]
        public void UsageErrors_HaveTheirExitCodes()
        {
            Assert.Equal(4, Run().code);
            Assert.Equal(9, Run("bogus").code);
            Assert.Equal(6, Run("check").code);
            Assert.Equal(8, Run("download", "nothing").code);
        }

        // ---- helpers ----

        static Server StartServer(string dataDir)
        {
            Directory.CreateDirectory(dataDir);
            File.WriteAllText(Path.Combine(dataDir, Server.ApiKeysFile), $"{Email} {ApiKey}\n");
            var server = new Server(FreePort(), dataDir);
            server.Start();
            return server;
        }

        /// <summary>A link to a local port where nothing listens.</summary>
        static string DeadLink() => $"http://127.0.0.1:{FreePort()}/file.bin";

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        static HttpClient Client()
        {
            var client = new HttpClient();
            client.DefaultRequestHeaders.Add("email", Email);
            client.DefaultRequestHeaders.Add("apiKey", ApiKey);
            return client;
        }

        static Product Upload(Server server, string product, string fileName, byte[] bytes)
        {
            using (var client = Client())
            using (var form = new MultipartFormDataContent())
            {
                form.Add(new ByteArrayContent(bytes), "file", fileName);
                var response = client.PostAsync($"{server.Url}/api/products/{product}/uploadblob?shouldOverwrite=true", form).Result;
                response.EnsureSuccessStatusCode();
                return new Product { Filename = fileName, DownloadLink = response.Content.ReadAsStringAsync().Result.DeserializeProperly<BlobResponseDto>().Blob.Uri };
            }
        }

        static void PostBuild(Server server, string product, Build build)
        {
            using (var client = Client())
                client.PostAsync($"{server.Url}/api/products/{product}?isLatest=false", new StringContent(build.SerializeProperly(), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
        }

        HttpStatusCode Api(Server server, HttpMethod method, string pathAndQuery)
        {
            using (var client = Client())
                return client.SendAsync(new HttpRequestMessage(method, server.Url + pathAndQuery)).Result.StatusCode;
        }

        static Build NewBuild(string version, Product productBuild, Product releaseNote = null, bool isInternal = false, Product[] prerequisites = null) =>
            new Build
            {
                Version = version,
                IsInternal = isInternal,
                ProductBuild = productBuild,
                ReleaseNote = releaseNote ?? new Product(),
                PrerequisiteList = (prerequisites ?? new Product[0]).ToList(),
            };

        static void StoreCredentials(string apiKey) => OrbiterClient.SetCredentials(Email, apiKey, new Cookie("OrbiterSession", "none"));

        (int code, string output) Run(params string[] args) => RunWith(_server.Url, Exe, args);

        (int code, string output) RunWith(string serverUrl, string exe, params string[] args)
        {
            var env = new Dictionary<string, string> { ["x-orbiter-debug"] = "1", ["x-orbiter-testing-server"] = serverUrl };
            var (code, output, _) = ExeRunner.Run(exe, args, _work, env, stdin: "", timeoutMs: 60000);
            return (code, output);
        }

        Process Start(string serverUrl, params string[] args) => Start(serverUrl, args, Exe);

        Process Start(string serverUrl, string[] args, string exe)
        {
            var quoted = string.Join(" ", args.Select(a => "\"" + a + "\""));
            var psi = new ProcessStartInfo(OnWindows ? exe : "mono", OnWindows ? quoted : $"\"{exe}\" {quoted}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                WorkingDirectory = _work,
            };
            psi.EnvironmentVariables["x-orbiter-debug"] = "1";
            psi.EnvironmentVariables["x-orbiter-testing-server"] = serverUrl;
            var process = Process.Start(psi);
            process.ErrorDataReceived += (s, e) => { };
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>Runs the tool on a pseudo-terminal and types each answer after its prompt appears.</summary>
        const string CursorQuery = "\u001b[6n";

        (int code, string output) RunOnTerminal(string operation, params (string prompt, string answer)[] answers)
        {
            var psi = new ProcessStartInfo("script", $"-qec \"mono '{Exe}' {operation}\" /dev/null")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                WorkingDirectory = _work,
            };
            psi.EnvironmentVariables["x-orbiter-debug"] = "1";
            psi.EnvironmentVariables["x-orbiter-testing-server"] = _server.Url;
            psi.EnvironmentVariables["TERM"] = "xterm";
            psi.EnvironmentVariables["SHELL"] = "/bin/bash"; // script runs the command in $SHELL; dash drops dashed variable names
            var output = new StringBuilder();
            var process = Process.Start(psi);
            var reader = new Thread(() =>
            {
                var buffer = new char[256];
                int n;
                var replied = 0;
                while ((n = process.StandardOutput.Read(buffer, 0, buffer.Length)) > 0)
                    lock (output)
                    {
                        output.Append(buffer, 0, n);
                        // Mono's console asks the terminal where the cursor is; answer as a terminal does
                        for (var asked = output.ToString().Split(new[] { CursorQuery }, StringSplitOptions.None).Length - 1; replied < asked; replied++)
                            process.StandardInput.Write("\u001b[1;1R");
                        process.StandardInput.Flush();
                    }
            }) { IsBackground = true };
            reader.Start();
            try
            {
                var seen = 0;
                foreach (var (prompt, answer) in answers)
                {
                    var deadline = DateTime.Now.AddSeconds(30);
                    while (true)
                    {
                        lock (output)
                        {
                            var at = output.ToString().IndexOf(prompt, seen, StringComparison.Ordinal);
                            if (at >= 0) { seen = at + prompt.Length; break; }
                        }
                        if (DateTime.Now > deadline) throw new TimeoutException(prompt);
                        Thread.Sleep(50);
                    }
                    for (var until = DateTime.Now.AddSeconds(3); DateTime.Now < until; Thread.Sleep(50))
                        lock (output) if (output.ToString().IndexOf(CursorQuery, seen, StringComparison.Ordinal) >= 0) break;
                    Thread.Sleep(500);
                    lock (output)
                    {
                        process.StandardInput.Write(answer + "\r");
                        process.StandardInput.Flush();
                    }
                }
                Assert.True(process.WaitForExit(30000));
                reader.Join(5000);
                lock (output) return (process.ExitCode, output.ToString());
            }
            finally
            {
                if (!process.HasExited) process.Kill();
            }
        }
    }
}
