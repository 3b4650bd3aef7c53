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
	public EType Type;
	/// <summary>The target point in image coordinates, the drawing recognised, the rotation origin and angle (degrees).</summary>
	public Point2 Pos;
	public Drawing2 Dwg;
	public Point2 Origin;
	public double Angle;

	public Recog(Point2 pos, Drawing2 dwg, Point2 origin, double angle, EType type)
	{
		Pos = pos; Dwg = dwg; Origin = origin; Angle = angle; Type = type;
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
