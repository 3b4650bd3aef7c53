/*
 * Groups the fold-machine code enumerations: axis numbers, blade positions, the TM gap, tool and
 * action types, unload lanes, digital signal numbers and grip types.
 */
#region Using directives
#endregion
namespace Flux;

public class FZCode
{
	// Fold machine axis numbers:
	public enum EAxis
	{
		/// <summary>
		/// Axis values are explicit codes that skip numbers and are not listed in numeric order, so
		/// code should use the names rather than ordering.
		/// </summary>
		Y = 0x01,
		Ycorr = 0x02,
		BY = 0x03,
		BX = 0x04,
		X = 0x06,
		R = 0x07,
		Z1 = 0x0B,
		Z2 = 0x0C,
		V1 = 0x0D,
		V2 = 0x0E,
		ENW = 0x0A,
		X2 = 0x16,
		Xcorr = 0x05
	}

	public enum EZBW
	{
		None = 0, BotLeft, TopLeft, BotRight, TopRight, BotBoth, TopBoth,
		ExtBotLeft, ExtTopLeft, ExtBotRight, ExtTopRight
	}
	public enum ETMGapType { Parameter = 0, Maximal = 1, Partial = 2, SpreadCenter = 3, AsymSafeFirst = 4 }

	public enum ETMTool {	Horn = 0, Std1, Std2, Std3, Std4, Std5, Std6, Std7, Std8 }

	public enum ETMAction { None = 0, Split = 1, Pack = 2, OpenSplit = 3, TotalPack = 4 }

	public enum EUnloadLane { Automatic = 0, Disabled, Both, UZ1, UZ2, Unknown, }

	public enum EMoveType { Relative = 0, Absolute = 1 }

	public enum EDigital
	{
		/// <summary>
		/// Vacuum2 and MetalGrip take 222 and 223 by implicit increment.
		/// </summary>
		Vacuum = 221, Vacuum2, MetalGrip, FootPedal = 387
	}

	public enum EHornLift
	{
		Nothing = 0, InAndOut = 1, In = 2
	}

	public enum EAcute
	{
		None = 0, OtherBlade, GripperIn, AirGap,
		/// <summary>
		/// TwoBlades is an alias with the same value as OtherBlade.
		/// </summary>
		TwoBlades = OtherBlade
	}

	public enum EHem
	{
		Std=0, P86=1, WithBlades=2,
	}

	public enum EGrip
	{
		/// <summary>
		/// Values 0 to 4 double as bit positions in FGripper.EMask through FGripper.Supports.
		/// </summary>
		Std = 0, Front = 1, Bottom = 2, Horizontal = 3, Vertical = 4, Rotor = 5,
		VerticalTilt = 6, SuperTilt = 7, VerticalSuperTilt = 8,
	}
}
