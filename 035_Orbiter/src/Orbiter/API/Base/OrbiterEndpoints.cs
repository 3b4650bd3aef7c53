using Orbiter.API.Extensions;
using System;

namespace Orbiter.API.Base;

public sealed class OrbiterEndpoints
{
    private OrbiterEndpoints()
    {
    }

    /// <summary>
    /// Release builds use the fixed host. In debug mode the host comes from
    /// x-orbiter-testing-server when that is set, and otherwise from the local port 7132.
    /// </summary>
    public static string Host =>
        OrbiterInfo.IsDebugMode
            ? OrbiterInfo.IsDebugServer
                ? Environment.GetEnvironmentVariable("x-orbiter-testing-server") ?? ""
                : "https://localhost:7132"
            : "https://orbiter.updates.example";

    public static string ApiVersion => "api";

    public static string PingUrl => $"{Host}/{ApiVersion}/ping";
    public static string AuthPingUrl => $"{Host}/{ApiVersion}/authPing";

    /// <summary>
    /// Product-scoped addresses read ProductName when they are built, so changing ProductName
    /// redirects every later call.
    /// </summary>
    public static string UploadFileUrl => $"{Host}/{ApiVersion}/products/{ProductName}/uploadblob";

    public static string UploadBuildUrl => $"{Host}/{ApiVersion}/products/{ProductName}";

    public static string MakeBuildRecommendedUrl => $"{Host}/{ApiVersion}/products/{ProductName}/makeLatest";

    public static string DeleteBuildUrl => $"{Host}/{ApiVersion}/products/{ProductName}";

    public static string DeleteFileUrl => $"{Host}/{ApiVersion}/products/{ProductName}/deleteblob";

    public static string LoginWithApiKeyUrl => $"{Host}/{ApiVersion}/auth/validateApiKey";

    public static string GetLatestOrbiterVersionUrl => $"{Host}/{ApiVersion}/products/orbiter";

    /// <summary>
    /// Creates the URL for retrieving product version information based on the provided parameters.
    /// </summary>
    /// <param name="productName"></param>
    /// <param name="buildVersion">The version of the build to retrieve. If empty, will get latest version depending on parameter: isInternal or latestRecommended</param>
    /// <param name="isInternal">Only valid if not string.Empty and latestRecommended is FALSE.</param>
    /// <param name="latestRecommended">Only valid if not string.Empty</param>
    /// <remarks>if chosen buildVersion argument, it doesn't matter what latestRecommended and isInternal is.</remarks>
    /// <returns>The constructed URL with the appropriate query parameter for product version.</returns>
    public static string GetProductVersionUrl(string productName, string buildVersion = "", 
        bool isInternal = false, bool latestRecommended = false)
    {
        // An explicit buildVersion takes precedence. Otherwise latestRecommended wins over
        // isInternal, for example "products/flux?isInternal=false".
        return string.IsNullOrEmpty(buildVersion) 
            ? latestRecommended 
                ? $"{Host}/{ApiVersion}/products/{productName}?latestRecommended=true" 
                : $"{Host}/{ApiVersion}/products/{productName}?isInternal={(isInternal ? "true" : "false")}" 
            : $"{Host}/{ApiVersion}/products/{productName}?buildVersion={buildVersion}";
    }

    public static string PostNewVersionUrl => $"{Host}/{ApiVersion}/products/{ProductName}";

    /// <summary>
    /// Shared mutable static; every caller in the process sees the same product.
    /// </summary>
    public static string ProductName { get; set; } = "fennoza";
    
    public static string WinExeName { get; } = $"Orbiter.exe";
    public static string LiteExeName { get; } = $"Orbiter.Lite.exe";

    public static string TempPath { get; } = "tmp_orbiter";
    
    public static string DownloadsPath { get; } = "downloads_orbiter";
}
