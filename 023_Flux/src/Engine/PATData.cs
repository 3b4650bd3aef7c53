using System;
using System.Linq;

namespace Flux.Internal;

/// <summary>
/// Punch autotooling data for one contour: the contour and its segments, each segment's
/// direction (Flavor), and which segments the tools placed so far cover.
/// </summary>
public class PATData
{
	/// <summary>Direction of an axis-parallel straight segment; (value - 1) * 90 degrees is its angle.</summary>
	public enum EFlavor : byte { Other = 0, Right = 1, Up = 2, Left = 3, Down = 4 }

	public readonly PunchAutotooler PAT;
	public readonly E2Pline Ent;
	public readonly Segment[] Segs;
	public readonly EFlavor[] Flavor;
	readonly bool[] mCovered;

	public PATData(PunchAutotooler pat, E2Pline ent)
	{
		PAT = pat;
		Ent = ent;
		Segs = ent.Pline.Segs.ToArray();
		Flavor = Segs.Select(GetFlavor).ToArray();
		mCovered = new bool[Segs.Length];
	}

	public IStepCollection Tech => PAT.Tech;
	public Pline Pline => Ent.Pline;
	public PunchCAMSettings Settings => Tech.Config.SettingsPunchCAM;

	public bool IsCovered(int seg) => mCovered[seg];
	public void SetCovered(int seg) => mCovered[seg] = true;
	/// <summary>Every segment is covered.</summary>
	public bool Complete => mCovered.All(a => a);

	static EFlavor GetFlavor(Segment s)
	{
		if (s.IsCurved) return EFlavor.Other;
		double dx = s.B.X - s.A.X, dy = s.B.Y - s.A.Y;
		if (Math.Abs(dy) < Geo.Epsilon) return dx > 0 ? EFlavor.Right : EFlavor.Left;
		if (Math.Abs(dx) < Geo.Epsilon) return dy > 0 ? EFlavor.Up : EFlavor.Down;
		return EFlavor.Other;
	}
}
