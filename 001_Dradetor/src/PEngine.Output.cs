namespace Dradetor;

public static partial class PEngine
{
    /// <summary>
    /// What is done with the outputs of a part or layout after processing.
    /// </summary>
    [Flags]
    public enum ESaveOutput
    {
        None = 0,
        NoSave = 1 << 0,
        OnlyDelete = 1 << 1,
        OnlyReport = 1 << 2,
        Regenerate = 1 << 3,
        SaveToRepo = 1 << 4,
        All = NoSave | OnlyDelete | OnlyReport | Regenerate | SaveToRepo,
        Skip = NoSave,
    }
}
