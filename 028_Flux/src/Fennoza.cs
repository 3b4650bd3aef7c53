/*
 * Loads PMonitor.dll from the local folder, creates an instance of each exported type that
 * implements IDataRepository, and stores it in BHub.Repo and registers it as a stream locator. The
 * extensions below check whether a path belongs to that repository by matching its Prefix with
 * StartsWithIC.
 */
using System.Reflection;
using System;

namespace Flux
{

public class Fennoza
{
  public static bool IsInstalled {get; private set;}

  public static void Init()
  {
    // IsInstalled becomes true only when a matching type is found, so if the file or the type is
    // missing, a later call tries again. When several types match, BHub.Repo keeps the last one.
    if (IsInstalled) return;
    string path = BA.GetLocalFile("PMonitor.dll");
    if (!path.IsFile()) return;
    var assy = Assembly.LoadFile(path);
    foreach (var t in assy.ExportedTypes)
    {
      if (typeof(IDataRepository).IsAssignableFrom(t))
      {
        var fsl = Activator.CreateInstance(t) as IDataRepository;
        BA.AddStmLocator(BHub.Repo = fsl);
        IsInstalled = true;
      }
    }
  }
}

public static class PXExtensions
{
  public static bool IsFile(this IDataRepository repo, string file)
  {
    if (repo == null || file.IsBlank()) return false;
    return file.StartsWithIC(repo.Prefix);
  }
  public static bool IsRepoFile(this string file)
  {
    return BHub.Repo.IsFile(file);
  }

  /// <summary>Get the name of the file, whether connected by network or locally.</summary>
  public static string GetName(this IDataRepository repo, string url)
  {
    var (err , res) = repo.Do("GetName", url);
    if (err == 0) return null;
    return res?.ToString() ?? "";
  }



}
}
