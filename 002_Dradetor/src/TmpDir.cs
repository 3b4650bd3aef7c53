namespace Dradetor;

/// <summary>
/// A temporary folder under the application's temp folder, removed with its contents on Dispose.
/// </summary>
public class TmpDir : IDisposable {
    private TmpDir(string path) {
        FullPath = path;
        Directory.CreateDirectory(path);
    }

    /// <summary>
    /// A new folder; without a name it gets a new unique one.
    /// </summary>
    public static TmpDir New(string name = null) => new TmpDir(DradetorEnvironment.GetTmpDir(name));

    public string FullPath { get; }

    public string Combine(params string[] parts) => Path.Combine(new[] { FullPath }.Concat(parts).ToArray());

    /// <summary>
    /// A sub folder of this one (created).
    /// </summary>
    public TmpDir Sub(params string[] names) => new TmpDir(Combine(names));

    /// <summary>
    /// The sub folder of the current agent, so agents running at once don't share files.
    /// </summary>
    public TmpDir ForAgent() => DradetorEnvironment.AgentID == 0 ? this : Sub("Agent" + DradetorEnvironment.AgentID);

    /// <summary>
    /// Empties the folder and keeps it.
    /// </summary>
    public void Delete() {
        if (!Directory.Exists(FullPath)) {
            Directory.CreateDirectory(FullPath);
            return;
        }
        foreach (var f in Directory.GetFiles(FullPath)) {
            try { File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        foreach (var d in Directory.GetDirectories(FullPath)) {
            try { Directory.Delete(d, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    public void Dispose() {
        try {
            if (Directory.Exists(FullPath)) Directory.Delete(FullPath, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    public override string ToString() => FullPath;

    public static implicit operator string(TmpDir dir) => dir?.FullPath;
}
