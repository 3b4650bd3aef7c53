/*
 * Declares units, whose spellings alias MM (0) or Inch (1), and debug switches, where ShowInches
 * shares InchTest's value 4.
 */
namespace Dradetor
{
    public enum EUnit
    {
        MM,
        Inch,
        mm = MM,
        Metric = MM,
        inch = Inch,
        IN = Inch,
        Imperial = Inch,
        Native,
        IPM,
        Unknown = -1,
        Inches = Inch,
    }

    public enum EDbg
    {
        First,

        NoParallel,
        PTrack,
        XLTest,
        InchTest,

        Last,
        StringTable,
        TrackWatches,
        ShowInches = InchTest,
    }
}
