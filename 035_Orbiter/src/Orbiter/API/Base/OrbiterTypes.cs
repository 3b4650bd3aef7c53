/*
 * Defines the data exchanged with the update server and the client contract built on it. Build
 * carries a version, two timestamps stored as 12-hour invariant-culture strings, the product file,
 * release note and prerequisites. ValidateInput checks that these strings parse and that the
 * product file has a name and a download link before a build is accepted. IOrbiterClient lists
 * what a client offers: pinging, login, download, upload, version lookup and deletion.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Orbiter.API.Base;

public class ProductVersion
{
    public string Version { get; set; } = string.Empty;
    public bool IsInternal { get; set; }
    public bool IsLatest { get; set; }
    public string ProductLink { get; set; } = string.Empty;
    public string ReleaseNotesLink { get; set; } = string.Empty;
    public string PrerequisiteLink { get; set; } = string.Empty;
}

public class OrbiterVersion
{
    public string API { get; set; } = string.Empty;
    public string Client { get; set; } = string.Empty;
}

public class Build
{
    public string Version { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the local creation time in the format ValidateInput expects, so a freshly
    /// created Build passes the date checks.
    /// </summary>
    public string BuildUpdatedAt { get; set; } = DateTime.Now.ToString(DateTimeFormat, System.Globalization.CultureInfo.InvariantCulture);
    public string LastUpdatedAt { get; set; } = DateTime.Now.ToString(DateTimeFormat, System.Globalization.CultureInfo.InvariantCulture);
    public string LastUpdatedByUser { get; set; } = string.Empty;
    public bool IsInternal { get; set; }

    public Product ProductBuild { get; set; } = new();
    public Product ReleaseNote { get; set; } = new();
    public List<Product> PrerequisiteList { get; set; } = [];
    public List<string> Tags { get; set; } = [];

    private static readonly string DateTimeFormat = "yyyy-MM-dd hh:mm:ss tt"; // 12-hour format

    public bool ValidateInput()
    {
        // Version must parse as a double under the current culture, so a plain number such as
        // "2.5" passes, and both timestamps must match DateTimeFormat exactly.
        if (!double.TryParse(Version, out _) || 
            !IsValidDateTime(BuildUpdatedAt) ||
            !IsValidDateTime(LastUpdatedAt)) return false;
        
        // A null product file, or one without a filename or download link, rejects the build,
        // while ReleaseNote and PrerequisiteList only need to be non-null.
        if (ProductBuild == null || string.IsNullOrEmpty(ProductBuild.Filename) || string.IsNullOrEmpty(ProductBuild.DownloadLink)) return false;
        if (ReleaseNote == null || PrerequisiteList == null) return false;
        
        return true;
    }

    private static bool IsValidDateTime(string dts)
    {
        return DateTime.TryParseExact(dts, DateTimeFormat, System.Globalization.CultureInfo.InvariantCulture, 
            System.Globalization.DateTimeStyles.None, out _);
    }
}

public interface IOrbiterClient
{
    bool Ping(string url);
    bool SetProduct(OrbiterProducts prod);
    Task<bool> DownloadFileAsync(string url, string filePath, bool showDownloadSpeed = false);
    Task<long> GetFileSizeAsync(string url);
    Task<Build> GetLatestUpdaterVersionAsync();
    Task<Build> GetProductVersionAsync(string productName, string buildVersion = "", 
        bool isInternal = false, bool latestRecommended = false);
    Task<bool> DownloadOrbiterLatestAsync(OrbiterBuildType obt);
    Task<bool> LoginWithApiKeyAsync();
    Task<bool> AuthPingAsync();
    Task<bool> UploadAsync(bool isBuild, string filePath, bool overwrite = false);
    Task<bool> MakeRecommendedBuildAsync(string version, bool isInternal = false);
    Task<bool> DeleteBuildAsync(string version);
    Task<bool> DeleteFileAsync(string version);
}
