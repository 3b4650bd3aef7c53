/*
 * Reads the entry assembly's name and version numbers, and fetches named strings from a .resources
 * file embedded in the executing assembly, looked up by resource file and key.
 */
using System.Reflection;
using System.Resources;

namespace Orbiter.API.Utils;

public class AssemblyUtils
{
    public  static (string, int, int, int) GetAssemblyVersion()
    {
        var entryAssembly = Assembly.GetEntryAssembly().GetName();
        var version = entryAssembly.Version!;
        return (entryAssembly.Name, version.Major, version.Minor, version.Revision);
    }

    public static string? GetResXFromEmbeddedResource(string resourceFile, string resourceKey)
    {
        var executingAssembly = Assembly.GetExecutingAssembly();
        // The base name is "<assembly name>.Resources.<resourceFile>"; GetString returns null for
        // a missing key.
        var resource = new ResourceManager(executingAssembly.GetName().Name + ".Resources." + resourceFile, executingAssembly);
        return resource.GetString(resourceKey);
    }
}
