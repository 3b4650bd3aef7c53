using System;

namespace Flux;

[Flags]
public enum EBInvalid
{
	RPath = 1 << 0,
	CCrash = 1 << 1,
	GripLeak = 1 << 2,
	Steps = 1 << 3,
	GripCrash = 1 << 4,
	GripXfm = 1 << 5,
	GripPlane = 1 << 6,
	GripLoad = 1 << 7,
	GripShape = 1 << 8,
	PartXfm = 1 << 9,
	RGStnPos = 1 << 10,
	RGSide = 1 << 11,
	RGKind = 1 << 12,
	RGLeak = 1 << 13,
	RGCrash = 1 << 14,
	SwivelSide = 1 << 15,
	BCrash = 1 << 16,
	RGRGCrash = 1 << 17,
	GripArgs = 1 << 18,
	ImpossibleIK = 1 << 19,
}
