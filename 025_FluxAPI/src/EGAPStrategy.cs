namespace Flux.API
{
    // This enumeration specifies setting of the GAP flag as supplied via a command line switch
    public enum EGAPStrategy
    {
        /// <summary>
        /// Each value matches a command-line switch; Ask = 0 is what an unset setting gives.
        /// </summary>
        Ask = 0,     // Default: Tryout ambiguously tries to decide whether to apply GAPs or not
        Keep3D = 1,     // /nogap, GAPs won't be applied, thereby keeping part 3D siezd
        Keep2D = 2,     // /gap, GAPs will be checked/applied to produce 2D side size
        NoAdjust = 3,     // /keepgap, pick up GAP info already applied, but don't adjust it during fold
    }
}
