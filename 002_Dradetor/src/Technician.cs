namespace Dradetor
{
    public enum ECounter
    {
        FoldOpComputeStep = 0,

        /// <summary>
        /// Last equals the number of counters before it, here 1.
        /// </summary>
        Last,
    }

    /// <summary>
    /// Each option is tagged with the feature flag it belongs to.
    /// </summary>
    public enum EImportOption
    {
        [Feature(EFeature.Jobs)]
        Jobs,
        [Feature(EFeature.Orders)]
        Orders,
        [Feature(EFeature.Kitting)]
        Assemblies,
    }

    /// <summary>
    /// Replace 1, Skip 2 and Cancel 4 are single bits, so ReplaceAll is 5 and SkipAll is 6: a
    /// single action plus the Cancel bit.
    /// </summary>
    public enum EReplace
    {
        None = 0,
        /// <summary>
        /// for single item actions
        /// </summary>
        Replace = 1,
        Skip = 2,
        /// <summary>
        /// for single item actions
        /// </summary>
        Cancel = 4,
        /// <summary>
        /// bulk action Replace
        /// </summary>
        ReplaceAll = Replace + Cancel,
        /// <summary>
        /// bulk action Skip
        /// </summary>
        SkipAll = Skip + Cancel,
    }
}
