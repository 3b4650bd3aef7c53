namespace Flux.API
{
    /// <summary>
    /// Auto = 0 is the value a default-initialised field takes.
    /// </summary>
    public enum EBeltSortDir
    {
        Auto = 0,
        XFirst = 1,     // Covers left->right and right->left issues
        YFirst = 2,     // Not used currently
        Staggered = 3
    }
}
