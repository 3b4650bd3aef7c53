namespace Flux.API
{
    // This enumeration specifies a few of the supported bend cells
    public enum EBendCell
    {
        /// <summary>
        /// None = 0 is what an unset field holds.
        /// </summary>
        None = 0,
        BM150 = 1,
        BM60 = 2,
        CELL7000 = 3,
        FanucX = 4,
    }
}
