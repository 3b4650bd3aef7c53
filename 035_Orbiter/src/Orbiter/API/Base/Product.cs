namespace Orbiter.API.Base;

/// <summary>
/// One file of a build: its name and the link it is downloaded from.
/// </summary>
public class Product
{
    public string Filename { get; set; } = string.Empty;
    public string DownloadLink { get; set; } = string.Empty;
}
