// Stands in for the Orbiter update web service (products and their builds, file storage,
// API-key sign-in). Serves the endpoints the Orbiter client calls over plain http on 127.0.0.1
// and keeps what is uploaded in a data folder:
//   apikeys.txt                               lines "<email> <apiKey>" that may sign in
//   products/<product>/builds/<version>.json  uploaded builds
//   products/<product>/recommended[_internal].txt  the recommended build version
//   blobs/<product>/<file name>               uploaded files
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Orbiter.API.Base;
using OrbiterServer.Utils;

namespace OrbiterServer
{
    public class Server : IDisposable
    {
        public const string ApiKeysFile = "apikeys.txt";
        const string CookieName = "OrbiterSession";

        readonly HttpListener _listener = new HttpListener();
        readonly ConcurrentDictionary<string, string> _sessions = new ConcurrentDictionary<string, string>();
        readonly object _lock = new object();

        public string Url { get; }
        public string DataDir { get; }

        public Server(int port, string dataDir)
        {
            Url = $"http://127.0.0.1:{port}";
            DataDir = dataDir;
            _listener.Prefixes.Add(Url + "/");
        }

        public void Start()
        {
            Directory.CreateDirectory(DataDir);
            _listener.Start();
            Task.Run(Loop);
        }

        public void Dispose()
        {
            try { _listener.Close(); } catch { }
        }

        async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;
            try
            {
                int status;
                string body;
                // Files are streamed outside the lock; everything else reads or writes the store under it.
                var blob = Regex.Match(req.Url.AbsolutePath, "^/blobs/([A-Za-z0-9_.-]+)/([^/]+)$");
                if (blob.Success && (req.HttpMethod == "GET" || req.HttpMethod == "HEAD"))
                {
                    SendBlob(req, res, BlobPath(blob.Groups[1].Value, Uri.UnescapeDataString(blob.Groups[2].Value)));
                    return;
                }
                lock (_lock)
                {
                    (status, body) = Route(req, res);
                }
                res.StatusCode = status;
                if (body == null)
                {
                    res.ContentLength64 = 0;
                }
                else
                {
                    var bytes = Encoding.UTF8.GetBytes(body);
                    res.ContentType = body.StartsWith("{") ? "application/json" : "text/plain";
                    res.ContentLength64 = bytes.Length;
                    if (req.HttpMethod != "HEAD") res.OutputStream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception ex)
            {
                try { res.StatusCode = 500; var b = Encoding.UTF8.GetBytes(ex.Message); res.OutputStream.Write(b, 0, b.Length); } catch { }
            }
            finally
            {
                try { res.Close(); } catch { }
            }
        }

        (int, string) Route(HttpListenerRequest req, HttpListenerResponse res)
        {
            var path = req.Url.AbsolutePath.TrimEnd('/');
            var method = req.HttpMethod;
            var q = req.QueryString;

            if (path == "/api/ping") return (200, null);
            if (path == "/api/auth/validateApiKey" || path == "/api/authPing")
                return Authorise(req, res) ? (200, "OK") : (403, "Unauthorized");

            var m = Regex.Match(path, "^/api/products/([A-Za-z0-9_-]+)(/[A-Za-z]+)?$");
            if (!m.Success) return (404, "Not found");
            var product = m.Groups[1].Value.ToLowerInvariant();
            var action = m.Groups[2].Value;

            if (action == "" && method == "GET")
            {
                var build = FindBuild(product, q["buildVersion"], q["isInternal"] == "true", q["latestRecommended"] == "true");
                return build == null ? (404, "Build not found") : (200, build.SerializeProperly());
            }

            // Everything else changes what is stored and needs a valid email and API key.
            if (!Authorise(req, res)) return (403, "Unauthorized");

            if (action == "" && method == "POST") return PostBuild(req, product);
            if (action == "/uploadblob" && method == "POST") return UploadBlob(req, product, q["shouldOverwrite"]?.ToLowerInvariant() == "true");
            if (action == "/makeLatest" && method == "PUT") return MakeRecommended(product, q["latestBuild"], q["isInternal"]?.ToLowerInvariant() == "true");
            if (action == "" && method == "DELETE") return DeleteBuild(product, q["buildVersion"]);
            if (action == "/deleteblob" && method == "DELETE") return DeleteBlob(product, q["downloadLink"]);
            return (404, "Not found");
        }

        /// <summary>True when the email and apiKey headers are a pair from apikeys.txt; then the session cookie is set.</summary>
        bool Authorise(HttpListenerRequest req, HttpListenerResponse res)
        {
            var email = req.Headers["email"];
            var apiKey = req.Headers["apiKey"];
            var keysFile = Path.Combine(DataDir, ApiKeysFile);
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(apiKey) || !File.Exists(keysFile)) return false;
            var known = File.ReadAllLines(keysFile)
                .Select(l => l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Any(p => p.Length == 2 && p[0].Equals(email, StringComparison.OrdinalIgnoreCase) && p[1] == apiKey);
            if (!known) return false;
            var token = _sessions.GetOrAdd(email.ToLowerInvariant(), _ => Guid.NewGuid().ToString("N"));
            res.Headers.Add("Set-Cookie", $"{CookieName}={token}; Path=/");
            return true;
        }

        string BuildsDir(string product) => Path.Combine(DataDir, "products", product, "builds");
        string RecommendedFile(string product, bool isInternal) => Path.Combine(DataDir, "products", product, isInternal ? "recommended_internal.txt" : "recommended.txt");
        string BlobPath(string product, string fileName) => Path.Combine(DataDir, "blobs", product.ToLowerInvariant(), Path.GetFileName(fileName));

        IEnumerable<Build> Builds(string product)
        {
            var dir = BuildsDir(product);
            if (!Directory.Exists(dir)) return Enumerable.Empty<Build>();
            return Directory.GetFiles(dir, "*.json").Select(f => File.ReadAllText(f).DeserializeProperly<Build>());
        }

        static Version Order(string version) =>
            Version.TryParse(version.Contains(".") ? version : version + ".0", out var v) ? v : new Version(0, 0);

        string Recommended(string product, bool isInternal)
        {
            var file = RecommendedFile(product, isInternal);
            return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
        }

        /// <summary>
        /// buildVersion picks that build; latestRecommended the recommended production build;
        /// otherwise the newest build of the internal or the production line.
        /// </summary>
        Build FindBuild(string product, string buildVersion, bool isInternal, bool latestRecommended)
        {
            var builds = Builds(product).ToList();
            if (!string.IsNullOrEmpty(buildVersion)) return builds.FirstOrDefault(b => b.Version == buildVersion);
            if (latestRecommended)
            {
                var version = Recommended(product, false);
                return builds.FirstOrDefault(b => b.Version == version && !b.IsInternal);
            }
            return builds.Where(b => b.IsInternal == isInternal).OrderByDescending(b => Order(b.Version)).FirstOrDefault();
        }

        (int, string) PostBuild(HttpListenerRequest req, string product)
        {
            string json;
            using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) json = reader.ReadToEnd();
            Build build;
            try { build = json.DeserializeProperly<Build>(); }
            catch (Exception ex) { return (400, ex.Message); }
            if (build == null || !build.ValidateInput()) return (400, "Invalid build");
            Directory.CreateDirectory(BuildsDir(product));
            File.WriteAllText(Path.Combine(BuildsDir(product), build.Version + ".json"), build.SerializeProperly());
            return (200, build.SerializeProperly());
        }

        (int, string) UploadBlob(HttpListenerRequest req, string product, bool overwrite)
        {
            byte[] body;
            using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); body = ms.ToArray(); }
            var boundary = MediaTypeHeaderValue.Parse(req.ContentType).Parameters.FirstOrDefault(p => p.Name == "boundary")?.Value?.Trim('"');
            if (string.IsNullOrEmpty(boundary)) return (400, "multipart/form-data expected");
            var delimiter = Encoding.ASCII.GetBytes("--" + boundary);

            // Each part: delimiter, CRLF, headers, empty line, content, CRLF, next delimiter.
            var start = IndexOf(body, delimiter, 0);
            while (start >= 0)
            {
                var headersStart = start + delimiter.Length + 2;
                var headersEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), headersStart);
                if (headersEnd < 0) break;
                var next = IndexOf(body, Encoding.ASCII.GetBytes("\r\n--" + boundary), headersEnd);
                if (next < 0) break;
                var headers = Encoding.UTF8.GetString(body, headersStart, headersEnd - headersStart).Split(new[] { "\r\n" }, StringSplitOptions.None);
                var disposition = headers.FirstOrDefault(h => h.StartsWith("Content-Disposition:", StringComparison.OrdinalIgnoreCase));
                if (disposition != null)
                {
                    var cd = ContentDispositionHeaderValue.Parse(disposition.Substring("Content-Disposition:".Length).Trim());
                    var fileName = Path.GetFileName((cd.FileNameStar ?? cd.FileName ?? "").Trim('"'));
                    if (cd.Name?.Trim('"') == "file" && fileName != "")
                    {
                        var target = BlobPath(product, fileName);
                        if (File.Exists(target) && !overwrite) return (409, $"'{fileName}' exists");
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        using (var fs = File.Create(target)) fs.Write(body, headersEnd + 4, next - headersEnd - 4);
                        var uri = $"{Url}/blobs/{product}/{Uri.EscapeDataString(fileName)}";
                        return (200, new BlobResponseDto { Blob = new BlobDto { Uri = uri } }.SerializeProperly());
                    }
                }
                start = next + 2;
            }
            return (400, "No file part");
        }

        static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (var i = from; i <= data.Length - pattern.Length; i++)
            {
                var j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }

        void SendBlob(HttpListenerRequest req, HttpListenerResponse res, string file)
        {
            if (!File.Exists(file))
            {
                res.StatusCode = 404;
                res.ContentLength64 = 0;
                return;
            }
            res.StatusCode = 200;
            res.ContentType = "application/octet-stream";
            using (var fs = File.OpenRead(file))
            {
                res.ContentLength64 = fs.Length;
                if (req.HttpMethod != "HEAD")
                {
                    // The client may stop reading after the headers (it only asked for the size).
                    try { fs.CopyTo(res.OutputStream); } catch (HttpListenerException) { } catch (IOException) { }
                }
            }
        }

        (int, string) MakeRecommended(string product, string version, bool isInternal)
        {
            if (!Builds(product).Any(b => b.Version == version && b.IsInternal == isInternal)) return (404, "Build not found");
            File.WriteAllText(RecommendedFile(product, isInternal), version);
            return (200, "OK");
        }

        (int, string) DeleteBuild(string product, string version)
        {
            var file = Path.Combine(BuildsDir(product), Path.GetFileName(version ?? "") + ".json");
            if (string.IsNullOrEmpty(version) || !File.Exists(file)) return (404, "Build not found");
            if (Recommended(product, false) == version || Recommended(product, true) == version) return (409, "Recommended build");
            File.Delete(file);
            return (200, "OK");
        }

        (int, string) DeleteBlob(string product, string downloadLink)
        {
            var prefix = $"{Url}/blobs/{product}/";
            if (string.IsNullOrEmpty(downloadLink) || !downloadLink.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return (404, "Not found");
            var file = BlobPath(product, Uri.UnescapeDataString(downloadLink.Substring(prefix.Length)));
            if (!File.Exists(file)) return (404, "Not found");
            var referenced = Builds(product).Any(b => new[] { b.ProductBuild, b.ReleaseNote }.Concat(b.PrerequisiteList)
                .Any(p => p != null && p.DownloadLink == downloadLink));
            if (referenced) return (409, "Referenced by a build");
            File.Delete(file);
            return (200, "OK");
        }
    }
}
