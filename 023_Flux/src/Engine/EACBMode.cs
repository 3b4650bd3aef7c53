using System;

namespace Flux;

public enum EACBMode
{
	None,
	Unknown,
	Identify,
	Learned,
	Corrected,
	LaserOnRun,
	LaserOnTeach,
	Off,
	CalcRefBend,
}
