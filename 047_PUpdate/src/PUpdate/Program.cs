/*
 * Runs as a command-line or windowed updater that picks one of four modes from its switches:
 * building a packing list from an installer script's [Files] section, packing changed files into a
 * zip update package, listing the modules in the embedded packing list, or extracting a package
 * into the install folders. Main first fills AppDirs from environment variables or -Key=Value
 * arguments. It then either calls Run directly when silent, or starts the WPF App, whose startup
 * calls Run. Folder keys such as {app} in packing-list lines and zip entry names are expanded
 * through AppDirs. Messages collects errors and listings, and ExitCode is shared by every step and
 * decides whether a follow-up program is launched.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;

namespace PUpdate;

internal static class Program
{
  #region Logic to support both command line or window messages

  /// <summary>
  /// Left null in silent mode; SetMaximum and Step calls in the worker methods go through the
  /// extension helpers near the end of the class, which do nothing on null, so the same paths run
  /// with or without a window.
  /// </summary>
  private static UI.Progress? Progress;

  /// <summary>
  /// The app folder is set to the parent of the location variable's folder, and only when that
  /// folder holds the expected executable. An unwritable location forces silent mode, so Run is
  /// called directly without a window. The finally block shows collected messages when not silent,
  /// with an error icon when ExitCode is negative.
  /// </summary>
  [STAThread]
  private static int Main(string[] args)
  {
    try
    {
      // CheckArgs removes each switch it matches, so later ArgsList holds only the mode's operands
      // and -Key=Value pairs.
      ArgsList.AddRange(args);
      Silent = CheckArgs("-Silent");
      var location = GetVar("FennozaLocation");
      if (location.IsDir() && Path.Combine(location, "Dradetor.exe").IsFile())
      {
        AppDirs["{app}"] = Path.GetDirectoryName(location)!;
        if (!location.IsDirWriteable())
        {
          Silent = true;
        }
      }
      var mcam = GetVar("MCAMLocation");
      if (mcam.IsDir())
      {
        AppDirs["{#mcam}"] = mcam;
      }
      // In windowed mode App's startup calls Run, and app.Run blocks until the main window closes.
      if (Silent)
      {
        Run(args);
      }
      else
      {
        var app = new App();
        app.InitializeComponent();
        app.ShutdownMode = ShutdownMode.OnMainWindowClose;
        app.Run();
      }
      return ExitCode;
    }
    catch (Exception ex)
    {
      Console.Error.WriteLine(ex.Message); // Queued to display
      _ = Messages.Append(ex.Message);
      return ExitCode = -1;
    }
    finally
    {
      if (!Silent && Messages.Length > 0)
      {
        _ = MessageBox.Show(Messages.ToString(), "Fennoza Update", MessageBoxButton.OK,
          ExitCode < 0 ? MessageBoxImage.Error : MessageBoxImage.Information);
      }
      // In windowed mode Run only closes the progress window, so the entry app is started here
      // after the window loop ends.
      if (ExitCode == 0 && !EntryApp.IsBlank())
      {
        _ = Process.Start(EntryApp, EntryAppArgs);
      }
    }
  }
  /// <summary>
  /// Program to start after a successful update, with its arguments; they are only read from
  /// variables in the -ApplyUpdates mode.
  /// </summary>
  private static string EntryApp = "";
  private static string EntryAppArgs = "";
  /// <summary>
  /// Collects error and listing text for the closing message box.
  /// </summary>
  private static readonly StringBuilder Messages = new();

  #endregion Logic to support both command line or window messages

  #region Logic driven by the Startup Task invoking PUpdate.exe

  /// <summary>
  /// Switches are tested in a fixed order and the first match returns, so if several are given only
  /// the earliest in that order runs. With a window the finally block closes it; without one it
  /// starts the entry app on a zero exit code and ends the process with ExitCode.
  /// </summary>
  internal static void Run(string[] args)
  {
    if (!Silent)
    {
      Progress = UI.Progress.Run("Updating Fennoza...");
    }
    try
    {
      if (CheckArgs("-CreatePackingList"))
      {
        _ = CreatePackingList(ArgsList);
        return;
      }
      if (CheckArgs("-PackUpdates"))
      {
        Progress?.SetTitle("Createing Update Package...");
        Console.WriteLine(PackUpdates(ArgsList) ?? "");
        return;
      }
      if (CheckArgs("-ListPackages"))
      {
        Progress?.SetTitle("Createing Package List...");
        foreach (var (pkg, ver) in GetPackageNames())
        {
          var msg = $"{pkg}={ver}";
          Messages.AppendLine(msg);
          Console.WriteLine(msg);
        }
        return;
      }
      if (CheckArgs("-ApplyUpdates"))
      {
        // Stops running apps before files are overwritten. Exec stores the child's exit code in
        // ExitCode, and ApplyUpdates only writes ExitCode on failure, so a nonzero result here
        // also stops the entry app from being launched.
        _ = Program.Exec(Program.ExpandPath("{app}\\Bin\\PServer.exe"), "-KillAllApps");
        EntryApp = GetVar("EntryApp");
        if (!EntryApp.IsBlank())
        {
          EntryAppArgs = GetVar("EntryAppArgs");
        }
        // The path is first resolved through any SUBST drive mapping; when it names an existing
        // file its extension is changed to .exe, so the relaunch targets the executable beside the
        // assembly file.
        var exe_path = GetFullPath(Assembly.GetExecutingAssembly().Location);
        if (exe_path.IsFile())
        {
          exe_path = Path.ChangeExtension(exe_path, ".exe");
        }
        // We must extract as an exe file to have administrator priviledges.
        _ = AppDirs.TryGetValue("{app}", out var app_dir);
        // An unwritable app folder triggers an elevated relaunch with the same operands plus every
        // collected variable as -Key=Value. Exec waits for the child and copies its exit code, and
        // this process then exits with that code.
        if (!app_dir!.IsDirWriteable())
        {
          // CheckArgs removed the switch, so it is put back for the child.
          ArgsList.Insert(0, "-ApplyUpdates");
          foreach (var envVar in EnvVars) // Rebuild args
          {
            ArgsList.Add($"-{envVar.Key}={envVar.Value}");
          }
          // QuoteArg escapes each argument so the child parses back the same list.
          string run_args = string.Join(" ", ArgsList.Select(QuoteArg));
          _ = Exec(exe_path, run_args, false, true);
          Environment.Exit(ExitCode);
          return;
        }
        _ = ApplyUpdates(ArgsList);
      }
    }
    finally
    {
      if (Progress != null)
      {
        Progress.Dispose();
      }
      else
      {
        if (ExitCode == 0 && !EntryApp.IsBlank())
        {
          _ = Process.Start(EntryApp, EntryAppArgs);
        }
        Environment.Exit(ExitCode);
      }
    }
  }

  /// <summary>
  /// Extracts each file entry of the zip named by the first remaining argument into the folder its
  /// {key} prefix maps to. Entry names not starting with a brace expand to an empty path and are
  /// skipped, so the Manifest.txt and PUpdate.txt entries written by PackUpdates are not extracted.
  /// Returns false when the file is missing, the window is closed, or an exception occurs; only the
  /// exception case records a message and sets ExitCode to -1.
  /// </summary>
  private static bool ApplyUpdates(List<string> argsList)
  {
    _ = AppDirs.TryGetValue("{app}", out var app_dir);
    var fileName = argsList.FirstOrDefault();
    if (!fileName.IsFile())
    {
      return false;
    }
    try
    {
      var dir = "";
      using var fileStream = File.OpenRead(fileName!);
      using var archive = new ZipArchive(fileStream, ZipArchiveMode.Read);
      Progress.SetMaximum(archive.Entries.Count);
      foreach (var entry in archive.Entries)
      {
        if (Progress.IsClosed())
        { // User canceled the operation
          return false;
        }
        Progress.Step(entry.Name);
        // Zero-length names ending in a backslash are folder entries; folders are created from
        // file paths instead.
        if (entry.Length == 0 && entry.FullName.EndsWith(@"\"))
        {
          continue;
        }
        string dest_path = entry.FullName.ExpandPath();
        // Entries whose resolved path leaves their key's folder, for example through "..", are
        // skipped.
        if (dest_path.IsBlank() || !IsUnderFolderKey(entry.FullName, dest_path))
        {
          continue;
        }
        string dest_dir = Path.GetDirectoryName(dest_path)!;
        // CreateDirectory is called only when the target folder differs from the previous entry's.
        if (dest_dir != dir)
        {
          _ = Directory.CreateDirectory(dest_dir);
          dir = dest_dir;
        }
        using var source = entry.Open();
        using var stream = new MemoryStream();
        // The entry length doubles as the copy buffer size; a zero buffer size is rejected, so
        // empty entries skip the copy and become empty files.
        if (entry.Length > 0)
        {
          source.CopyTo(stream, (int)entry.Length);
        }
        File.WriteAllBytes(dest_path, [.. stream.ToArray()]);
      }
      return true;
    }
    catch (Exception ex)
    {
      _ = Messages.AppendLine(ex.Message);
      ExitCode = -1;
    }
    return false;
  }

  #endregion Logic driven by the Startup Task invoking PUpdate.exe

  #region Logic driven by setup

  /// <summary>
  /// Builds the packing list from an installer script by scanning the lines after [Files] up to the
  /// next section. Destination paths are grouped under modules named by ';Module=Version' comment
  /// lines, and each group is written as a 'Module=Version' line, its sorted unique paths and a
  /// blank line, after a leading ';Version=1'. A group is only written when a later separator or
  /// [END] comment closes it, so files after the last such comment are left out.
  /// </summary>
  private static bool CreatePackingList(List<string> args)
  {
    var package_path = args.FirstOrDefault();
    if (!package_path.IsFile())
    {
      return false;
    }
    var manifest = File.ReadAllLines(package_path!);
    // With no [Files] line the index is -1 and scanning starts at the first line.
    var files_section = manifest.IndexOfIC("[Files]");
    // Versions recorded in the embedded packing list act as minimums for the versions detected
    // now; GetVersion writes its choice back into this dictionary.
    var modules = GetPackageNames().ToDictionary(x => x.Name, x => x.Version, StringComparer.OrdinalIgnoreCase);
    var lines = new List<string> { ";Version=1" };
    var hash = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    string? version = null;
    string? strVersion = null;
    string? module = null;
    // Record files (recurse subdirectories is in destDir)
    void AddFiles(string src, string dest, bool recurse)
    {
      // With recursion, a source C:\src\*.dll matches C:\src\sub\a.dll; the part after the source
      // folder gives the entry {dest}\sub\a.dll.
      string srcDir = Path.GetDirectoryName(src)!;
      string fileName = Path.GetFileName(src);
      var opt = recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
      foreach (var filePath in Directory.GetFiles(srcDir, fileName, opt))
      {
        string subName = filePath[(srcDir.Length + 1)..];
        _ = hash.Add($@"{dest}\{subName}");
        UpdateVersion(subName, filePath);
      }
    }
    // Fixes the module version once per group, from the first file whose name starts the version
    // spec. A spec starting with '$' first tries another module's recorded version, so '$Core'
    // takes Core's. Otherwise the text after the name and one separator becomes GetVersion's
    // arguments: spec 'app.exe -v' with name 'app.exe' gives '-v'.
    void UpdateVersion(string name, string src)
    {
      if (version != null || strVersion.IsBlank())
      {
        return;
      }
      // Find version for module, or support special syntax: strVersion = name=app.exe | doc.pdf
      if (strVersion!.StartsWith(name, StringComparison.OrdinalIgnoreCase) || strVersion[0] == '$')
      {
        if (strVersion[0] == '$' && modules.TryGetValue(strVersion.TrimStart('$'), out version))
        {
          return;
        }
        string? args = strVersion.Length > name.Length ? strVersion[(name.Length + 1)..] : "";
        version = GetVersion(src, args!, module!, modules);
      }
    }
    Progress.SetMaximum(manifest.Length / 2);
    for (var i = files_section + 1; i < manifest.Length; i++)
    {
      Progress.Step();
      var line = manifest[i].Trim();
      if (line.IsBlank())
      {
        continue;
      }
      if (line[0] == '[')
      {
        break;
      }
      // The test covers the whole line, so lines with a {data} or {tmp} destination are left out,
      // and so is any separator comment mentioning them.
      if (line.ContainsIC("data}") || line.ContainsIC("tmp}"))
      {
        continue;
      }
      if (line[0] == ';') // Comment line as module seperator
      {
        // ';Core=1.2' flushes the current group if it has files and starts module Core with spec
        // '1.2'. A comment holding [END] but no '=' only flushes, and any other comment without
        // '=' is ignored.
        var parms = line.Split('=');
        if (hash.Count > 0) // Don't add if no files
        {
          if (parms.Length >= 2 || line.Contains("[END]"))
          {
            lines.Add(module + "=" + version);
            lines.AddRange(hash.OrderBy(x => x));
            hash.Clear();
            lines.Add("");
          }
        }
        if (parms.Length < 2) // Comment line as a blank line only
        {
          continue;
        }
        version = null;
        // Trimming '-' lets a spec be written as '; Core = -app.exe', giving 'app.exe'.
        strVersion = parms[1].Trim(' ', '-');
        module = parms[0].Trim(' ', ';');
        // If strVersion is a literal then use that as version
        if (double.TryParse(strVersion, out _))
        {
          // A numeric spec still passes the minimum check: spec 1.2 with 1.5 recorded for the
          // module yields 1.5.
          version = GetVersion(strVersion, "", module, modules);
        }
      }
      // Source: {app}\PUpdate.exe; Flags: ...
      var (source, destDir, destName, flags) = line.Parse(); // Cleanup src & dest
      // Separator comments that fall through from above have no Source: field and stop here;
      // external sources and files installed only when absent are left out of the list.
      if (source.IsBlank() || flags.ContainsIC("external")
          || flags.ContainsIC("onlyifdoesntexist"))
      {
        continue;
      }
      var name = Path.GetFileName(source);
      if (!destName.IsBlank())
      {
        name = destName;
      }
      // A wildcard means the real files are enumerated from disk; otherwise only the single
      // destination path is recorded.
      if (name.Contains("*"))
      {
        AddFiles(source, destDir, flags.ContainsIC("recursesubdirs"));
        continue;
      }
      _ = hash.Add($@"{destDir}\{name}");
      UpdateVersion(name, source);
    }
    // Drops the blank line that follows the last group.
    if ((lines[^1]).IsBlank())
    {
      lines.RemoveAt(lines.Count - 1);
    }
    // The last argument picks the output folder only when it is an existing directory; with a
    // single argument it is the script itself, and the list goes beside it.
    var parentDir = ArgsList.LastOrDefault().IsDir() ? ArgsList.LastOrDefault() : Path.GetDirectoryName(package_path)!;
    File.WriteAllLines(Path.Combine(parentDir!, PackingList), lines);
    return true;
  }

  /// <summary>
  /// Yields the 'Name=Version' headers of the embedded packing list and skips lines starting with
  /// '{' or ';'. With extra '=' signs the first and last parts are used, so 'PUpdate=1.0.0=x' gives
  /// (PUpdate, x).
  /// </summary>
  private static IEnumerable<(string Name, string Version)> GetPackageNames()
  {
    foreach (var line in GetPackingList())
    {
      if (!line.IsBlank() && "{;".Contains(line[0]))
      {
        continue;
      }
      var parts = line.Split('=');
      if (parts.Length >= 2)
      {
        yield return (parts.First(), parts.Last());
      }
    }
  }

  /// <summary>
  /// Yields nothing when the embedded resource is absent, so every caller then sees an empty list.
  /// </summary>
  private static IEnumerable<string> GetPackingList()
  {
    using var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream($"PUpdate.{PackingList}");
    if (resource == null)
    {
      yield break;
    }
    using var reader = new StreamReader(resource);
    while (reader.ReadLine() is { } line)
    {
      yield return line;
    }
  }

  /// <summary>
  /// Zips every file of each module whose packing-list version differs from the one given on the
  /// command line. Manifest.txt lists the changed modules' 'Name=Version' lines, and PUpdate.txt
  /// lists the updater module's file lines with any {app}\Bin\ prefix removed. The zip name carries
  /// a hash of the manifest text, so the same set of changed versions gives the same name.
  /// </summary>
  private static string? PackUpdates(List<string> argsList)
  {
    var versions = new Dictionary<string, string>();
    // -PackUpdates PUpdate=1.0.0=,PWin=1.0.1=,PCore=1.0.2{app}\PCore.exe
    if (argsList.Count >= 1 && !IsDir(argsList[0]) && argsList[0].Contains('='))
    {
      // With extra '=' parts the last wins, so 'PWin=1.0.1=' maps PWin to an empty string, which
      // CompareVersions counts as changed; a name given twice makes ToDictionary throw.
      versions = argsList[0].Split([',', '\n']).Select(x => x.Split('=')).ToDictionary(x => x.First(), x => x.Last(), StringComparer.OrdinalIgnoreCase);
      argsList.RemoveAt(0);
    }
    // An empty version makes CompareVersions return 1, so this module never compares equal.
    versions["PUpdate"] = ""; // Always include PUpdate!
    // Create zip file in destination directory
    var dir = argsList.LastOrDefault(); // Can also be the directory given the -CreatePackingList arg
    if (!IsDir(dir!))
    {
      dir = Path.Combine(Path.GetTempPath(), "PUpdate");
      _ = Directory.CreateDirectory(dir);
    }
    var compareVersions = false;
    var manifest = "1";
    var lines = GetPackingList().ToList();
    var files = new List<(string DestName, string Path)>();
    var nameVers = new Dictionary<string, string>();
    var copyToBin = new List<string>(); // PUpdate.txt
    var installingNewPUpdate = false;
    // Lines that don't expand to an existing file are headers; each header's result in
    // compareVersions decides whether the file lines after it are packed. Files before the first
    // header are packed, and a header with more than one '=' leaves the previous module's decision
    // in force.
    foreach (var line in lines)
    {
      if (line.IsBlank() || (line[0] == ';'))
      {
        continue;
      }
      string path = line.ExpandPath();
      if (!path.IsFile())
      {
        var parts = line.Split('=');
        if (parts.Length == 2)
        {
          compareVersions = versions.TryGetValue(parts[0], out var ver)
              && CompareVersions(parts[1], ver) == 0;
          if (!compareVersions)
          {
            // Set only for changed modules, so PUpdate.txt receives only the changed updater's
            // files.
            installingNewPUpdate = parts[0].EqualsIC("PUpdate");
            // Changed modules Core=1.2 and Win=2.0 give '1,Core=1.2,Win=2.0', stored with commas
            // turned into newlines.
            manifest = $"{manifest},{line}";
            nameVers[parts[0]] = parts[1];
          }
        }
        continue; // External - will not override manifest either
      }
      if (compareVersions)
      {
        continue; // No change - will not override manifest either
      }
      files.Add((line, path));
      if (installingNewPUpdate)
      {
        copyToBin.Add(line.Replace(@"{app}\" + "Bin\\", ""));
      }
    }
    // GetLongHash folds the manifest's SHA-256 into a 64-bit value that appears in decimal in the
    // name.
    var fileName = Path.Combine(dir!, $"PUpdate-{manifest.GetLongHash()}.zip");
    // Create package zip file
    Progress.SetMaximum(files.Count + 1);
    // The archive is built in memory, and its bytes are only complete after the ZipArchive is
    // disposed, which is why the file is written after the using block.
    using var memoryStream = new MemoryStream();
    using (var archive = new ZipArchive(memoryStream, ZipArchiveMode.Create))
    {
      var entry = archive.CreateEntry("Manifest.txt", CompressionLevel.Fastest);
      byte[] bytes = Encoding.UTF8.GetBytes(manifest.Replace(',', '\n'));
      using (Stream stream = entry.Open())
      {
        stream.Write(bytes, 0, bytes.Length);
      }
      entry = archive.CreateEntry("PUpdate.txt", CompressionLevel.Fastest);
      bytes = Encoding.UTF8.GetBytes(string.Join("\n", copyToBin));
      using (Stream stream = entry.Open())
      {
        stream.Write(bytes, 0, bytes.Length);
      }
      Progress.SetMaximum(files.Count + 1);
      foreach (var file in files)
      {
        // Closing the window stops adding files, but the partial package is still written and its
        // path returned.
        if (Progress.IsClosed())
        {
          break;
        }
        Progress.Step(file.Path);
        entry = archive.CreateEntry(file.DestName, CompressionLevel.Fastest);
        bytes = File.ReadAllBytes(file.Path);
        using Stream stream = entry.Open();
        stream.Write(bytes, 0, bytes.Length);
      }
      Progress?.Step("Writing update package...");
    }
    File.WriteAllBytes(fileName, [.. memoryStream.ToArray()]);
    return fileName;
  }

  #endregion Logic driven by setup

  #region General purpose supporting functionality

  /// <summary>
  /// Matching ignores case, and the switch is removed, so a second check for it returns false
  /// unless it was given twice.
  /// </summary>
  private static bool CheckArgs(string arg)
  {
    var index = ArgsList.IndexOfIC(arg);
    if (index < 0)
    {
      return false;
    }
    ArgsList.RemoveAt(index);
    return true;
  }

  /// <summary>
  /// Either side blank returns 1, so a missing version never counts as equal. A bare number gets
  /// '.0' so Version.TryParse accepts it: '3' against '2.5' compares 3.0 with 2.5 and returns 1. If
  /// only the second fails to parse the result is 1; if the first fails the strings are compared
  /// culture-sensitively.
  /// </summary>
  private static int CompareVersions(string v1, string v2)
  {
    if (v1.IsBlank() || v2.IsBlank())
    {
      return 1;
    }
    if (!v1.Contains('.'))
    {
      v1 += ".0";
    }
    if (!v2.Contains('.'))
    {
      v2 += ".0";
    }
    if (Version.TryParse(v1, out Version? _v1))
    {
      if (Version.TryParse(v2, out Version? _v2))
      {
        return _v1.CompareTo(_v2);
      }
      return 1;
    }
    return string.Compare(v1, v2);
  }

  // PUpdate.txt
  // PServer.exe,1.2.3;{#MCam},{tmp},{#mcam},{data},{@drive}
  private static string ExpandPath(this string path)
  {
    // Paths not starting with '{' become an empty string, which callers treat as not a file. The
    // key runs up to the first backslash, so '{app}\Bin\X.dll' becomes the app folder joined with
    // 'Bin\X.dll'; an unknown key or a path without a backslash comes back unchanged.
    if (path.Length == 0 || path[0] != '{')
    {
      return "";
    }
    var index = path.IndexOf('\\');
    if (index < 0)
    {
      return path;
    }
    var fkey = path[..index];
    if (AppDirs.TryGetValue(fkey, out var dir))
    {
      return Path.Combine(dir, path[(index + 1)..]);
    }
    return path;
  }

  // Checks that an expanded entry path stays inside the folder its {key} prefix names
  private static bool IsUnderFolderKey(string entryName, string destPath)
  {
    // An unknown key is used as a relative folder name and no key means the current directory.
    // '{app}\..\x.dll' resolves beside the app folder, fails the prefix test and returns false.
    var index = entryName.IndexOf('\\');
    var fkey = index < 0 ? "" : entryName[..index];
    var baseDir = AppDirs.TryGetValue(fkey, out var dir) ? dir : fkey;
    // A trailing separator is added so that a folder like "Fennoza2" isn't taken as being inside
    // "Fennoza".
    var root = Path.GetFullPath(baseDir.IsBlank() ? Directory.GetCurrentDirectory() : baseDir)
      .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
    return Path.GetFullPath(destPath).StartsWith(root, StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// The process environment wins over '-Key=Value' arguments, whose prefix match is case-sensitive
  /// and whose value loses surrounding spaces and quotes. Every non-blank value is kept in EnvVars
  /// for an elevated relaunch, and null is returned when neither source has one.
  /// </summary>
  private static string GetVar(string key)
  {
    var value = Environment.GetEnvironmentVariable(key, EnvironmentVariableTarget.Process);
    if (value.IsBlank())
    {
      string prefix = $"-{key}=";
      for (int i = ArgsList.Count - 1; i >= 0; i--) // Find last employment
      {
        if (ArgsList[i].StartsWith(prefix))
        {
          value = ArgsList[i][prefix.Length..].Trim(' ', '"');
          break;
        }
      }
    }
    if (!value.IsBlank())
    {
      EnvVars[key] = value!;
    }
    return value!;
  }

  /// <summary>
  /// Follows the Windows command-line escaping rules: backslashes are doubled only before a quote
  /// or the closing quote, and each quote gets one more backslash. So C:\Dir\ becomes "C:\Dir\\"
  /// and a"b becomes "a\"b"; null is treated as empty.
  /// </summary>
  private static string QuoteArg(string arg)
  {
    var sb = new StringBuilder("\"");
    var slashes = 0;
    foreach (var c in arg ?? "")
    {
      if (c == '\\')
      {
        slashes++;
        continue;
      }
      _ = sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
      slashes = 0;
      _ = sb.Append(c);
    }
    _ = sb.Append('\\', slashes * 2).Append('"');
    return sb.ToString();
  }

  // Exec exes like the trex technical data exchange utility or other exes with unknown versions.
  private static string[] Exec(string exe, string args, bool show = false, bool runas = false, bool noout = false)
  {
    try
    {
      ExitCode = -1;
      var info = new ProcessStartInfo
      {
        // To record redirected output need to Process.Start. ShellExecute rejects redirecting output.
        UseShellExecute = false, // Required for RedirectStandardOutput (i.e. build a manifest)
        RedirectStandardOutput = true, // Unable to apply redirect with Verb (i.e. runas)
        FileName = exe,
        Arguments = args,
        CreateNoWindow = true,
        WindowStyle = ProcessWindowStyle.Hidden
      };
      if (show) // Run show show console window
      {
        info.UseShellExecute = info.CreateNoWindow = false;
        info.WindowStyle = ProcessWindowStyle.Normal;
      }
      if (runas || noout)
      {
        info.UseShellExecute = true;
        info.RedirectStandardOutput = false;
        if (runas)
        {
          info.Verb = "runas"; // this is documented, but nonetheless a hack!
        }
      }
      var process = Process.Start(info)!;
      var result = "";
      if (info.RedirectStandardOutput)
      {
        result += process.StandardOutput.ReadToEnd();
      }
      // Reading output to the end before waiting keeps a child that fills the pipe from blocking
      // while this process waits.
      process.WaitForExit();
      ExitCode = process.ExitCode;
      return result.Replace("\r\n", "\n").Split('\n');
    }
    catch (Exception ex)
    {
      _ = Messages.AppendLine($"{ex.Message} (Exec: {exe})");
    }
    return null!;
  }

  // Issue: exe could be SUBSTed
  private static Dictionary<string, string>? Maps = null;

  /// <summary>
  /// Replaces a SUBST drive with its target folder. The table is built once from lines like 'X:\:
  /// =&gt; C:\Work' and cached in Maps, and it stays empty if that fails. 'X:\dir\a.exe' becomes
  /// 'C:\Work\dir\a.exe' when that file exists.
  /// </summary>
  private static string GetFullPath(string exe)
  {
    exe = Path.GetFullPath(exe);
    // Check for SUBST directories
    if (Maps == null)
    {
      Maps = [];
      try
      {
        Maps = Exec("cmd.exe", "/C SUBST").Where(x => x.Contains("=>")).Select(x => x.Split(new string[] { ": =>" }, StringSplitOptions.RemoveEmptyEntries)).ToDictionary(x => x.First().Trim(), x => x.Last().Trim(), StringComparer.OrdinalIgnoreCase);
      }
      catch { }
    }
    if (Maps != null && Maps.Count > 0)
    {
      var driveLetter = Path.GetPathRoot(exe);
      if (Maps.TryGetValue(driveLetter!, out var substDir))
      {
        string subst = Path.Combine(substDir, exe.Replace(driveLetter!, ""));
        if (subst.IsFile())
        {
          exe = subst;
          return GetFullPath(exe); // Need to capture case so use this to find case
        }
      }
    }
    return exe;
  }

  /// <summary>
  /// The recorded version is a floor: detected 2.1 against recorded 2.0 gives 2.1, and detected 1.9
  /// gives 2.0. A blank detected version also wins, because CompareVersions returns 1 for blanks.
  /// The choice is stored back for the module.
  /// </summary>
  private static string GetVersion(string src, string args, string module, Dictionary<string, string> verList)
  {
    string version = GetVersion(src, args);
    var min = version;
    if (verList.TryGetValue(module, out var minVersion))
    {
      if (CompareVersions(version, minVersion) > 0)
      {
        min = version;
      }
      else if (!minVersion.IsBlank())
      {
        min = minVersion;
      }
    }
    verList[module] = min;
    return min;
  }

  private static string GetVersion(string src, string args)
  {
    if (double.TryParse(src, out _))
    {
      return src;
    }
    if (".exe,.dll".Split(',').Any(x => src.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
    {
      // PUpdate=1.0.0=^$1.5.6
      if (args.IsBlank())
      {
        string filePath = Path.ChangeExtension(src, "dll");
        if (!filePath.IsFile())
        {
          filePath = src;
        }
        var ver = Assembly.LoadFrom(filePath).GetName().Version!;
        return $"{ver.Build}.{ver.Revision}"; // Versions not following major.minor.revision.build
      }
      // For a program whose name ends in the checked suffix, output is not captured, so its
      // version can only come from an exit code above 2.
      bool isTrek = src.EndsWith("trek.exe", StringComparison.OrdinalIgnoreCase);
      string version = Exec(src, args, show: false, runas: false, noout: isTrek).FirstOrDefault()!;
      if (!version.IsBlank())
      {
        return version;
      }
      if (isTrek && ExitCode > 2)
      {
        return ExitCode.ToString(); // error numbers 0,1,2
      }
    }
    // Also reached by an .exe or .dll whose run produced no version.
    if ((src.IsFile()))
    {
      var text = File.ReadAllText(src);
      if (text.IsBlank())
      {
        return "";
      }
      var parts = text.Split([',', '=']);
      if (parts.Length < 2)
      {
        parts = text.Replace("\r\n", "\n").Split('\n');
      }
      return parts.Last();
    }
    return src;
  }

  #endregion General purpose supporting functionality

  #region Generic string extensions

  private static bool ContainsIC(this IEnumerable<string> list, string str)
  {
    foreach (var item in list)
    {
      if (item.EqualsIC(str))
      {
        return true;
      }
    }
    return false;
  }

  /// <summary>
  /// A null string or search value gives false, so callers can test a Flags field that Parse left
  /// null.
  /// </summary>
  private static bool ContainsIC(this string str, string value)
  {
    return (str != null) && value != null && str.IndexOf(value, 0, StringComparison.OrdinalIgnoreCase) >= 0;
  }

  /// <summary>
  /// Two nulls count as equal, and null never equals a string.
  /// </summary>
  private static bool EqualsIC(this string str, string other)
  {
    return (str == null) ? (other == null) : other != null && string.Equals(str, other, StringComparison.OrdinalIgnoreCase);
  }

  private static int IndexOfIC(this IList<string> list, string str)
  {
    for (var i = 0; i < list.Count; ++i)
    {
      if (list[i].EqualsIC(str))
      {
        return i;
      }
    }
    return -1;
  }

  private static bool IsBlank(this string? str)
  {
    return string.IsNullOrEmpty(str);
  }

  /// <summary>
  /// Reads the Source:, DestDir:, DestName: and Flags: fields of a [Files] line, each up to the
  /// next ';', trimmed of spaces and quotes. Each search starts where the previous found field
  /// ended, so fields must appear in that order, and a missing one comes back null. 'Source:
  /// "a.dll"; DestDir: "{app}\Bin"' gives (a.dll, {app}\Bin, null, null).
  /// </summary>
  internal static (string Source, string DestDir, string DestName, string Flags) Parse(this string line)
  {
    var variables = "Source:,DestDir:,DestName:,Flags:".Split(',');
    var sb = new StringBuilder();
    var index = 0;
    for (var v = 0; v < variables.Length; v++)
    {
      var ix = line.IndexOf(variables[v], index, StringComparison.OrdinalIgnoreCase);
      if (ix < 0)
      {
        variables[v] = null!;
      }
      else
      {
        sb.Clear();
        index = ix + variables[v].Length;
        for (; index < line.Length; index++)
        {
          var c = line[index];
          if (c == ';')
          {
            break;
          }
          _ = sb.Append(c);
        }
        variables[v] = sb.ToString().Trim(' ', '"');
      }
    }
    return (variables[0], variables[1], variables[2], variables[3]);
  }

  #endregion Generic string extensions

  #region Generic file extensions

  /// <summary>
  /// Blank paths give false without touching the file system, and any exception also gives false.
  /// </summary>
  private static bool IsFile(this string? path)
  {
    if (path.IsBlank()) // NTFS doesn't allow files with blank names
    {
      return false;
    }
    try
    {
      return File.Exists(path);
    }
    catch { }
    return false;
  }

  private static bool IsDir(this string? path)
  {
    if (path.IsBlank()) // NTFS doesn't allow files with blank names
    {
      return false;
    }
    try
    {
      return Directory.Exists(path);
    }
    catch { }
    return false;
  }

  /// <summary>
  /// Writes and deletes a probe file; failing to write it, including for a missing folder, gives
  /// false, while a failed delete still gives true.
  /// </summary>
  private static bool IsDirWriteable(this string dir)
  {
    var file = Path.Combine(dir, "___#test#___");
    try
    {
      File.WriteAllText(file, "Testing write permission");
      try
      {
        File.Delete(file);
      }
      catch { } // not really needed for windows/programs!!!
      return true;
    }
    catch { }
    return false;
  }

  /// <summary>
  /// XORs the four 8-byte words of the SHA-256 digest into one value; null or empty text gives 0.
  /// </summary>
  public static ulong GetLongHash(this string text)
  {
    ulong hashedValue = 0;
    if (!string.IsNullOrEmpty(text))
    {
      using var sha256 = System.Security.Cryptography.SHA256.Create();
      var bits = sha256.ComputeHash(Encoding.Default.GetBytes(text));
      hashedValue = BitConverter.ToUInt64(bits, 0)
        ^ BitConverter.ToUInt64(bits, 8)
        ^ BitConverter.ToUInt64(bits, 16)
        ^ BitConverter.ToUInt64(bits, 24);
    }
    return hashedValue;
  }

  #endregion Generic file extensions

  #region ProgressMeter Extensions

  /// <summary>
  /// These wrappers let every meter call run unchanged in silent mode, when no window exists.
  /// </summary>
  private static void SetMaximum(this UI.Progress? meter, int value)
  {
    if (meter == null)
    {
      return;
    }
    meter.Maximum = value;
  }

  /// <summary>
  /// Advances the bar by one unit, optionally showing a message.
  /// </summary>
  private static void Step(this UI.Progress? meter, string? msg = null, bool error = false)
  {
    meter?.Step(msg!, 1d, error);
  }

  /// <summary>
  /// A missing window counts as open, so silent runs are never treated as canceled.
  /// </summary>
  private static bool IsClosed(this UI.Progress? meter)
  {
    return meter != null && meter.IsClosed;
  }

  #endregion ProgressMeter Extensions

  private static readonly string PackingList = "PackingList.txt";
  /// <summary>
  /// Set by -Silent or by an unwritable install location; silent runs have no window and end the
  /// process from Run.
  /// </summary>
  private static bool Silent = false;

  /// <summary>
  /// Defaults for the two folder keys; Main replaces them when the environment or arguments name
  /// existing folders.
  /// </summary>
  private static readonly Dictionary<string, string> AppDirs = new()
  {
    { "{app}", @"C:\Program Files\Lanmetec\Fennoza" },
    { "{#mcam}", @"C:\ProgramData\Lanmetec\MetaCAM" },
  };
  /// <summary>
  /// Remaining command-line arguments; switches are removed as CheckArgs matches them.
  /// </summary>
  private static readonly List<string> ArgsList = [];
  /// <summary>
  /// Every variable found by GetVar, turned back into -Key=Value arguments for an elevated
  /// relaunch.
  /// </summary>
  private static readonly Dictionary<string, string> EnvVars = [];
  /// <summary>
  /// Set by Exec to the child's exit code, and to -1 on errors; it becomes the process exit code
  /// and decides whether the entry app starts.
  /// </summary>
  private static int ExitCode = 0;

  #region Testing

  private static void TestVersionComparer()
  {
  }

  #endregion Testing
}
