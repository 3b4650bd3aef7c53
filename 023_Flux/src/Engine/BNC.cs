namespace Flux.BNC;

/// <summary>An image recognition of a part in a robot bending cell job (BNC files).</summary>
public class Recog
{
	public enum EType {
	// Members the engine uses (added)
	Workpiece,
	Target,
	SeparatorSheet,
	PartFineImage,
 }
}

/// <summary>A gripper frame of a robot bending cell job.</summary>
public class GripFrame
{
}

/// <summary>A group of suction cups of a gripper.</summary>
public class SuctionGroup
{
}

/// <summary>A suction cup mounted on a gripper.</summary>
public class SuctionMount
{
}
