using System;

namespace Flux;

/// <summary>
/// Slices a slab-shaped contour into rectangular punch hits.
/// </summary>
public class PunchSlabSlicer
{
	[Flags] public enum EFree { None = 0, Left = 1, Right = 2, Up = 4, Down = 8 }
}
