namespace Flux.API {
  /// <summary>
  /// Base class for storage back ends; subclasses supply Checkin, GetTime and Open, and may
  /// override the virtual members, which default to no work.
  /// </summary>
  public abstract class Repository : IDataRepository, IStmLocator {
    public Repository(string prefix, int priority = 500) {
      Prefix = prefix;
      Priority = priority;
    }

    public int Priority { get; private set; }
    public string Prefix { get; private set; }

    /// <summary>
    /// Something happened in the database
    /// </summary>
    public event Action<int, string> DbChanged;

    /// <summary>
    /// Perform a more complex operation
    /// </summary>
    /// <param name="op">Name of operation</param>
    /// <param name="args">Arguments needed by the operation</param>
    /// <returns>Return value</returns>
    public virtual (int, object) Do(string op, params object[] args) => (0, null);

    /// <summary>
    /// Raises DbChanged only when a handler is attached; with no subscribers the call does nothing.
    /// </summary>
    protected void FireEvent(int e, string data) => DbChanged?.Invoke(e, data);

    public abstract int? Checkin(string url, object obj, int flags);
    public abstract DateTime? GetTime(string url);
    public virtual void Dispose() { }

    public abstract System.IO.Stream Open(string url, System.IO.FileAccess access);
    /// <summary>
    /// Defaults to an empty list so a back end without folders still answers enumeration.
    /// </summary>
    public virtual IEnumerable<string> EnumFiles(string spec) => BA.NoStrings;
    public virtual IList<string> EnumFolders(string spec) => BA.NoStrings;
  }
}
