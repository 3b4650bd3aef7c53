namespace Flux.API
{
    // This enumeration indicates information about grain in orientation-sensitive tool alignment situation
    public enum EGrain
    {
        /// <summary>
        /// Implicit values from None = 0.
        /// </summary>
        None,
        Horizontal,
        Vertical,
    }
}
