using System;

namespace Flux;

public enum EBATIssue
{
	OK,
	DieProcess,
	BendRadiusFixed,
	DieAngle,
	DieVWidth,
	PunchProcess,
	PunchRadius,
	PunchAngle,
	NeverLoaded,
}
