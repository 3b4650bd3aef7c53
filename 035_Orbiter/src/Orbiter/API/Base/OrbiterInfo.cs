/*
 * Reads debug switches from environment variables and builds the credentials file path under the
 * machine-wide application data folder; OrbiterEndpoints.Host uses both switches to pick its
 * server.
 */
using System;
using System.IO;

namespace Orbiter.API.Base;

public sealed class OrbiterInfo
{
    /// <summary>
    /// Only the exact value "1" turns debug mode on.
    /// </summary>
    public static bool IsDebugMode => 
        Environment.GetEnvironmentVariable("x-orbiter-debug") == "1";

    public static bool IsDebugServer => 
        IsDebugMode && !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("x-orbiter-testing-server"));
    
    public static string CredentialsDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Lanmetec", "Orbiter");

    public static string CredentialsFilePath => Path.Combine(CredentialsDir, CredentialsFilename) ?? "";

    public static string CredentialsFilename => $"Credentials.Orb";
    
    public static string CredentialsKeyName => "SecretKey";
}
