namespace Flux.API
{
    // This enumeration describes what kind of bend it is; not the same as Type - which describes how many side to press up/down
    public enum EBendKind
    {
        Unknown = 0,//(Default),
        AirBend = 1,
        ClosedHem = 2,
        OpenHem = 3,
        /// <summary>
        /// Kept with value 5 so stored data still parses; value 4 is unused.
        /// </summary>
        [System.Obsolete("Use OpenHemPrebend or ClosedHemPrebend instead")]
        HemPrebend = 5,
        Coining = 6,
        BumpBend = 7,
        DoubleSheet = 8,
        //for lbr+c
        ZBendAirBend = 9,
        //for lbr+c
        ZBendCoining = 10,
        FlatPrebend = 11,
        FlatBend = 12,
        OpenHemPrebend = 13,
        ClosedHemPrebend = 14,
        FormBend = 15,
    }
}
