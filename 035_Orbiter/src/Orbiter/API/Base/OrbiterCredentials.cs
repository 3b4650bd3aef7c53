using Orbiter.API.Utils;

namespace Orbiter.API.Base;

/// <summary>
/// Credentials kept in the credentials file. MachineFingerprint is this machine's, so a file
/// written on another machine does not match it.
/// </summary>
public class OrbiterCredentials
{
    public string MachineFingerprint { get; } = Fingerprints.GetMachineName();
    public string Email { get; set; } = string.Empty;
    public string ApiKey { get; set; } = string.Empty;
    public string CookieName { get; set; } = string.Empty;
    public string CookieValue { get; set; } = string.Empty;
}
