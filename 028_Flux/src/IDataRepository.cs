namespace Flux
{
  public interface IDataRepository : IStmLocator
  {
    int? Checkin(string url, object obj, int flags = 0);

    /// <summary>
    /// Default for implementations without operations. The leading 0 is what callers read as
    /// failure.
    /// </summary>
    public (int, object) Do(string op, params object[] args)
    {
      return (0, null);
    }
  }
}
