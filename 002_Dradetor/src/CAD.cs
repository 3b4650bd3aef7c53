namespace Dradetor
{
    public enum EUnit
    {
        MM,
        Inch,
    }

    public enum EDbg
    {
        /// <summary>
        /// First (0) and Last (5) bracket the options, which run from 1 to 4.
        /// </summary>
        First,

        NoParallel,
        PTrack,
        XLTest,
        InchTest,

        Last,
    }
}
