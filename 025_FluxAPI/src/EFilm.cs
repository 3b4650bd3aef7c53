namespace Flux.API
{
    // This enumeration specifies whether outer draw polygon has a protective film on one or both sides
    public enum EFilm
    {
        /// <summary>
        /// None = 0 is the unset value.
        /// </summary>
        None        = 0,
        OneSide     = 1,
        TwoSides    = 2
    }
}
