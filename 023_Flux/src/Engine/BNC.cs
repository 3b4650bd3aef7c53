using System.Collections.Generic;
using System.Linq;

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
	// Names the cell program writer uses
	Pickup = Workpiece,
	Separator = SeparatorSheet,
 }
	public EType Type;
	/// <summary>The target point in image coordinates, the drawing recognised, the rotation origin and angle (degrees).</summary>
	public Point2 Pos;
	public Drawing2 Dwg;
	public Point2 Origin;
	public double Angle;

	/// <summary>The recognised drawing as DXF text in millimetres.</summary>
	public string DXFData
	{
		get
		{
			var file = Path.GetTempFileName();
			try { DXFWriter.Save(Dwg, file, EUnit.MM); return File.ReadAllText(file); }
			finally { File.Delete(file); }
		}
	}

	public Recog(Point2 pos, Drawing2 dwg, Point2 origin, double angle, EType type)
	{
		Pos = pos; Dwg = dwg; Origin = origin; Angle = angle; Type = type;
	}
}

/// <summary>A gripper frame of a robot bending cell job.</summary>
public class GripFrame
{
	public readonly string Name;
	/// <summary>'G' cup gripper, 'M' magnet gripper, 'J' jaw gripper, 'L'/'R' regrip station.</summary>
	public readonly char Place;
	public readonly double Weight, ZCup, TPickup, TReleaseVac, TReleaseStop;
	public readonly Size3 Size;
	public readonly int CoordSys, NCups;

	public GripFrame(string name, char place, double weight, Size3 size, double zCup, double tPickup, double tReleaseVac, double tReleaseStop, int coordSys, int nCups)
	{
		Name = name; Place = place; Weight = weight; Size = size; ZCup = zCup;
		TPickup = tPickup; TReleaseVac = tReleaseVac; TReleaseStop = tReleaseStop; CoordSys = coordSys; NCups = nCups;
	}
}

/// <summary>A group of suction cups of a gripper.</summary>
public class SuctionGroup
{
	public readonly char Place;
	public readonly int GroupNo;
	/// <summary>The numbers of the suction mounts in the group.</summary>
	public readonly int[] Cups;

	public SuctionGroup(char place, int groupNo, IEnumerable<int> cups)
	{
		Place = place; GroupNo = groupNo; Cups = cups.ToArray();
	}
}

/// <summary>A suction cup mounted on a gripper.</summary>
public class SuctionMount
{
	/// <summary>The one-based cup type number; -1 marks the separation step.</summary>
	public readonly int CupId;
	public readonly Point2 Pos;
	public readonly int Kind;

	public SuctionMount(int cupId, Point2 pos, int kind)
	{
		CupId = cupId; Pos = pos; Kind = kind;
	}
}
