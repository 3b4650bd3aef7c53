/*
 * Talks to the HTTP endpoints in OrbiterEndpoints. It downloads files through a temporary buffer
 * file with retries and console progress, and it queries the latest updater and product builds. It
 * also uploads build descriptions or raw files, marks builds as recommended, and deletes builds or
 * download links. Authenticated calls load credentials with GetCredentials and send them as
 * email/apiKey headers. After a successful call, they compare the cookie the server returned with
 * the stored one and rewrite the credential file through SetCredentials when it differs. All state
 * is static and shared by every instance: the serializer options, the current buffer path and
 * stream, and one cancellation source. Constructing an instance subscribes to network availability
 * changes, and any such change makes CloseApp remove the partial download and end the process.
 */
using Orbiter.API.Base;
using OrbiterServer.Utils;
using SimpleLog;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Orbiter.API.Utils;
using Orbiter.API.Extensions;

namespace Orbiter.API;

public class OrbiterClient : IOrbiterClient
{
    /// <summary>
    /// Static, so every instance shares one set of options, and each new OrbiterClient replaces
    /// them.
    /// </summary>
    private static JsonSerializerOptions? sJsonSerializerOptions;

    //Downloading
    private static string sBufferFilepath = string.Empty;
    /// <summary>
    /// Holds the buffer file that DownloadFileAsync is currently writing, so CloseApp can close and
    /// delete it; each new attempt overwrites both fields.
    /// </summary>
    private static FileStream? sFileStream;
    /// <summary>
    /// Shared by all downloads and never recreated, so once cancelled every running read loop stops
    /// and every later DownloadFileAsync attempt returns false at once.
    /// </summary>
    public static readonly CancellationTokenSource sCts = new();


    //Logger
    private static ILogger _logger;

    /// <summary>
    /// Each construction adds one more handler to the static NetworkAvailabilityChanged event, so
    /// two instances mean two subscriptions.
    /// </summary>
    public OrbiterClient()
    {
        // Numbers may be read from JSON strings and are written as strings, and property names
        // match regardless of case.
        sJsonSerializerOptions = new JsonSerializerOptions
        {
            NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.WriteAsString,
            PropertyNameCaseInsensitive = true
        };
        sJsonSerializerOptions.Converters.Add(new SoftwareUpdater.API.Utils.JsonStringConverter());

        // Any availability change, whether the network goes up or down, leads to CloseApp through
        // the handler at the end of the class.
        NetworkChange.NetworkAvailabilityChanged += NetworkChange_NetworkAvailabilityChanged;
        _logger = Log.Logger;
    }

    /// <summary>
    /// Steps run in this order: cancelling first stops the download loops, the stream is then
    /// closed so the buffer file is no longer held open and can be deleted, and the process exits
    /// with code 1.
    /// </summary>
    private static void CloseApp()
    {
        sCts.Cancel();
        sFileStream?.Close();
        if (File.Exists(sBufferFilepath))
        {
            File.Delete(sBufferFilepath);
        }

        Environment.Exit(1); //Closing Process
    }


    /// <summary>
    /// Progress bookkeeping for one download attempt, passed by ref to GetDownloadMessage.
    /// </summary>
    private struct AssemblyData
    {
        public long totalBytesRead;
        public double bytesPerMB;
        public Stopwatch? stopwatch;
    };

    /// <summary>
    /// Average speed is bytes divided by bytesPerMB divided by elapsed seconds; for example,
    /// 52,428,800 bytes after 10 s with 1,048,576 bytes per MB gives 50 / 10 = 5.00 MB/s, and
    /// elapsed time prints as minutes:seconds.
    /// </summary>
    private static string GetDownloadMessage(ref AssemblyData assemblyData)
    {
        var rate = assemblyData.totalBytesRead / assemblyData.bytesPerMB / assemblyData.stopwatch!.Elapsed.TotalSeconds;
        return $" [Elapsed Time: {assemblyData.stopwatch!.Elapsed:mm\\:ss} (Avg Speed: {rate:F2} MB/s)]   ";
    }

    /// <summary>
    /// Streams url into a buffer file beside filePath and copies it over filePath only after the
    /// body has been fully read. It makes up to five attempts spaced 3 s apart and returns false
    /// once they are exhausted or when sCts is cancelled.
    /// </summary>
    public async Task<bool> DownloadFileAsync(string url, string filePath, bool showDownloadSpeed = false)
    {
        HttpResponseMessage? response = null;
        Stream? contentStream = null;

        for (int retryItr = 0; retryItr < 5; retryItr++)
        {
            if (retryItr > 0)
            {
                // The pause applies only between attempts, never before the first one.
                await Task.Delay(3000);
            }

            // Checked before each attempt so that a cancelled client stops retrying instead of
            // waiting through the remaining delays.
            if (sCts.IsCancellationRequested)
            {
                return false;
            }
            try
            {
                // Item1 of the returned tuple is the client; it is disposed when this attempt's
                // scope ends.
                using var httpClient = HttpClientUtil.CreateConfiguredHttpClient().Item1;
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is read
                // in chunks below rather than buffered whole in memory.
                response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, sCts.Token);
                contentStream = await response.Content.ReadAsStreamAsync();
                var totalBytes = response.Content.Headers.ContentLength;

                // A relative filePath is resolved against the current directory, which makes the
                // buffer directory absolute.
                filePath = Path.GetFullPath(filePath);

                var bufferDir = Directory.GetParent(filePath).FullName;
                //For Buffer folder creation
                IOUtil.EnsureDirCreation(bufferDir);

                var filename = Path.GetFileName(filePath);
                var bufferFilename = $"buffer_{filename}.tmp";
                // For a target named app.exe the buffer becomes buffer_app.exe.tmp in the same
                // folder; the path is stored statically so CloseApp can find it.
                sBufferFilepath = Path.GetFullPath(Path.Combine(bufferDir, bufferFilename));
                // File.Create truncates any buffer left behind by an earlier failed attempt, so
                // each retry starts from byte zero.
                sFileStream = File.Create(sBufferFilepath!);

                var buffer = new byte[1024 * 1024]; //1MB
                var assemblyData = new AssemblyData
                {
                    totalBytesRead = 0L,
                    stopwatch = Stopwatch.StartNew(),
                    bytesPerMB = 1024 * 1024,
                };
                // Becomes -1 when the server sends no Content-Length, which suppresses the
                // percentage output in the loop.
                var contentLength = response.Content.Headers.ContentLength ?? -1;
                var downloadMessage = "";

                // Normally ends on a zero-byte read, which marks the end of the body, or when sCts
                // is cancelled.
                while (!sCts.IsCancellationRequested && contentStream.CanRead)
                {
                    //Waiting 20 seconds for streaming data
                    var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                    // A fresh 20-second token covers each individual read; a longer stall throws,
                    // the catch below logs it, and the next attempt begins.
                    var bytesRead = await contentStream.ReadAsync(buffer, cts.Token);

                    if (bytesRead == 0) break;
                    await sFileStream.WriteAsync(buffer, 0, bytesRead);
                    assemblyData.totalBytesRead += bytesRead;

                    if(contentLength > 0)
                    {
                        // For example, 3 MB read of a 12 MB body gives 25.00%.
                        var progressPercentage = ((double)assemblyData.totalBytesRead / (double)contentLength) * 100;

                        // The leading carriage return moves the cursor back so each update
                        // overwrites the same console line.
                        downloadMessage = $"\rDownloading {filename}... completed ({progressPercentage:F2}%).";

                        if (showDownloadSpeed)
                        {
                            downloadMessage += GetDownloadMessage(ref assemblyData);
                        }

                        Console.Write(downloadMessage);
                    }
                }
                // When speed was not shown live, the timing summary is appended once for the debug
                // log; if there was no Content-Length, the message holds only that summary.
                if(!showDownloadSpeed)
                {
                    downloadMessage += GetDownloadMessage(ref assemblyData);
                }
                _logger?.Log(downloadMessage, LogLevel.Debug);
                _logger?.WriteLine("");

                // The buffer is closed before the copy below so its data is flushed and the file
                // is released; the finally block repeats these calls.
                sFileStream?.Close();
                contentStream?.Close();
                response?.Dispose();

                if (!Directory.Exists(bufferDir))
                {
                    Directory.CreateDirectory(bufferDir);
                }

                // Copying and then deleting means the target changes only after a complete
                // download, and any existing file there is replaced.
                File.Copy(sBufferFilepath, filePath, overwrite: true);
                File.Delete(sBufferFilepath);
                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged at debug level only, and the loop moves on to the next
                // attempt.
                _logger?.Log("ERROR: " + ex.Message, LogLevel.Debug);
                _logger?.Log( $"Retry {retryItr+1}", LogLevel.Debug);
            }
            finally
            {
                // Runs after success and failure alike, releasing the stream and response of this
                // attempt.
                sFileStream?.Close();
                contentStream?.Close();
                response?.Dispose();
            }
        }

        return false;
    }

    /// <summary>
    /// Requests only the headers and returns Content-Length; accessing .Value throws when the
    /// server omits that header.
    /// </summary>
    public async Task<long> GetFileSizeAsync(string url)
    {
        using var httpClient = HttpClientUtil.CreateConfiguredHttpClient().Item1;

        using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        return response.Content.Headers.ContentLength!.Value;
    }

    /// <summary>
    /// Sends a HEAD request and blocks on .Result; any exception, including one caused by the url,
    /// yields false.
    /// </summary>
    public bool Ping(string url = "")
    {
        try
        {
            using var client = HttpClientUtil.CreateConfiguredHttpClient().Item1;
            using var request = new HttpRequestMessage(HttpMethod.Head, url);
            using var response = client.SendAsync(request).Result;
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> AuthPingAsync()
    {
        // Called outside the try, so errors while reading or decoding the credential file reach
        // the caller.
        var creds = GetCredentials();

        // A null or empty key, such as when no file exists or the fingerprint did not match, skips
        // straight to the unauthorized message.
        if (!string.IsNullOrEmpty(creds!.ApiKey))
        {
            try
            {
                var resHttpClientObj = HttpClientUtil.CreateConfiguredHttpClient(new HttpClientUtilConfig
                {
                    ApiKey = creds.ApiKey,
                    Email = creds.Email,
                    Cookie = new(creds.CookieName, creds.CookieValue),
                    Uri = new Uri(OrbiterEndpoints.AuthPingUrl)
                });

                var httpClient = resHttpClientObj.Item1;
                var httpHandler = resHttpClientObj.Item2;
                var authPingUri = new Uri(OrbiterEndpoints.AuthPingUrl);

                var response = await httpClient.GetAsync(OrbiterEndpoints.AuthPingUrl);

                if (response.IsSuccessStatusCode)
                {
                    // Takes the first cookie the handler holds for the ping URI; if the server set
                    // none, reading Name throws and the catch makes the method report
                    // unauthorized.
                    var orbiterCookie = httpHandler.CookieContainer.GetCookies(authPingUri).FirstOrDefault()!;

                    // The credential file is rewritten only when the returned cookie differs from
                    // the stored one.
                    if (creds.CookieName != orbiterCookie.Name
                        || creds.CookieValue != orbiterCookie.Value)
                    {
                        SetCredentials(creds.Email, creds.ApiKey, orbiterCookie);
                    }
                    return true;
                }
            }
            catch
            {
                //Credentials may not be loaded at this moment or not stored in the first place.
                //So Just go quietly.
            }
        }
        // Reached after a missing key, a non-success status or any exception.
        var message = "Unauthorized or Invalid API KEY. Login again.";
        _logger?.WriteLine(message);
        _logger?.Log(message, LogLevel.Debug);
        return false;
    }

    /// <summary>
    /// In build mode it posts the JSON build description found at filePath; otherwise it uploads
    /// the file itself as multipart form data. Both modes refresh the stored cookie on success.
    /// </summary>
    public async Task<bool> UploadAsync(bool isBuild, string filePath, bool overwrite = false)
    {
        var creds = GetCredentials();

        // The bool is formatted by ToString, so overwrite = true produces "?shouldOverwrite=True".
        var url = isBuild ? OrbiterEndpoints.UploadBuildUrl + "?isLatest=false" : $"{OrbiterEndpoints.UploadFileUrl}?shouldOverwrite={overwrite}";

        // The ten-minute timeout leaves room for large uploads.
        var resHttpClientObj = HttpClientUtil.CreateConfiguredHttpClient(new HttpClientUtilConfig
        {
            ApiKey = creds.ApiKey,
            Email = creds.Email,
            Cookie = new(creds.CookieName, creds.CookieValue),
            Uri = new Uri(url),
            TimeSpan = TimeSpan.FromMinutes(10)
        });

        var httpClient = resHttpClientObj.Item1;
        var httpHandler = resHttpClientObj.Item2;

        if(isBuild) //case 1
        {
            try
            {
                // Surrounding quotes, such as those on a pasted path, are stripped before reading.
                filePath = filePath.Trim('"');
                var jsonContentText = File.ReadAllText(filePath);
                // The build is deserialized and then serialized again, so the posted body uses
                // this serializer's format rather than the file's raw text.
                var buildObj = jsonContentText.DeserializeProperly<Build>();

                var jsonNewContentText = buildObj!.SerializeProperly();
                var content = new StringContent(jsonNewContentText!, Encoding.UTF8, "application/json");
                var response = await httpClient.PostAsync(url, content);

                // A non-success status throws here and the catch returns false, so the following
                // check always succeeds when reached.
                response.EnsureSuccessStatusCode();

                if (response.IsSuccessStatusCode)
                {
                    var orbiterCookie = httpHandler.CookieContainer.GetCookies(new Uri(url)).FirstOrDefault()!;

                    if (creds.CookieName != orbiterCookie.Name
                        || creds.CookieValue != orbiterCookie.Value)
                    {
                        SetCredentials(creds.Email, creds.ApiKey, orbiterCookie);
                    }

                    var result = await response.Content.ReadAsStringAsync();

                    var blobRes = result.DeserializeProperly<Build>();

                    // Prints the product page link for the version just uploaded.
                    _logger?.WriteLine($"{OrbiterEndpoints.Host}/products/{OrbiterEndpoints.ProductName}?buildVersion={buildObj.Version}");
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger?.Log("ERROR: " + ex.Message, LogLevel.Debug);
                return false;
            }
        } //case2
        else
        {
            try
            {
                // Open the file for reading
                using var fileStream = File.OpenRead(filePath);

                // Create a StreamContent to represent the file content
                using var fileContent = new StreamContent(fileStream);

                // Create the form data content
                using var formData = new MultipartFormDataContent();
                // Add the file content to the form data
                formData.Add(fileContent, "file", Path.GetFileName(filePath));

                // The form has a single part named "file" that carries the file's own name.
                var response = await httpClient.PostAsync(url, formData);

                if (response.IsSuccessStatusCode)
                {
                    var orbiterCookie = httpHandler.CookieContainer.GetCookies(new Uri(url)).FirstOrDefault()!;

                    if (creds.CookieName != orbiterCookie.Name
                        || creds.CookieValue != orbiterCookie.Value)
                    {
                        SetCredentials(creds.Email, creds.ApiKey, orbiterCookie);
                    }

                    var result = await response.Content.ReadAsStringAsync();

                    var blobRes = result.DeserializeProperly<BlobResponseDto>();
                    // Prints the stored blob's URI, or an empty line when the URI is null.
                    _logger?.WriteLine(blobRes.Blob.Uri ?? "");
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger?.WriteLine(ex.Message);
                return false;
            }
        }

        // Reached only when the multipart upload gets a non-success status, because build mode
        // either returns or throws before this point.
        _logger?.WriteLine("Unauthorized or Invalid API KEY. Login again.");
        return false;
    }

    public async Task<bool> LoginWithApiKeyAsync()
    {
        Console.Write("Email: ");
        var email = Console.ReadLine();

        Console.Write("API KEY: ");
        var apiKey = StringExtensions.ReadPassword();

        try
        {
            // Old credentials are removed before the login attempt, so a failed login leaves
            // nothing stored; any error from the delete is ignored.
            File.Delete(OrbiterInfo.CredentialsFilePath);
        }
        catch
        {
        }

        var res = HttpClientUtil.CreateConfiguredHttpClient();

        var httpClient = res.Item1;
        var httpHandler = res.Item2;
        // Email and key travel as plain request headers on this one login call.
        httpClient.DefaultRequestHeaders.Add("email", email);
        httpClient.DefaultRequestHeaders.Add("apiKey", apiKey);

        var response = await httpClient.GetAsync(OrbiterEndpoints.LoginWithApiKeyUrl);

        if (response.IsSuccessStatusCode)
        {
            try
            {
                // If the server set no cookie this is null, and SetCredentials then stores empty
                // cookie fields.
                var orbiterCookie = httpHandler.CookieContainer.GetCookies(new Uri(OrbiterEndpoints.LoginWithApiKeyUrl)).FirstOrDefault()!;
                //Now check for orbiter cookie.
                SetCredentials(email, apiKey, orbiterCookie);
                return true;
            }
            catch
            {
                return false;
            }
        }
        return false;
    }

    public async Task<bool> MakeRecommendedBuildAsync(string version, bool isInternal = false)
    {
        try
        {
            var creds = GetCredentials()!;
            // Uses a plain HttpClient rather than HttpClientUtil, so only the email and apiKey
            // headers are sent, not the stored cookie.
            using var httpHandler = new HttpClientHandler();

            using var httpClient = new HttpClient(httpHandler);

            httpClient.DefaultRequestHeaders.Add("email", creds.Email);
            httpClient.DefaultRequestHeaders.Add("apiKey", creds.ApiKey);

            var content = new StringContent(string.Empty, System.Text.Encoding.UTF8, "application/json");
            // isInternal selects internal rather than production builds, and the flag is formatted
            // as True or False.
            var url = $"{OrbiterEndpoints.MakeBuildRecommendedUrl}?latestBuild={version}&isInternal={isInternal}";
            var response = await httpClient.PutAsync(url, content);

            if (response.IsSuccessStatusCode)
            {
                var orbiterCookie = httpHandler.CookieContainer.GetCookies(new Uri(url)).FirstOrDefault()!;

                if (creds.CookieName != orbiterCookie.Name
                    || creds.CookieValue != orbiterCookie.Value)
                {
                    SetCredentials(creds.Email, creds.ApiKey, orbiterCookie);
                }

                _logger?.WriteLine(OrbiterEndpoints.Host + "/products/" + OrbiterEndpoints.ProductName + (isInternal ? "?isInternal=true" : ""));
                return true;
            }
            else if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // A 404 means the version does not exist in the selected build set.
                _logger?.WriteLine($"Build version '{version}' not found in the {(isInternal ? "internal" : "production")} builds.");
                return false;
            }
            else if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                _logger?.WriteLine("Unauthorized or Invalid API KEY. Login again.");
                return false;
            }
            else
            {
                // Any other status is thrown into the catch, which prints "Unknown Error" and
                // returns false.
                throw new Exception("Unknown Error");
            }
        }
        catch (Exception ex)
        {
            _logger?.WriteLine(ex.Message);
            _logger?.Log("ERROR: " + ex.Message, LogLevel.Debug);
            return false;
        }
    }

    /// <summary>
    /// Deletes a build by version. A 404 means the version is missing, a 409 means it is
    /// recommended and so cannot be deleted, and a 403 means the credentials were rejected.
    /// </summary>
    public async Task<bool> DeleteBuildAsync(string version)
    {

        try
        {
            var creds = GetCredentials()!;
            using var httpHandler = new HttpClientHandler();

            using var httpClient = new HttpClient(httpHandler);

            httpClient.DefaultRequestHeaders.Add("email", creds.Email);
            httpClient.DefaultRequestHeaders.Add("apiKey", creds.ApiKey);

            // The version is concatenated directly into the query string.
            var url = OrbiterEndpoints.DeleteBuildUrl + "?buildVersion=" + version;
            var response = await httpClient.DeleteAsync(url);
            if (response.IsSuccessStatusCode)
            {
                var orbiterCookie = httpHandler.CookieContainer.GetCookies(new Uri(url)).FirstOrDefault()!;

                if (creds.CookieName != orbiterCookie.Name
                    || creds.CookieValue != orbiterCookie.Value)
                {
                    SetCredentials(creds.Email, creds.ApiKey, orbiterCookie);
                }

                _logger?.WriteLine($"{OrbiterEndpoints.Host}/products/{OrbiterEndpoints.ProductName}?buildVersion={version} is deleted successfully.");
                return true;
            }
            else if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger?.WriteLine("Build version '" + version + "' not found.");
                return false;
            }
            else if (response.StatusCode == HttpStatusCode.Conflict)
            {
                _logger?.WriteLine("Build version '" + version + "' is marked as Recommended. Recommended versions are not deletable.");
                return false;
            }
            else if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                _logger?.WriteLine("Unauthorized or Invalid API KEY. Login again.");
                return false;
            }
            else
            {
                throw new Exception("Unknown Error");
            }

        }
        catch (Exception ex)
        {
            _logger?.WriteLine(ex.Message);
            _logger?.Log("ERROR: " + ex.Message, LogLevel.Debug);
            return false;
        }
    }

    /// <summary>
    /// Deletes an uploaded file by its download link, with a 409 meaning some build still
    /// references the link.
    /// </summary>
    public async Task<bool> DeleteFileAsync(string downloadLink)
    {

        try
        {
            var creds = GetCredentials()!;
            using var httpHandler = new HttpClientHandler();

            using var httpClient = new HttpClient(httpHandler);

            httpClient.DefaultRequestHeaders.Add("email", creds.Email);
            httpClient.DefaultRequestHeaders.Add("apiKey", creds.ApiKey);

            // The link is concatenated directly into the query string.
            var url = OrbiterEndpoints.DeleteFileUrl + "?downloadLink=" + downloadLink;
            var response = await httpClient.DeleteAsync(url);
            if (response.IsSuccessStatusCode)
            {
                var orbiterCookie = httpHandler.CookieContainer.GetCookies(new Uri(url)).FirstOrDefault()!;

                if (creds.CookieName != orbiterCookie.Name
                    || creds.CookieValue != orbiterCookie.Value)
                {
                    SetCredentials(creds.Email, creds.ApiKey, orbiterCookie);
                }

                _logger?.WriteLine("Download link '" + downloadLink + "' is deleted successfully.");
                return true;
            }
            else if (response.StatusCode == HttpStatusCode.NotFound)
            {
                _logger?.WriteLine("Download link '" + downloadLink + "' does not exist.");
                return false;
            }
            else if (response.StatusCode == HttpStatusCode.Conflict)
            {
                _logger?.WriteLine("Download link is referenced in existing builds. Referred download links are not deletable.");
                return false;
            }
            else if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                _logger?.WriteLine("Unauthorized or Invalid API KEY. Login again.");
                return false;
            }
            else
            {
                throw new Exception("Unknown Error");
            }

        }
        catch (Exception ex)
        {
            _logger?.WriteLine(ex.Message);
            _logger?.Log("ERROR: " + ex.Message, LogLevel.Debug);
            return false;
        }
    }

    /// <summary>
    /// Writes five newline-separated fields to CredentialsFilePath: fingerprint, email, key, cookie
    /// name and cookie value, encoded by Crypto. Errors are logged and never reach the caller.
    /// </summary>
    public static void SetCredentials(string email, string apiKey, Cookie orbiterCookie)
    {
        try
        {
            // GetCredentials reads the same resource entry, so both sides use one key.
            var encKey = AssemblyUtils.GetResXFromEmbeddedResource("Orb", "SecretKey");

            // A null cookie is stored as two empty fields.
            var plainText = $"{Fingerprints.GetMachineName()}\n{email}\n{apiKey}\n{orbiterCookie?.Name ?? ""}\n{orbiterCookie?.Value ?? ""}";
            var encrypetedText = Crypto.EncryptData(encKey!, plainText);

            //For Credentials folder creation
            try
            {
                IOUtil.EnsureDirCreation(OrbiterInfo.CredentialsDir);
            }
            catch (Exception ex)
            {
                _logger?.WriteLine("Error: Creating directory at '" + OrbiterInfo.CredentialsDir + "'. " + ex.Message);
                // Rethrown to the outer catch, which logs a second, more general message.
                throw;
            }

            // Replaces any previous credential file entirely.
            File.WriteAllText(OrbiterInfo.CredentialsFilePath, encrypetedText);
        }
        catch (Exception ex)
        {
            _logger?.WriteLine("Error storing credentials. " + ex.Message);
            _logger?.Log("ERROR: Storing credentials. " + ex.Message, LogLevel.Debug);
        }
    }

    /// <summary>
    /// Returns a new OrbiterCredentials, filled from the file only when the file's first field
    /// equals creds.MachineFingerprint; otherwise its fields keep their defaults. Errors such as
    /// bad Base64 or too few fields are thrown to the caller.
    /// </summary>
    public static OrbiterCredentials GetCredentials()
    {
        var creds = new OrbiterCredentials();

        var encKey = AssemblyUtils.GetResXFromEmbeddedResource("Orb", "SecretKey");

        //check for file existence
        if (File.Exists(OrbiterInfo.CredentialsFilePath))
        {
            try
            {
                var encText = File.ReadAllText(OrbiterInfo.CredentialsFilePath);

                encText = Crypto.DecryptData(encKey, encText);

                // RemoveEmptyEntries drops empty cookie fields, so text ending in two empty cookie
                // fields after the key splits into three entries, and the cookie properties stay
                // unset.
                var textArray = encText.Split('\n', StringSplitOptions.RemoveEmptyEntries);

                if (creds.MachineFingerprint == textArray[0])
                {
                    creds.Email = textArray[1];
                    creds.ApiKey = textArray[2];

                    // Files with fewer than five non-empty fields still load the email and key.
                    if (textArray.Length >= 5)
                    {
                        creds.CookieName = textArray[3];
                        creds.CookieValue = textArray[4];
                    }
                }
            }
            catch
            {
                throw;
            }
        }
        return creds;
    }

    public bool SetProduct(OrbiterProducts prod)
    {
        // Sets the static product name that OrbiterEndpoints uses when building URLs; the method
        // always returns true.
        OrbiterEndpoints.ProductName = prod.GetEnumStr<OrbiterProducts>();
        return true;
    }

    /// <summary>
    /// Downloads the newest updater only when its version is newer than the running assembly's. It
    /// compares the server's major and minor numbers with the entry assembly's Major (Item2) and
    /// Minor (Item3).
    /// </summary>
    public async Task<bool> DownloadOrbiterLatestAsync(OrbiterBuildType obt)
    {
        var currentVersion = AssemblyUtils.GetAssemblyVersion();

        var latestVersion = await GetLatestUpdaterVersionAsync();

        if (latestVersion is null) return false;

        // A version of "3.7" yields 3 and 7, while "3" yields minor 0; a three-part "3.7.1" has
        // length 3, so minor also falls back to 0 and is read as 3.0.
        var latestSplits = (latestVersion!.Version).Split('.', StringSplitOptions.RemoveEmptyEntries);

        // A failed parse leaves the number at 0.
        var parsed1 = int.TryParse(latestSplits[0], out var latestMajorVer);
        var parsed2 = int.TryParse(latestSplits.Length == 2 ? latestSplits[1] : "0", out var latestMinorVer);


        // Running 3.7, a latest version of 2.9 or 3.7 returns false, while 3.8 or 4.0 goes on to
        // download.
        if((latestMajorVer < currentVersion.Item2) ||
            (latestMajorVer == currentVersion.Item2 && latestMinorVer <= currentVersion.Item3))
        {
            return false;
        }
        var orbiterWinExe = Path.Combine(OrbiterEndpoints.TempPath, OrbiterEndpoints.WinExeName) ?? "";
        var orbiterLiteExe = Path.Combine(OrbiterEndpoints.TempPath, OrbiterEndpoints.LiteExeName) ?? "";

        // The first prerequisite is always downloaded to the Lite path, which requires
        // PrerequisiteList to be non-empty; the product build is fetched only for WINEXE.
        if (!await DownloadFileAsync(latestVersion.PrerequisiteList[0].DownloadLink, orbiterLiteExe, showDownloadSpeed: false))
        {
            return false;
        }

        if (obt == OrbiterBuildType.WINEXE)
        {
            if (!await DownloadFileAsync(latestVersion.ProductBuild.DownloadLink, orbiterWinExe, showDownloadSpeed: false))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Makes up to five attempts spaced 3 s apart and returns null when all of them fail. A
    /// non-success status throws through EnsureSuccessStatusCode and counts as a failed attempt.
    /// </summary>
    public async Task<Build?> GetLatestUpdaterVersionAsync()
    {

        for (var retryItr = 0; retryItr < 5; retryItr++)
        {
            if (retryItr > 0)
            {
                await Task.Delay(3000);
            }
            try
            {
                using var httpClient = HttpClientUtil.CreateConfiguredHttpClient().Item1;
                var response = await httpClient.GetAsync(OrbiterEndpoints.GetLatestOrbiterVersionUrl, HttpCompletionOption.ResponseHeadersRead);

                response.EnsureSuccessStatusCode();

                var result = await response.Content.ReadAsStringAsync();

                // A body holding JSON null would still come back as null despite the
                // null-forgiving operator.
                return result.DeserializeProperly<Build>()!;
            }
            catch (Exception ex)
            {
                _logger?.Log("ERROR: " + ex.Message, LogLevel.Debug);
            }
        }
        return null;
    }

    /// <summary>
    /// Follows the same five-attempt, 3-second retry pattern, fetching the build that
    /// OrbiterEndpoints selects from these four parameters.
    /// </summary>
    public async Task<Build?> GetProductVersionAsync(
        string productName,
        string buildVersion = "",
        bool isInternal = false,
        bool latestRecommended = false)
    {

        for (var retryItr = 0; retryItr < 5; retryItr++)
        {
            if (retryItr > 0)
            {
                await Task.Delay(3000);
            }
            try
            {

                using var httpClient = HttpClientUtil.CreateConfiguredHttpClient().Item1;

                // A null URL becomes an empty string, which makes the request throw and counts as
                // a failed attempt.
                var url = OrbiterEndpoints.GetProductVersionUrl(productName, buildVersion, isInternal, latestRecommended) ?? "";
                var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);

                response.EnsureSuccessStatusCode();
                var result = await response.Content.ReadAsStringAsync();

                return result.DeserializeProperly<Build>()!;
            }
            catch (Exception ex)
            {
                _logger?.Log("ERROR: " + ex.Message, LogLevel.Debug);
            }
        }
        return null;

    }

    /// <summary>
    /// Static, so it works without an instance. It logs the interruption to the console and the
    /// debug log, then ends the process through CloseApp.
    /// </summary>
    private static void NetworkChange_NetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        _logger?.WriteLine($"\nNetwork Interrupted!!!, Please restart the process!!!");
        _logger?.Log($"Network Interrupted!!!, Please restart the process!!!", LogLevel.Debug);
        CloseApp();
    }
}
