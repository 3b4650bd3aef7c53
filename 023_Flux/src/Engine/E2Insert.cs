using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux;

/// <summary>
/// A block reference (DXF INSERT): the drawing's block of that name, moved so its base point sits
/// at the origin, then scaled, rotated by Angle and placed at Pt.
/// </summary>
public sealed class E2Insert : Entity2
{
	public E2Insert(string blockName)
	{
		BlockName = blockName;
	}

	[Used]
	private E2Insert() { }

	public string BlockName;
	public Point2 Pt;
	public double XScale = 1;
	public double YScale = 1;
	public double Angle;

	/// <summary>The block this insert refers to, looked up by name in the owning drawing.</summary>
	public Block2 Block => Dwg?.GetBlock(BlockName);

	public Matrix2 Xfm
	{
		get
		{
			var b = Block?.Base ?? new Point2(0, 0);
			return Matrix2.Translation(-b.X, -b.Y) * Matrix2.Scaling(XScale, YScale) * Matrix2.Rotation(Angle) * Matrix2.Translation(Pt.X, Pt.Y);
		}
	}

	public override Bound2 Bound => new Bound2(GetOuterPoints());

	public override double DistTo(Point2 pt)
	{
		var blk = Block;
		if (blk == null || blk.Entities.Count == 0) return pt.DistTo(Pt);
		var inv = Xfm.GetInverse();
		// Block distances are measured in block space, then scaled back by the larger scale factor.
		return blk.DistTo(pt * inv) * Math.Max(Math.Abs(XScale), Math.Abs(YScale));
	}

	public override IEnumerable<Point2> GetOuterPoints()
	{
		var blk = Block;
		if (blk == null) return new[] { Pt };
		var xfm = Xfm;
		return blk.GetOuterPoints().Select(a => a * xfm).ToList();
	}

	public override void XForm(Matrix2 m)
	{
		var b = Block?.Base ?? new Point2(0, 0);
		var full = Xfm * m;
		// Re-derive placement, scale and angle from the combined transform.
		Pt = b * full;
		var ux = new Vector2(full.M11, full.M12);
		var uy = new Vector2(full.M21, full.M22);
		var mirrored = ux.X * uy.Y - ux.Y * uy.X < 0;
		XScale = ux.Length;
		YScale = mirrored ? -uy.Length : uy.Length;
		Angle = Math.Atan2(ux.Y, ux.X);
		Redraw();
	}

	/// <summary>
	/// Replaces this insert in its drawing by copies of the block's entities, placed by the
	/// insert's transform (nested inserts stay inserts).
	/// </summary>
	public void Explode()
	{
		var dwg = Dwg;
		if (dwg == null) return;
		var blk = Block;
		int idx = dwg.Entities.IndexOf(this);
		if (idx < 0) return;
		dwg.Entities.RemoveAt(idx);
		if (blk == null) return;
		var xfm = Xfm;
		foreach (var ent in blk.Entities)
		{
			var copy = BA.Clone(ent);
			copy.XForm(xfm);
			if (copy.Layer == null) copy.Layer = Layer;
			dwg.Entities.Insert(idx++, copy);
		}
	}
}
