namespace Dradetor;

/// <summary>
/// The range of profiles that are documents (events on these items concern documents).
/// </summary>
public static class ItemType
{
    public const P First = P.Document;
    public const P Last = P.Tooling;
}
