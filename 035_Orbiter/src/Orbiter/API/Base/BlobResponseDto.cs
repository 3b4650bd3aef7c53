namespace Orbiter.API.Base;

/// <summary>
/// Answer of the server to a file upload: the stored blob and its link.
/// </summary>
public class BlobResponseDto
{
    public BlobDto Blob { get; set; } = new();
}

public class BlobDto
{
    public string Uri { get; set; } = string.Empty;
}
