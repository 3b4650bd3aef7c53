namespace Flux;

/// <summary>
/// StartGroup and EndGroup mark where a group of segments begins and ends, alongside the speed
/// profiles.
/// </summary>
public enum EXferFn                  // transfer function for a segment of robot motion
{
	AccDec,                     // trapezoidal
	Linear,                     // constant velocity
	Acc,                        // accelerating
	FirstHalf,
	Dec,                        // decelerating
	StartGroup,                 // first segment of a group
	EndGroup,                   // last segment of a group
	SecondHalf,
	Reverse,
}
