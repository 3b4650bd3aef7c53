using System;

namespace Flux;

[Flags]
public enum E2Flags
{
	ZCoining = 1 << 0,
	BevelCut = 1 << 1,
	IllFormed = 1 << 2,
	RadiusLocked = 1 << 3,
	PreBent = 1 << 4,
	PostBent = 1 << 5,
	AutoTextPos = 1 << 6,
	DummyBlock = 1 << 7,
	Selected = 1 << 8,
	None = 0,
	Error = 1 << 9,
	BendOnBaseplane = 1 << 10,
}
