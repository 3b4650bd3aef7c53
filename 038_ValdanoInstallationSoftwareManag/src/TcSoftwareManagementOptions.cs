using CommandLine;

namespace Valdano.Installation.SoftwareManagement.Module
{
    using Valdano.Installation.Application;

    /// <summary>
    /// The tc software management options.
    /// </summary>
    [Verb("manage", HelpText = "Manage installed packages")]
    internal class TcSoftwareManagementOptions : TcOptions
    {
    }
}
