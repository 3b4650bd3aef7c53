using System;

namespace Flux;

[Flags]
public enum E3Flags
{
	PreBent = 1 << 0,
	PostBent = 1 << 1,
	Coining = 1 << 2,
	DoubleSheet = 1 << 3,
	FoldTooled = 1 << 4,
	MountainBend = 1 << 5,
	Flipped = 1 << 6,
	DontSkipHoles = 1 << 7,
	HolesSkipped = 1 << 8,
	RemoveMirrored = 1 << 9,
	DontCheckOverlaps = 1 << 10,
	FlangeInHole = 1 << 11,
	FlipColor = 1 << 12,
	FlipMetaCAM = 1 << 13,
	BoundValid = 1 << 14,
	IsForming = 1 << 15,
	ShimPlane = 1 << 16,
	Simplified = 1 << 17,
	Selected = 1 << 18,
	Highlighted = 1 << 19,
	Colliding = 1 << 20,
	Visited = 1 << 21,
}
