using System;

namespace Flux;

/// <summary>
/// The side a back gauge overhangs the bend on, as the bits of BendOp.BGOverhangCode: bit 0 for a
/// gauge left of the span (X below its minimum), bit 1 for one right of it.
/// </summary>
[Flags]
public enum EBGSide
{
	None = 0,
	Left = 1,
	Right = 2,
}
