namespace Flux;

/// <summary>
/// An oriented bounding box: its corner, its width along the direction of Angle and its height
/// across it.
/// </summary>
public class OBBox
{
	public readonly Point2 Org;
	public readonly double Width;
	public readonly double Height;
	public readonly double Angle;

	public OBBox(Point2 org, double width, double height, double angle)
	{
		Org = org;
		Width = width;
		Height = height;
		Angle = angle;
	}
}
