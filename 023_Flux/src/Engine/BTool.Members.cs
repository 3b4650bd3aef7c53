using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux;

public abstract partial class BTool
{
	/// <summary>Chord error used to discretize tool profiles.</summary>
	public static double TessErr => Geo.TessErr;

	/// <summary>Name suffix per finish, indexed by <see cref="EFinish"/>.</summary>
	public static readonly string[] FinishSuffix = { "", "G", "N", "H", "L", "P", "GN", "HZn", "HFe", "HVa", "HAl", "HZnD", "PTFE" };

	/// <summary>The tool may be mounted turned end for end (asymmetric profiles, or as the library says).</summary>
	[AuIgnoreDefault] public bool CanFlip;

	/// <summary>The family a tool belongs to: tools of one tool group.</summary>
	public string Family => ToolGroup;

	/// <summary>A blade sits with its bottom in a blade holder.</summary>
	public bool IsBlade => BottomValency.IsBlade();

	/// <summary>A blade holder takes a blade on its top.</summary>
	public bool IsBladeHolder => TopValency.IsBlade();

	Pline[] _flippedShape;
	/// <summary>The profile of the tool turned end for end (mirrored across its vertical axis).</summary>
	public Pline[] FlippedShape => _flippedShape ??= Shape?.Select(a => a.Xformed(Matrix2.Mirror(new Point2(0, 0), new Point2(0, 1)))).ToArray();

	/// <summary>
	/// The length a piece takes up in the mount: the catalogue's insert length of the matching piece,
	/// else the piece length.
	/// </summary>
	public float GetInsertLength(Piece piece)
	{
		if (CatalogSet != null)
			foreach (var c in CatalogSet)
				if (c.Kind == piece.Kind && c.Length.EQ(piece.Length) && c.InsertLength > 0)
					return c.InsertLength;
		return piece.Length;
	}

	/// <summary>The name with a trailing order number (digits and dashes after the last blank) removed.</summary>
	public string NameWithoutOrderNo => TrimOrderNo(Name);

	/// <summary>True when the given (suggested) name names this tool: its name or short name, with or without order number.</summary>
	public bool NameMatch(string name) =>
		!string.IsNullOrEmpty(name) && (Name.EqualsIC(name) || ShortName.EqualsIC(name) || NameWithoutOrderNo.EqualsIC(TrimOrderNo(name)));

	public static string TrimOrderNo(string name) => TrimOrderNo(name, out _);

	/// <summary>Writes the tool to an ARV archive file.</summary>
	public void ExportARV(string filename)
	{
		var writer = new ToolARVWriter();
		writer.Add(this);
		writer.Save(filename);
	}

	/// <summary>Writes the tool in DLD format into the folder dir; false when the tool cannot be written.</summary>
	public bool ExportDLD(string dir) => new ToolDLDExporter().Save(this, dir);

	/// <summary>True when a search term occurs in the name, short name or order number (case ignored).</summary>
	public bool Matches(string term) =>
		new[] { Name, ShortName, OrderNo }.Any(s => s != null && s.IndexOf(term, StringComparison.OrdinalIgnoreCase) >= 0);

	/// <summary>
	/// Splits a trailing order number (a last word made of digits and dashes) off a tool name;
	/// orderNo gets its digits, 0 when the name has none.
	/// </summary>
	public static string TrimOrderNo(string name, out int orderNo)
	{
		orderNo = 0;
		if (string.IsNullOrEmpty(name))
			return name;
		var s = name.Trim();
		int ix = s.LastIndexOf(' ');
		if (ix <= 0)
			return s;
		var tail = s.Substring(ix + 1);
		if (!tail.Any(char.IsDigit) || !tail.All(c => char.IsDigit(c) || c == '-'))
			return s;
		int.TryParse(new string(tail.Where(char.IsDigit).ToArray()), out orderNo);
		return s.Substring(0, ix).TrimEnd();
	}

	/// <summary>The priority a tool gets in an inventory that does not set one.</summary>
	public int GetDefaultPenalty() => NPenalty;

	/// <summary>An inventory for testing: every catalogue piece of the tool, <paramref name="multiple"/> times.</summary>
	public List<Piece> MakeTestInventory(int multiple)
	{
		var list = new List<Piece>();
		if (CatalogSet != null)
			foreach (var c in CatalogSet)
				for (int i = 0; i < multiple; i++)
					list.Add(new Piece(c.Length, c.Kind, c.Finish, c.WZGArt));
		return list;
	}

	/// <summary>
	/// The catalogue pieces of the tool; a tool without a catalogue lists the distinct pieces the
	/// inventory holds of it, with their counts.
	/// </summary>
	public CatalogPiece[] GetCatalogPieces(BToolList inventory)
	{
		if (CatalogSet != null && CatalogSet.Length > 0)
			return CatalogSet;
		var pieces = inventory?[this] ?? Array.Empty<Piece>();
		return pieces.GroupBy(a => (a.Kind, a.Length, a.WZGArt, a.Finish))
			.Select(g => new CatalogPiece { Kind = g.Key.Kind, Length = g.Key.Length, InsertLength = GetInsertLength(g.First()), Qty = g.Count(), WZGArt = g.Key.WZGArt, Finish = g.Key.Finish })
			.ToArray();
	}

	/// <summary>The length of the tool the inventory holds (cached from the inventory in use).</summary>
	public int InventoryLen;

	public float GetAngle() => this switch { BPunch p => p.Angle, BDie d => d.Angle, _ => 0 };
	public float GetRadius() => this switch { BPunch p => p.Radius, BDie d => d.Radius, _ => 0 };
	public float GetVWidth() => this switch { BPunch p => p.VWidth, BDie d => d.VWidth, _ => 0 };

	/// <summary>The stock a library lists for a tool it has no inventory of: each catalogue piece in its catalogue quantity.</summary>
	public Piece[] GetDefaultInventory()
	{
		var list = new List<Piece>();
		if (CatalogSet != null)
			foreach (var c in CatalogSet)
				for (int i = 0; i < c.Qty; i++)
					list.Add(new Piece(c.Length, c.Kind, c.Finish, c.WZGArt));
		return list.ToArray();
	}

	/// <summary>
	/// The tool over a length along X (from 0 to length; a negative length runs the other way),
	/// built from its side profile and a plain front view.
	/// </summary>
	public Collider GetCollider(double length)
	{
		var b = new Bound2(Shape);
		var front = Pline.MakeRectangle(Math.Min(0, length), b.YMin, Math.Max(0, length), b.YMax);
		return new Collider(new CMeshTwoViews(Shape, 0.05, new[] { front }, 0.25).Mesh);
	}

	/// <summary>A thin cross-section slice of the tool (1 long, centred on X = 0), used as a placed tester.</summary>
	public Collider GetCSCollider()
	{
		var b = new Bound2(Shape);
		var front = Pline.MakeRectangle(-0.5, b.YMin, 0.5, b.YMax);
		return new Collider(new CMeshTwoViews(Shape, 0.05, new[] { front }, 0.25).Mesh);
	}

	/// <summary>The same tool from another source: same kind, name (without order number) and height.</summary>
	public bool IsSameAs(BTool other) =>
		other != null && other.Kind == Kind && NameWithoutOrderNo.EqualsIC(other.NameWithoutOrderNo) && Height.EQ(other.Height);

	/// <summary>
	/// Takes the catalogue pieces of a twin tool into this one; pieces already listed keep the larger
	/// quantity. False when the other tool is not the same tool.
	/// </summary>
	public bool MergeInventory(BTool other)
	{
		if (other == this || !IsSameAs(other))
			return false;
		var set = (CatalogSet ?? Array.Empty<CatalogPiece>()).ToList();
		foreach (var pc in other.CatalogSet ?? Array.Empty<CatalogPiece>())
		{
			int ix = set.FindIndex(a => a.EQ(pc));
			if (ix < 0)
				set.Add(pc);
			else if (pc.Qty > set[ix].Qty)
				set[ix] = set[ix] with { Qty = pc.Qty };
		}
		CatalogSet = set.ToArray();
		return true;
	}

	/// <summary>A folding tool (fold punch or fold die), not used for press-brake bending.</summary>
	public bool IsFolding => SplFlavor is ESplFlavor.FoldPunch or ESplFlavor.FoldDie;

	/// <summary>
	/// True when this tool forms the bend the named tool forms: same kind, V width, radius and angle
	/// (a name not in the library must match by name).
	/// </summary>
	public bool TechnologyMatch(string name)
	{
		var t = Owner?.Tools.FirstOrDefault(a => a.NameMatch(name));
		if (t == null)
			return NameMatch(name);
		return t.Kind == Kind && GetVWidth().EQ(t.GetVWidth()) && GetRadius().EQ(t.GetRadius()) && GetAngle().EQ(t.GetAngle());
	}

	/// <summary>The parametric definition the tool was built from (tool creator); null for a drawn tool.</summary>
	[AuIgnoreDefault] public BParametric ParametricInfo;

	/// <summary>Where labels and markers sit on the side profile: mid-height on its front (min X) and back (max X) face.</summary>
	public Point2[] LabelPts
	{
		get
		{
			var b = new Bound2(Shape);
			double y = (b.YMin + b.YMax) / 2;
			return new[] { new Point2(b.XMin, y), new Point2(b.XMax, y) };
		}
	}

	/// <summary>
	/// Readies the tool for saving to a library: a tool without a Guid gets one, the catalogue is
	/// put in order (kind, then length) and the cached flipped shape is dropped.
	/// </summary>
	public void PreSave(bool custom)
	{
		if (Guid == Guid.Empty)
			Guid = Guid.NewGuid();
		if (CatalogSet != null)
			CatalogSet = CatalogSet.OrderBy(a => a.Kind).ThenBy(a => a.Length).ToArray();
		_flippedShape = null;
	}

	/// <summary>
	/// The two wings of a wing die (Shape[1] and Shape[2]) over a length from 0 along X, each turned
	/// by the angle about its pivot (-+SplParams[0], SplParams[1]), the first wing the other way.
	/// </summary>
	public Collider[] GetWingCollider(int length, double angle)
	{
		var wings = new Collider[2];
		for (int i = 0; i < 2; i++)
		{
			int sign = i == 0 ? -1 : 1;
			var pivot = new Point2(SplParams[0] * sign, SplParams[1]);
			var wing = Shape[i + 1].Xformed(Matrix2.Rotation(pivot, angle * sign));
			var b = new Bound2(new[] { wing });
			var front = Pline.MakeRectangle(0, b.YMin, length, b.YMax);
			wings[i] = new Collider(new CMeshTwoViews(new[] { wing }, 0.05, new[] { front }, 0.25).Mesh);
		}
		return wings;
	}

	/// <summary>The Z-bend data of a Z-bend tool, from its parameters; null for other tools.</summary>
	public ZBendData GetZBendData() => SplFlavor is ESplFlavor.ZBendDie or ESplFlavor.ZBendPunch ? new ZBendData(SplParams) : null;

	/// <summary>
	/// The Z-bend parameters (SplParams: offset sum, lower offset, upper angle, lower angle, slope,
	/// die radius, Z height).
	/// </summary>
	public class ZBendData
	{
		public readonly float IdealGap, AngleAbove, AngleBelow, SlopeAtMid;
		public ZBendData(float[] p)
		{
			IdealGap = p.SafeGet(0);
			AngleAbove = p.SafeGet(2);
			AngleBelow = p.SafeGet(3);
			SlopeAtMid = p.SafeGet(4);
		}
		public bool IsSymmetric => AngleAbove.EQ(AngleBelow);
		public float AngDiff => Math.Abs(AngleAbove - AngleBelow);
		/// <summary>The tool forms the two angles (either way round), within half a degree.</summary>
		public bool AngleMatch(double a, double b) =>
			(a.EQ(AngleAbove, 0.5) && b.EQ(AngleBelow, 0.5)) || (a.EQ(AngleBelow, 0.5) && b.EQ(AngleAbove, 0.5));
	}
}
