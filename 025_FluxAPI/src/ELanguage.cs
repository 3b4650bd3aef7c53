namespace Flux.API
{
    // This enumeration specifies display language
    public enum ELanguage
    {
        // No language specified
        Unk  = 0,

        // Teamwork
        EN = 1,	// English
        /// <summary>
        /// Codes need not follow ISO: GR, JP, BR and TE are used as named here, so map them
        /// explicitly rather than passing them on as culture names.
        /// </summary>
        DE = 2,	// German
        CHS = 3, // Chinese Simplified
        CHT = 4, // Chinese Traditional

        CS = 5,	// Czech
        DA = 6,	// Danish	
        ES = 7,	// Spanish
        TE = 8,	// Telugu
        FR = 9,	// French
        GR = 10,	// Greek
        ID = 11,	// Indonesian
        IT = 12,	// Italian
        JP = 13,	// Japanese
        KO = 14, // Korean
        HU = 15,	// Hungarian
        NL = 16,	// Dutch
        PL = 17,	// Polish
        BR = 18, // Brazilian
        RU = 19, // Russian
        SK = 20, // Slovak
        FI = 21, // Finnish
        SV = 22, // Swedish
        TH = 23, // Thai
        TR = 24, // Turkish
    }
}
