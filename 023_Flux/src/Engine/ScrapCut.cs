using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux;

/// <summary>
/// Scrap-grid cut of an inner contour: straight cuts across the hole, ScrapGridSize apart in X and
/// in Y, so the slug falls out in small pieces. Each cut starts ScrapGridAppLength in from the
/// contour. The owning PlineCut (Owner) cuts the contour itself.
/// </summary>
public class ScrapCut : LaserPathCut
{
	List<Pline> mPaths;

	public PlineCut Owner;

	public ScrapCut(E2Pline e2p, CutConfig config) : base(e2p, config)
	{
	}

	[Used]
	private ScrapCut() { }

	/// <summary>At least one grid cut fits into the contour.</summary>
	public bool OK => Paths.Count > 0;

	public int PathCount => Paths.Count;

	public IReadOnlyList<Pline> Paths => mPaths ??= MakePaths();

	/// <summary>Pairs of points for the moves from the end of each path to the start of the next.</summary>
	public IEnumerable<Point2> TraversePts {
		get {
			for (int i = 1; i < Paths.Count; i++) {
				yield return Paths[i - 1].P2;
				yield return Paths[i].P1;
			}
		}
	}

	List<Pline> MakePaths()
	{
		var list = new List<Pline>();
		var pline = EntityPline.Pline;
		var grid = Math.Max((double)Settings.ScrapGridSize, 1);
		var app = (double)Settings.ScrapGridAppLength;
		var b = pline.Bound;
		// Vertical cuts first, then horizontal ones, each spread evenly over the contour's extent.
		AddCuts(list, pline, app, b.XMin, b.XMax, grid, x => (new Point2(x, b.YMin - 1), new Point2(x, b.YMax + 1)));
		AddCuts(list, pline, app, b.YMin, b.YMax, grid, y => (new Point2(b.XMin - 1, y), new Point2(b.XMax + 1, y)));
		return list;
	}

	static void AddCuts(List<Pline> list, Pline pline, double app, double min, double max, double grid, Func<double, (Point2, Point2)> line)
	{
		int n = (int)Math.Floor((max - min) / grid);
		if (n < 1) return;
		var step = (max - min) / (n + 1);
		for (int i = 1; i <= n; i++)
		{
			var (a, z) = line(min + i * step);
			var hits = pline.GetIntersections(a, z, false).Select(t => t.Item1).OrderBy(p => p.DistTo(a)).ToList();
			for (int k = 0; k + 1 < hits.Count; k += 2)
			{
				var p0 = hits[k];
				var p1 = hits[k + 1];
				var len = p0.DistTo(p1);
				if (len <= 2 * app) continue;
				var dx = (p1.X - p0.X) / len;
				var dy = (p1.Y - p0.Y) / len;
				var cut = new Pline();
				cut.Add(new Point2(p0.X + dx * app, p0.Y + dy * app));
				cut.Add(new Point2(p1.X - dx * app, p1.Y - dy * app));
				list.Add(cut);
			}
		}
	}

	public override double CutLength => Paths.Sum(a => a.Perimeter);

	public override Point2 Start => Paths.Count > 0 ? Paths[0].P1 : EntityPline.Pline.P1;

	public override Point2 End => Paths.Count > 0 ? Paths[Paths.Count - 1].P2 : EntityPline.Pline.P1;

	public override Bound2 Bound
	{
		get
		{
			var b = Bound2.Empty;
			foreach (var p in Paths) b.Union(p.Bound);
			return b;
		}
	}

	public override Bound2 GetBound(Matrix2 xfm)
	{
		var b = Bound2.Empty;
		foreach (var p in Paths) b.Union(p.GetBound(xfm));
		return b;
	}

	public override double DistTo(Point2 pt) => Paths.Count == 0 ? double.MaxValue : Paths.Min(a => a.DistTo(pt));

	public override void Dirty()
	{
		mPaths = null;
		PFire(EProp.Shape);
	}

	public override void AccumulateEst(EstAccumulator eacc)
	{
		if (CC == null) return;
		eacc.Est[CC.IsMarking ? EST.MarkPierces : EST.Pierces] += PathCount;
		eacc.Est.AccumulateTime(CC.IsMarking ? EST.MarkPierceTime : EST.PierceTime, CC.PierceTime * PathCount);
		foreach (var p in Paths)
			eacc.Est.AccumulateTime(EST.CutTime, eacc.Dyn.ComputeCuttingTime(p.Clone().Xform(eacc.Atom.Xfm), CC));
		eacc.Est[EST.CutLength] += (int)(CutLength * 1000);
	}

	public override IEnumerable<(Pline, EContourType)> GetToolingPlines() => Paths.Select(a => (a, EContourType.LaserTooling));

	public override CutStep Clone(Entity2 ent, CutConfig config)
	{
		var c = (ScrapCut)base.Clone(ent, config);
		c.mPaths = null;
		c.Owner = null;
		return c;
	}

	public override void GenCode(ICodeGenerator cg)
	{
		// Each grid cut: move there with the head up, pierce, cut straight across, laser off.
		foreach (var p in Paths)
		{
			cg.LinearMoveTo(p.P1, ICodeGenerator.ESegmentPurpose.ScrapTraverse);
			cg.TurnLaserOn(null, CC, 0);
			foreach (var seg in p.Segs)
				cg.MoveAlong(seg, ICodeGenerator.ESegmentPurpose.ScrapCut);
			cg.TurnLaserOff(ICodeGenerator.ELaserOffType.HeadUp, 0);
		}
	}
}
