using System;

namespace Flux;

public enum EBInput
{
	RGStnCfg,
	GripShape,
	GripCfg,
	MappingPt,
	Waypoint,
	GripXfm,
	GripPlane,
	PartFlip,
	PartXfm,
	RGStnPos,
	RGStations,
	RGKind,
	RGSide,
	Last,
}
