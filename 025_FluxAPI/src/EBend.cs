namespace Flux.API
{
    // This enumeration specifies whether a bend is normal or not
    public enum EBend
    {
        Normal      = 0,
        NoVacuum    = 1,    // Not on bending pad vacuum chuck
        NoSupport   = 2     // Not using standard machine tool
    }
}
