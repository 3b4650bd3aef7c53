/*
 * Declares a stream locator that can also check objects in; its Do extension returns (0, null) for
 * every call.
 */
namespace Flux
{
  public interface IDataRepository : IStmLocator
  {
    int? Checkin(string url, object obj, int flags = 0);
  }

  public static class IDataRepositoryExtensions
  {
    public static (int, object) Do(this IDataRepository repo, string op, params object[] args)
    {
      return (0, null);
    }
  }
}
