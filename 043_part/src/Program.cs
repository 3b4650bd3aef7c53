/*
 * Runs a command-line client whose first argument picks one operation, carried out through an
 * OrbiterClient, with the outcome reported as the process exit code. Main passes Run a lowercased
 * argument list for matching words and the original list for paths, links and update values. Run
 * reads options through the shared cursor mCmdIndex, so each is recognized only right after what
 * came before it. Most operations take a named mutex to allow one instance and look for a newer
 * build; if one is found, LaunchUpdate starts it with SELF_UPDATE, and ApplyUpdate in that copy
 * stops the old process and copies itself over the old file.
 */
using System.Diagnostics;
using Orbiter.API;
using Orbiter.API.Base;
using Orbiter.API.Extensions;
using Orbiter.API.Utils;
using Orbiter.Lite.AppData;
using OrbiterServer.Utils;
using SimpleLog;

class Program
{
    /// <summary>
    /// Cursor into the argument list shared by every branch of Run: 0 is the operation word, and
    /// each recognized value or option moves it forward, so options are read only in the order each
    /// branch checks them.
    /// </summary>
    static int mCmdIndex = 0;
    static ILogger _logger;
    /// <summary>
    /// Held in a static field so the named mutex taken in Run stays reachable, and so owned, until
    /// the process exits.
    /// </summary>
    static Mutex _instanceMutex;

    static void Main(string[] args)
    {
        List<string> actualArgs;
        // Without a log nothing else can report, so a failure here prints to the console and ends
        // the process with exit code 10.
        try
        {
            _logger = SimpleLog.Log.Initialize(SharedData.It.LogFilename, LogLevel.Information);
            _logger.Log($"App execution started with arguments: '{String.Join(", ", args)}'", LogLevel.Information);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Error: Creating directory at '{SharedData.It.LogFilename}'. {ex.Message}");
            Environment.Exit(10);
        }
        List<string> argList;
        // Operations and option flags are matched against a lowercased copy, while actualArgs
        // keeps the original case for values such as paths, download links, and the process ID and
        // path read by ApplyUpdate.
        if (args.Length != 0)
        {
            argList = args.Select(x => x.ToLower()).ToList();
        }
        else
        {
            argList = new List<string>();
        }
        actualArgs = args.ToList();
        // Blocks until Run finishes; in practice Run ends the process through Environment.Exit, so
        // its result is discarded.
        _ = Run(argList, actualArgs).Result;
    }

    /// <summary>
    /// Called after DownloadOrbiterLatestAsync reports a newer build, expected at TempPath. That
    /// copy is started as SELF_UPDATE &lt;this process ID&gt; "&lt;this exe path&gt;", which Run
    /// routes to ApplyUpdate, and this process exits with code 1 without running the requested
    /// command.
    /// </summary>
    static void LaunchUpdate()
    {
        var tmpExePath = Path.Combine(OrbiterEndpoints.TempPath, OrbiterEndpoints.LiteExeName);

        var currentExe = Process.GetCurrentProcess();
        var destPath = System.Reflection.Assembly.GetEntryAssembly().Location;
        var args = $"SELF_UPDATE {currentExe.Id} \"{destPath}\"";

        Process.Start(tmpExePath, args);
        Environment.Exit(1);
        return;
    }

    /// <summary>
    /// Runs inside the copy started by LaunchUpdate; args is the original-case list, so args[1] is
    /// the old process ID and args[2] the path to overwrite.
    /// </summary>
    static void ApplyUpdate(List<string> args)
    {
        if (args.Count < 3)
        {
            Console.WriteLine("Usage: Orbiter.Lite.exe SELF_UPDATE <Process ID> <EXE Path>");
            Environment.Exit(4);
        }

        int processId;
        // A value that does not parse leaves processId at 0.
        int.TryParse(args.Skip(1).FirstOrDefault(), out processId);
        Process? process;
        // Up to ten tries, 100 ms apart, to stop the old process before its file is replaced.
        // GetProcessById throws once the process is gone, and the empty catch then skips the
        // sleep, so the remaining tries pass quickly.
        for (int i = 0; i < 10; i++)
        {
            try
            {
                process = Process.GetProcessById(processId);
                if (process != null && !process.HasExited)
                {
                    process.Kill();
                }
                Thread.Sleep(100);
            }
            catch
            {

            }
        }

        // The source is this running copy's own file. File.Copy overwrites the old path, and an
        // error from it is not caught here.
        var srcPath = System.Reflection.Assembly.GetEntryAssembly()?.Location ?? "";
        var destPath = args.Skip(2).First();

        File.Copy(srcPath, destPath, true);
    }

    /// <summary>
    /// Other copies of this tool. Under Mono they are named after the runtime, not the tool, so
    /// there they are found among the processes Mono runs, by the program file their command line runs.
    /// </summary>
    static IEnumerable<Process> ProcessesOfThisProgram(Process currentProcess)
    {
        // Type.GetType("Mono.Runtime") finds a type only under Mono; elsewhere processes are
        // matched by process name, a list that includes the current process.
        if (Type.GetType("Mono.Runtime") == null)
            return Process.GetProcessesByName(currentProcess.ProcessName);
        var exeName = Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly().Location);
        // The filter is lazy, so /proc is read only when the caller enumerates the result, inside
        // the caller's error handling.
        return Process.GetProcesses().Where(p =>
        {
            try
            {
                // /proc/<id>/cmdline holds the arguments separated by NUL characters. For example
                // mono, --debug, /opt/app/Orbiter.Lite.exe, download matches when this program's
                // file is Orbiter.Lite.exe: the first entry's name starts with mono, and the first
                // later entry not starting with '-' names the same file. Unreadable entries count
                // as no match.
                var cmdline = File.ReadAllText($"/proc/{p.Id}/cmdline").Split('\0');
                return Path.GetFileName(cmdline[0]).StartsWith("mono") && Path.GetFileName(cmdline.Skip(1).FirstOrDefault(a => !a.StartsWith("-"))) == exeName;
            }
            catch { return false; }
        });
    }

    /// <summary>
    /// Keeps fileName inside the download folder by resolving both paths in full. With downloadPath
    /// "/data/dl", "a/b.zip" resolves to "/data/dl/a/b.zip" and passes, while "../x.exe" resolves
    /// to "/data/x.exe" and throws.
    /// </summary>
    private static string GetDownloadFilePath(string downloadPath, string fileName)
    {
        var basePath = Path.GetFullPath(string.IsNullOrEmpty(downloadPath) ? "." : downloadPath);
        // The trailing separator keeps a sibling folder from passing: "../dl2/x" resolves to
        // "/data/dl2/x", which starts with "/data/dl" but not with "/data/dl/".
        var prefix = Path.EndsInDirectorySeparator(basePath) ? basePath : basePath + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
        if (!fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException($"Invalid file name '{fileName}'.");
        }
        // The returned path is the unresolved combination, so it stays relative when downloadPath
        // is relative.
        return Path.Combine(downloadPath, fileName);
    }

    static async Task<bool> Run(List<string> args, List<string> actualArgs)
    {
        // No operation word: print usage and exit with code 4.
        if (args.Count == 0)
        {
            _logger.WriteLine("Sample usage: Orbiter.Lite.exe download <product-name> [--internal]");
            Environment.Exit(4);
            return false;
        }

        // The word is parsed into a nullable enum; an unknown word yields no value, which differs
        // from every operation below, so it still goes through the cleanup, mutex and self-update
        // steps before the final else reports it.
        var operation = args[mCmdIndex].ToEnumType<OrbiterOperations>(true);
        // TempPath is cleared for every other operation and kept for SELF_UPDATE, because that run
        // is the copy LaunchUpdate started from there.
        if (operation != OrbiterOperations.SelfUpdate)
        {
            if (Directory.Exists(OrbiterEndpoints.TempPath))
            {
                Directory.Delete(OrbiterEndpoints.TempPath, true);
            }
        }
    
        var (appName, appMajorVersion, appMinorVersion, appBuild) = AssemblyUtils.GetAssemblyVersion();
        bool createdNew;
        // The mutex is named after the assembly, so createdNew is false when another instance
        // holds it. Kill and SELF_UPDATE are let through because they run alongside the instance
        // they stop; every other operation exits with code 3.
        _instanceMutex = new Mutex(true, appName, out createdNew);

        if (!createdNew
            && operation != OrbiterOperations.Kill
            && operation != OrbiterOperations.SelfUpdate)
        {
            _logger.WriteLine($"An instance of '{appName}' is already running!");
            Environment.Exit(3);
        }

        OrbiterProducts? product = null;
        var orbiterClient = new OrbiterClient();
        // When a newer build is downloaded here, LaunchUpdate ends this process, so the requested
        // command does not run in it.
        if (operation != OrbiterOperations.Version
            && operation != OrbiterOperations.Kill
            && operation != OrbiterOperations.SelfUpdate)
        {
            if (await orbiterClient.DownloadOrbiterLatestAsync(OrbiterBuildType.EXE))
                LaunchUpdate();
        }

        if (operation == OrbiterOperations.Version)
        {
            _logger.WriteLine("[Orbiter.Lite]");
            // Only the major and minor parts of the assembly version are shown.
            _logger.WriteLine($"Version: {appMajorVersion}.{appMinorVersion}");
            _logger.WriteLine($"Server: {OrbiterEndpoints.Host}");
        }
        else if (operation == OrbiterOperations.SelfUpdate)
        {
            ApplyUpdate(actualArgs);
        }
        else if (operation == OrbiterOperations.Ping)
        {
            if (orbiterClient.Ping(OrbiterEndpoints.PingUrl))
            {
                _logger.WriteLine($"Ping successful!");
                Environment.Exit(0);
            }
            else
            {
                _logger.WriteLine($"Ping Failed!");
                Environment.Exit(4);
            }
        }
        else if (operation == OrbiterOperations.ApiKeyLogin)
        {
            // Success falls through to the exit with code 0 at the end of Run; failure exits with
            // 4.
            if (await orbiterClient.LoginWithApiKeyAsync())
            {
                _logger.WriteLine($"Logged in successfully!");
            }
            else
            {
                _logger.WriteLine($"Unauthorized: Email/ApiKey is invalid!");
                Environment.Exit(4);
            }
        }
        else if (operation == OrbiterOperations.AuthPing)
        {
            if (await orbiterClient.AuthPingAsync())
            {
                _logger.WriteLine($"Auth Ping successful!");
                Environment.Exit(0);
            }
            else
            {
                _logger.WriteLine($"Auth Ping Failed!");
                // Exit code 2 is also what upload, update and delete use when their AuthPingAsync
                // check fails.
                Environment.Exit(2);
            }
        }
        else if (operation == OrbiterOperations.Check)
        {
            // args[1] must name the product; the option after it is read from one position only,
            // so at most one of --latestRecommended and --internal takes effect.
            if (args.Count < 2)
            {
                _logger.WriteLine($"Usage: Orbiter.Lite.exe check <product-name> [--internal]");
                Environment.Exit(6);
            }

            product = args[++mCmdIndex].ToEnumType<OrbiterProducts>(true);
            if (!product.HasValue)
            {
                _logger.WriteLine($"Invalid product '{args[mCmdIndex]}'. Supported products: 'fennoza', 'flux', 'fluxSDK', 'rightAngle', 'vulcan'");
                Environment.Exit(8);
            }

            orbiterClient.SetProduct(product.Value);
            // productName is the lowercased word as typed, which is what GetProductVersionAsync
            // receives.
            var productName = args[mCmdIndex];
            var isRecommended = (mCmdIndex + 1) < args.Count && args[mCmdIndex + 1].ToLower().Equals("--latestrecommended");
            var internalBuild = (mCmdIndex + 1) < args.Count && args[mCmdIndex + 1].ToLower().Equals("--internal");
            mCmdIndex++;

            // A null build ends with exit code 5.
            var build = await orbiterClient.GetProductVersionAsync(productName, "", internalBuild, isRecommended);
            if (build == null)
            {
                Environment.Exit(5);
            }

            // Output is the version, then a [FILES] section with one "name -- size" line for the
            // release note, each prerequisite and the product build, in the same order download
            // fetches them.
            _logger.WriteLine(build.Version);
            _logger.WriteLine($"[FILES]");

            if (!string.IsNullOrEmpty(build.ReleaseNote.Filename))
            {
                var fileSize = await orbiterClient.GetFileSizeAsync(build.ReleaseNote.DownloadLink);
                _logger.WriteLine($"{build.ReleaseNote.Filename} -- {fileSize}");
            }
            foreach (var filePath in build.PrerequisiteList)
            {
                if (!string.IsNullOrEmpty(filePath.Filename))
                {
                    var fileSize = await orbiterClient.GetFileSizeAsync(filePath.DownloadLink);
                    _logger.WriteLine($"{filePath.Filename} -- {fileSize}");
                }
            }
            if (!string.IsNullOrEmpty(build.ProductBuild.Filename))
            {
                var fileSize = await orbiterClient.GetFileSizeAsync(build.ProductBuild.DownloadLink);
                _logger.WriteLine($"{build.ProductBuild.Filename} -- {fileSize}");
            }
        }
        else if (operation == OrbiterOperations.Kill)
        {
            // Other instances are asked to close their main window and killed if still running
            // after 100 ms. The single try wraps the whole loop, so the first error, including one
            // while enumerating processes, ends it and leaves the rest running.
            try
            {
                var currentProcess = Process.GetCurrentProcess();
                foreach (var otherProcess in ProcessesOfThisProgram(currentProcess))
                {
                    if (otherProcess != null && !otherProcess.HasExited && otherProcess.Id != currentProcess.Id)
                    {
                        otherProcess.CloseMainWindow();
                        if (!otherProcess.WaitForExit(100))
                        {
                            otherProcess.Kill();
                        }
                    }
                }
            }
            catch
            {

            }
        }
        else if (operation == OrbiterOperations.Download)
        {
            // Options must follow the product in this order: one of --internal or
            // --latestRecommended, then --outputPath with its folder, then --downloadSpeed; each
            // is checked only at the cursor's next position.
            if (args.Count < 2)
            {
                _logger.WriteLine($"Usage: Orbiter.Lite.exe download <product-name> [--internal] [--outputPath <output-path-dir>] [--downloadSpeed]");
                Environment.Exit(6);
            }

            product = args[++mCmdIndex].ToEnumType<OrbiterProducts>(true);
            if (!product.HasValue)
            {
                _logger.WriteLine($"Invalid product '{args[mCmdIndex]}'. Supported products: 'fennoza', 'flux', 'fluxSDK', 'rightAngle', 'vulcan'");
                Environment.Exit(8);
            }

            orbiterClient.SetProduct(product.Value);
            var productName = args[mCmdIndex];
            var isRecommended = (mCmdIndex + 1) < args.Count && args[mCmdIndex + 1].Equals("--latestrecommended");
            var internalBuild = (mCmdIndex + 1) < args.Count && args[mCmdIndex + 1].Equals("--internal");
            Build? build = null;
            // Runs once, so the delay never applies. If the lookup throws, the error is logged
            // and the process exits with 10.
            for (int i = 0; i < 1; i++)
            {
                if (i > 0)
                    await Task.Delay(3000);

                try
                {
                    build = await orbiterClient.GetProductVersionAsync(productName, isInternal: internalBuild, latestRecommended: isRecommended);
                    if (build == null)
                    {
                        Environment.Exit(5);
                    }
                    break;
                }
                catch (Exception ex)
                {
                    _logger.Log($"Error: Getting build. {ex.Message}");
                    Environment.Exit(10);
                }
            }

            // Steps past the build flag, if one was given, so --outputPath is looked for right
            // after it.
            if (internalBuild || isRecommended)
            {
                mCmdIndex++;
            }

            var createFolder = (mCmdIndex + 1) < args.Count && args[mCmdIndex + 1].EqualsLCI("--outputPath");
            var downloadPath = OrbiterEndpoints.DownloadsPath;
            if (createFolder)
            {
                // The cursor now rests on --outputPath; its folder must follow.
                mCmdIndex++;
                if (mCmdIndex + 1 >= args.Count)
                {
                    _logger.WriteLine($"Provide valid path for --outputPath");
                    Environment.Exit(6);
                }
                else
                {
                    // The folder comes from actualArgs to keep its case. If it cannot be created
                    // the error is logged and rethrown, so it leaves Run uncaught, unlike the
                    // download errors below that exit with 10.
                    var directory = actualArgs[mCmdIndex + 1];
                    try
                    {
                        IOUtil.EnsureDirCreation(directory);
                    }
                    catch (Exception ex)
                    {
                        _logger.Log($"Error: Creating directory at '{directory}'. {ex.Message}");
                        throw;
                    }

                    downloadPath = actualArgs[++mCmdIndex];
                }
            }

            // --downloadSpeed is read just after the last option consumed and applies to every
            // download.
            var showSpeed = (mCmdIndex + 1) < args.Count && args[mCmdIndex + 1].EqualsLCI("--downloadSpeed");
            // Each file lands in downloadPath under its build file name; a name resolving outside
            // that folder, or a download that reports failure, throws IOException.
            async Task Fetch(Product file)
            {
                if (!await orbiterClient.DownloadFileAsync(file.DownloadLink, GetDownloadFilePath(downloadPath, file.Filename), showSpeed))
                    throw new IOException($"'{file.Filename}' could not be downloaded.");
            }

            // The first failure stops the remaining downloads and exits with code 10; files
            // already fetched stay where they are.
            try
            {
                if (!string.IsNullOrEmpty(build?.ReleaseNote?.Filename))
                {
                    await Fetch(build.ReleaseNote);
                }
                // Every prerequisite is downloaded, as check lists all of them.
                foreach (var prerequisite in build?.PrerequisiteList ?? [])
                {
                    if (!string.IsNullOrEmpty(prerequisite.Filename))
                    {
                        await Fetch(prerequisite);
                    }
                }
                if (!string.IsNullOrEmpty(build?.ProductBuild?.Filename))
                {
                    await Fetch(build.ProductBuild);
                }
            }
            catch (Exception ex)
            {
                _logger.Log($"Error: Downloading files. {ex.Message}");
                Environment.Exit(10);
                return false;
            }
        }
        else if (operation == OrbiterOperations.Upload)
        {
            // Upload needs a successful authentication check first, else it exits with 2.
            if (await orbiterClient.AuthPingAsync())
            {
                if (args.Count < 2)
                {
                    _logger.WriteLine($"Usage: Orbiter.Lite.exe upload <product-name> [--file <filePath> [--overwrite]] [--build <jsonPath>] [--generateBuildTemplate]");
                    Environment.Exit(6);
                }

                product = args[++mCmdIndex].ToEnumType<OrbiterProducts>(true);
                if (!product.HasValue)
                {
                    _logger.WriteLine($"Invalid product '{args[mCmdIndex]}'. Supported products: 'fennoza', 'flux', 'fluxSDK', 'rightAngle', 'vulcan'");
                    Environment.Exit(8);
                }

                orbiterClient.SetProduct(product.Value);
                var productName = args[mCmdIndex];

                // Writes "<product>_template.json" in the working folder and exits 0. With a
                // version after the flag, the server's build for it is the base; when none is
                // found or its Version differs, an empty Build is used. LastUpdatedByUser is set
                // from GetCredentials either way.
                if ((mCmdIndex + 1) < args.Count && args[mCmdIndex + 1].EqualsCI("--generateBuildTemplate"))
                {
                    mCmdIndex++;
                    var googleCred = OrbiterClient.GetCredentials();
                    var productVersion = mCmdIndex + 1 < args.Count ? args[mCmdIndex + 1] : "";
                    Build? build = null;
                    if (!String.IsNullOrEmpty(productVersion))
                    {
                        mCmdIndex++;
                        build = await orbiterClient.GetProductVersionAsync(productName, productVersion);
                    }
                    if (build is null || build.Version != productVersion)
                    {
                        build = new Build();
                    }
                    build.LastUpdatedByUser = googleCred.Email;
                    var buildJson = build.SerializeProperly();

                    string buildFilename = $"{productName}_template.json";
                    File.WriteAllText(buildFilename, buildJson);

                    _logger.WriteLine($"Build template generated at {Path.GetFullPath(buildFilename)}");
                    Environment.Exit(0);
                }

                // Exactly one of --file or --build must follow the product, then a path from
                // actualArgs naming an existing file. A missing path becomes an empty string,
                // which fails the File.Exists check and ends with exit code 6.
                bool fileOption = (mCmdIndex + 1) < args.Count && args[mCmdIndex + 1].Equals("--file");
                bool buildOption = (mCmdIndex + 1) < args.Count && args[mCmdIndex + 1].Equals("--build");
                if (fileOption || buildOption)
                {
                    mCmdIndex++;
                }
                else
                {
                    _logger.WriteLine($"Usage: Orbiter.Lite.exe upload {productName} [--file <filePath>] [--build <jsonPath>]");
                    Environment.Exit(6);
                }
                var filePath = (mCmdIndex + 1) < args.Count ? actualArgs[++mCmdIndex] : "";
                if (fileOption && !File.Exists(filePath))
                {
                    _logger.WriteLine("<filePath> expected");
                    _logger.WriteLine($"Usage: Orbiter.Lite.exe upload {productName} --file <filePath>");
                    Environment.Exit(6);
                }
                else if (buildOption && !File.Exists(filePath))
                {
                    _logger.WriteLine("<JsonFilePath> expected");
                    _logger.WriteLine($"Usage: Orbiter.Lite.exe upload {productName} --build <JsonFilePath>");
                    Environment.Exit(6);
                }

                // --overwrite counts only after a --file path and is compared with the
                // original-case argument, so it must be written in lowercase.
                var overwrite = fileOption && (mCmdIndex + 1) < args.Count && actualArgs[++mCmdIndex].Equals("--overwrite");
                // The first argument tells UploadAsync whether filePath is a build JSON or a file;
                // failure exits with 4.
                if (await orbiterClient.UploadAsync(buildOption, filePath, overwrite))
                {

                }
                else
                {
                    Environment.Exit(4);
                }
            }
            else
            {
                Environment.Exit(2);
            }
        }
        else if (operation == OrbiterOperations.Update)
        {
            if (await orbiterClient.AuthPingAsync())
            {
                if (args.Count < 2)
                {
                    _logger.WriteLine($"Usage: Orbiter.Lite.exe update <product-name> --makeRecommended <version> [--internal]");
                    Environment.Exit(6);
                }

                product = args[++mCmdIndex].ToEnumType<OrbiterProducts>(true);
                if (!product.HasValue)
                {
                    _logger.WriteLine($"Invalid product '{args[mCmdIndex]}'. Supported products: 'fennoza', 'flux', 'fluxSDK', 'rightAngle', 'vulcan'");
                    Environment.Exit(8);
                }

                orbiterClient.SetProduct(product.Value);
                var productName = args[mCmdIndex];

                // The ++ inside the condition moves the cursor onto the word after the product
                // whether or not it is --makeRecommended; any other word ends with usage and exit
                // code 6.
                if (!((mCmdIndex + 1) < args.Count && args[++mCmdIndex].EqualsCI("--makeRecommended")))
                {
                    _logger.WriteLine($"Usage: Orbiter.Lite.exe update {productName} --makeRecommended <version> [--internal]");
                    Environment.Exit(6);
                }
                var productVersion = (mCmdIndex + 1) < args.Count ? args[++mCmdIndex] : "";
                if(String.IsNullOrEmpty(productVersion))
                {
                    _logger.WriteLine($"Usage: Orbiter.Lite.exe update {productName} --makeRecommended <version> [--internal]");
                    Environment.Exit(6);
                }
                // Quote characters at either end are removed, so a version typed with its quotes,
                // as "2.1", becomes 2.1.
                productVersion = productVersion.Trim('"');

                // --internal is optional and only read right after the version.
                var internalBuild = (mCmdIndex + 1) < args.Count && args[++mCmdIndex].EqualsCI("--internal");
                if (await orbiterClient.MakeRecommendedBuildAsync(productVersion, internalBuild))
                {

                }
                else
                {
                    Environment.Exit(4);
                }
            }
            else
            {
                Environment.Exit(2);
            }
        }
        else if (operation == OrbiterOperations.Delete)
        {
            if (await orbiterClient.AuthPingAsync())
            {
                if (args.Count < 2)
                {
                    _logger.WriteLine($"Usage: Orbiter.Lite.exe delete <product-name> [--downloadLink <downloadLink>] [<version>]");
                    Environment.Exit(6);
                }

                product = args[++mCmdIndex].ToEnumType<OrbiterProducts>(true);
                if (!product.HasValue)
                {
                    _logger.WriteLine($"Invalid product '{args[mCmdIndex]}'. Supported products: 'fennoza', 'flux', 'fluxSDK', 'rightAngle', 'vulcan'");
                    Environment.Exit(8);
                }

                orbiterClient.SetProduct(product.Value);
                var productName = args[mCmdIndex];

                // Two forms: --downloadLink <link> deletes one file by its link, taken from
                // actualArgs to keep its case; otherwise the next argument is a version passed to
                // DeleteBuildAsync. Quotes at either end are removed in both forms.
                if ((mCmdIndex + 1) < args.Count && args[mCmdIndex + 1].EqualsCI("--downloadLink"))
                {
                    mCmdIndex++;
                    var downloadLink = (mCmdIndex + 1) < args.Count ? actualArgs[++mCmdIndex] : "";
                    if (String.IsNullOrEmpty(downloadLink))
                    {
                        _logger.WriteLine($"Usage: Orbiter.Lite.exe delete {productName} --downloadLink <downloadLink>");
                        Environment.Exit(6);
                    }
                    downloadLink = downloadLink.Trim('"');
                    if (await orbiterClient.DeleteFileAsync(downloadLink))
                    {

                    }
                    else
                    {
                        Environment.Exit(4);
                    }
                }
                else
                {
                    var productVersion = (mCmdIndex + 1) < args.Count ? args[++mCmdIndex] : "";
                    if (String.IsNullOrEmpty(productVersion))
                    {
                        _logger.WriteLine($"Usage: Orbiter.Lite.exe delete {productName} <version>");
                        Environment.Exit(6);
                    }
                    productVersion = productVersion.Trim('"');
                    if (await orbiterClient.DeleteBuildAsync(productVersion))
                    {

                    }
                    else
                    {
                        Environment.Exit(4);
                    }
                }
            }
            else
            {
                Environment.Exit(2);
            }
        }
        else
        {
            // Reached for unknown operation words; the word is shown lowercased, and the exit code
            // is 9.
            _logger.WriteLine($"Invalid action '{args[mCmdIndex]}'. Supported actions: 'version', 'ping', 'check', 'download', 'upload', 'update', 'delete', 'apikey_login', 'auth_ping'");
            Environment.Exit(9);
            return true;
        }

        // Successful branches end here with exit code 0; Environment.Exit does not return, so Main
        // never sees the return value.
        Environment.Exit(0);
        return true;
    }
}
