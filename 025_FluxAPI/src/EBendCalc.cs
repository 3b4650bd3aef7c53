namespace Flux.API
{
    // This enumeration describes bend calculation options
    public enum EBendCalc
    {
        /// <summary>
        /// Only two models; the meaning of Default depends on the release, as noted.
        /// </summary>
        Default    = 0,     // 2017.1+ default is K-factor subsumes Y-factor, else Y-factor subsumes K-factor
        KFactor    = 1,     // Use K-factor model, thickness change due to thinning is calculated after each BEND+UFD
    }
}
