using System.Xml.Serialization;
using System.Xml.Schema;
using System.Diagnostics.CodeAnalysis;

namespace Flux 
{
	/// <summary>
	/// Values are explicit at gaps, so members are used as stored indices; the skipped numbers 9 to
	/// 11, 13 to 15 and 18 must not be reused.
	/// </summary>
	public enum EST: int
    {
        PierceTime,
        CutTime,
        TraverseTime,
        DwellTime,
        TotalTime,

        PierceCount,
        CutLength,

        RepositionTime,
        ShearTime,

        PunchCount = 12,
        TraverseLength = 16,
        RepositionCount = 17,

        MarkingLength = 19,
        MarkPierceCount,

        OuterCutLength,
        InnerCutLength,

        VaporizeTime,
        VaporizeLength,     // length of the vaporization

        /// <summary>
        /// Last is one past VaporizeLength, making it a usable array length.
        /// </summary>
        Last,
	// Members the engine uses (added)
	MarkPierceTime,
	VizionPierces,
	VizionPierceTime,
	MarkTime,
	EngravingPierces,
	EngravingPierceTime,
	EngravingLength,
	// Names the cuts use for counts and lengths kept above: the same stored indices
	Pierces = PierceCount,
	MarkPierces = MarkPierceCount,
	MarkLength = MarkingLength,
	VaporLength = VaporizeLength,
	OuterLength = OuterCutLength,
	InnerLength = InnerCutLength,

    }
}
