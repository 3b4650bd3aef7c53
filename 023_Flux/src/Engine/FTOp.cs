using Flux.Internal;

namespace Flux;

/// <summary>
/// One fold-tooling operation candidate: the bend flexes a tool set can fold on one grip side.
/// </summary>
/// <remarks>
/// Poses follow FoldTech.ApplyToPoseSheet: the flexes of the ops folded before this one are fully
/// bent, this op's flexes are at the asked lie, and later ones stay flat. Cross-section slices are
/// taken across the first flex (along its socket X) and mapped into the machine frame, so a slice
/// point's X is the machine Y and its Y the machine Z.
/// </remarks>
public class FTOp
{
	readonly FoldTech mTech;
	readonly FTooler mTooler;
	readonly E3Plane mGrip;
	readonly bool mFlipped;
	public readonly E3Flex[] Flexes;

	internal FTSection Owner;
	public FTOp Prev;
	public bool IsSkipped;
	public FoldOp.ESkipReason SkipReason;
	public bool UseENW, UseENWForPrebend, UseLeftHorn, UseRightHorn;
	public bool NeedsNewCore, NeedsXShiftForCentering;
	public double XShift;
	public double ZBWLeft = double.NaN, ZBWRight = double.NaN;
	public string SpecificZBW;
	public int[] JawComposition;

	PoseSheet mPose0, mPose1;
	DRange? mFoldSpan;
	bool[] mMoving;
	Pline[] mMCSide, mMovingSlice, mBackwall, mFloor;
	ZBWRequest[] mZBWRequest;

	public FTOp(FoldTech tech, FTooler tooler, E3Plane grip, E3Flex[] flexes, bool flipped)
	{
		mTech = tech; mTooler = tooler; mGrip = grip; Flexes = flexes; mFlipped = flipped;
	}

	/// <summary>A fresh op over the same flexes, keeping the settings, flipped over if asked.</summary>
	public FTOp Clone(bool flip)
	{
		return new FTOp(mTech, mTooler, mGrip, Flexes, mFlipped ^ flip) {
			IsSkipped = IsSkipped, SkipReason = SkipReason, UseENW = UseENW, UseENWForPrebend = UseENWForPrebend,
			UseLeftHorn = UseLeftHorn, UseRightHorn = UseRightHorn, NeedsNewCore = NeedsNewCore,
			ZBWLeft = ZBWLeft, ZBWRight = ZBWRight, SpecificZBW = SpecificZBW, JawComposition = JawComposition,
		};
	}

	/// <summary>Sequence position: ops of earlier sections first, then the order within the own section.</summary>
	public int Index
	{
		get
		{
			if (Owner == null)
				return 0;
			var n = Owner.Ops.IndexOf(this);
			for (var sec = Owner.Prev; sec != null; sec = sec.Prev)
				n += sec.Ops.Length;
			return n;
		}
	}

	/// <summary>Flexes folded before this op: the earlier ops of this section and of the sections before it.</summary>
	IEnumerable<E3Flex> DoneFlexes
	{
		get
		{
			for (var op = Prev; op != null; op = op.Prev)
				if (!op.IsSkipped)
					foreach (var f in op.Flexes) yield return f;
			for (var sec = Owner?.Prev; sec != null; sec = sec.Prev)
				foreach (var op in sec.Ops)
					if (!op.IsSkipped)
						foreach (var f in op.Flexes) yield return f;
		}
	}

	public PoseSheet MakePoseSheet(double lie)
	{
		var sheet = new PoseSheet(mTech.Model, PoseSheet.ETech.Fold);
		var lies = new double[sheet.Flexes.Length];
		foreach (var f in DoneFlexes) {
			var fi = sheet.Flexes.IndexOf(f);
			if (fi >= 0) lies[fi] = 1;
		}
		foreach (var f in Flexes) {
			var fi = sheet.Flexes.IndexOf(f);
			if (fi >= 0) lies[fi] = lie;
		}
		for (int i = 0; i < lies.Length; i++) {
			if (sheet.Flexes[i].IsPreBent) lies[i] = 1;
			if (sheet.Flexes[i].IsPostBent) lies[i] = 0;
		}
		sheet.Lies = lies;
		var flex = Flexes[0];
		var cs = flex.Socket * sheet[flex].Xfm;
		if (mFlipped)
			cs.VecX = -cs.VecX;
		sheet.ProcessCS = cs;
		sheet.MappingPt = Geo.P3(0, -mTech.FMachine.JawRadius, mTech.Thickness / 2);
		return sheet;
	}

	public PoseSheet Pose0 => mPose0 ??= MakePoseSheet(0);
	public PoseSheet Pose1 => mPose1 ??= MakePoseSheet(1);
	public Matrix3 XfmAt1 => Pose1.XfmToMC;

	/// <summary>An entity moves when folding carries it to another place in the machine frame.</summary>
	public bool IsMoving(int index)
	{
		if (mMoving == null) {
			var ents = mTech.Ents;
			mMoving = new bool[ents.Length];
			for (int i = 0; i < ents.Length; i++) {
				if (Flexes.Contains(ents[i]))
					continue;
				var b0 = Pose0[ents[i]].Bound;
				var b1 = Pose1[ents[i]].Bound;
				mMoving[i] = b0.Min.DistTo(b1.Min) > 0.01 || b0.Max.DistTo(b1.Max) > 0.01;
			}
		}
		return index >= 0 && index < mMoving.Length && mMoving[index];
	}
	public bool IsMoving(E3Thick ent) => IsMoving(mTech.Ents.IndexOf(ent));
	public IEnumerable<E3Thick> MovingEnts => mTech.Ents.Where((a, i) => IsMoving(i));

	/// <summary>
	/// The still planes next to this op's flexes; they carry the clamped cross-section.
	/// </summary>
	public IEnumerable<E3Thick> EntsForCS
	{
		get
		{
			var near = Flexes.SelectMany(a => a.Windward.Append(a.Leeward)).Where(a => a != null).Distinct();
			return near.Where(a => a is not E3Flex && !IsMoving(a)).ToList();
		}
	}

	/// <summary>
	/// 32 for a moving entity, 16 for this op's own flexes, 8 for a still entity lying on the
	/// floor (sheet-thick), 4 for a still entity wholly above the sheet and 2 for one that rises
	/// from it. The pose is the one after the fold, or before it when <paramref name="at0"/> is set.
	/// </summary>
	public int ClassifyEnt(E3Thick ent, bool at0)
	{
		if (ent is E3Flex f && Flexes.Contains(f))
			return 16;
		if (IsMoving(ent))
			return 32;
		var b = (at0 ? Pose0 : Pose1)[ent].Bound;
		var t = mTech.Thickness;
		if (b.ZMax <= t + 0.1 && b.ZMin >= -0.1)
			return 8;
		if (b.ZMin >= t - 0.1)
			return 4;
		return 2;
	}

	public Bound3 GetFlexBound(Matrix3 xfm)
	{
		var bound = Bound3.Empty;
		foreach (var f in Flexes) {
			var m = Pose1[f].Xfm * xfm;
			foreach (var p in mTooler.EntData[f].GetCrossSection(f.Socket.VecX, 1))
				bound.Union(p * m);
			bound.Union(f.Socket.Org * m);
		}
		return bound;
	}

	/// <summary>The X span of the flexes in the machine frame before folding.</summary>
	public DRange FoldSpan
	{
		get => mFoldSpan ??= new DRange(Flexes.Select(a => Pose0[a].Bound.XSpan));
		set => mFoldSpan = value;
	}
	/// <summary>The X span of what the fold moves, at its end.</summary>
	public DRange FlexSpan
	{
		get
		{
			var span = DRange.Empty;
			foreach (var ent in MovingEnts.Concat(Flexes))
				span.Union(Pose1[ent].Bound.XSpan);
			return span;
		}
	}
	/// <summary>The span free of still entities rising above the sheet over the jaw.</summary>
	public DRange JawWaistline => FreeSpan(4);
	/// <summary>The span free of still walls rising from the sheet next to the fold.</summary>
	public DRange SidewallGap => FreeSpan(2);
	DRange FreeSpan(int code)
	{
		var span = FoldSpan;
		var result = new DRange(-99999, 99999);
		foreach (var ent in mTech.Ents) {
			if (ent is E3Flex || ClassifyEnt(ent, false) != code)
				continue;
			var b = Pose1[ent].Bound;
			if (b.YMin > 0 || b.YMax < -mTech.FMachine.JawYDepth)
				continue;
			if (b.XMax <= span.Mid)
				result = new DRange(Math.Max(result.Min, b.XMax), result.Max);
			else if (b.XMin >= span.Mid)
				result = new DRange(result.Min, Math.Min(result.Max, b.XMin));
		}
		return result;
	}

	public bool IsUpBend => MovingEnts.Any(a => Pose1[a].Bound.ZMax > mTech.Thickness + 0.1);
	public bool IsHem => Flexes[0].IsHem;
	public bool IsHeelHem => IsHem && Flexes.Length > 1;
	/// <summary>The moving flange ends up hanging out beyond the machine front (Y &gt; 0).</summary>
	public bool Overhanging => new Bound2(MovingSliceAt1).XMax > 0.1;
	/// <summary>The folded flange closes in on a still wall within less than the blade needs.</summary>
	public bool IsTightSqueeze
	{
		get
		{
			var moving = new Bound2(MovingSliceAt1);
			var walls = new Bound2(BackwallSlice);
			return !moving.IsEmpty && !walls.IsEmpty && moving.XMin - walls.XMax < 2 * mTech.FMachine.BladeRadius;
		}
	}
	/// <summary>A fold shorter than the shortest jaw piece needs the split jaw.</summary>
	public bool NeedsSplitJaw => FoldSpan.Length < FoldOp.SpanTooShort || (UseLeftHorn || UseRightHorn);

	Pline[] Slices(PoseSheet pose, Func<E3Thick, bool> pick)
	{
		var normal = Flexes[0].Socket.VecX;
		var result = new List<Pline>();
		foreach (var ent in mTech.Ents) {
			if (!pick(ent))
				continue;
			var pl = Slice(ent, pose, normal);
			if (pl != null)
				result.Add(pl);
		}
		return result.ToArray();
	}
	Pline Slice(E3Thick ent, PoseSheet pose, Vector3 normal)
	{
		var entry = pose[ent];
		var pts = mTooler.EntData[ent].GetCrossSection(normal, entry.FlexLie);
		if (pts == null || pts.Count < 2)
			return null;
		var m = entry.XfmToMC;
		return new Pline(pts.Select(p => { var q = p * m; return Geo.P2(q.Y, q.Z); }));
	}
	public Pline GetFloorPlaneSlice(E3Thick ent, PoseSheet pose)
	{
		var b = pose[ent].Bound;
		if (ent is E3Flex || b.ZMax > mTech.Thickness + 0.1 || b.ZMin < -0.1)
			return null;
		return Slice(ent, pose, Flexes[0].Socket.VecX);
	}
	public Pline[] MCSideSliceAt1 => mMCSide ??= Slices(Pose1, a => !IsMoving(a) && Pose1[a].Bound.YMax <= 0.1);
	public Pline[] MovingSliceAt1 => mMovingSlice ??= Slices(Pose1, a => IsMoving(a));
	public Pline[] BackwallSlice => mBackwall ??= Slices(Pose1, a => !IsMoving(a) && a is not E3Flex && ClassifyEnt(a, false) == 2);
	public Pline[] FloorSlice => mFloor ??= Slices(Pose1, a => !IsMoving(a) && a is not E3Flex && ClassifyEnt(a, false) == 8);

	/// <summary>
	/// Flexes whose folded flange is too short for the blade ask for the Z-bend blade over their span.
	/// </summary>
	internal ZBWRequest[] ZBWRequest
	{
		get
		{
			if (mZBWRequest == null) {
				var list = new List<ZBWRequest>();
				var moving = new Bound2(MovingSliceAt1);
				if (!moving.IsEmpty && moving.Height < FoldOp.SpanTooShort) {
					var span = FoldSpan;
					list.Add(new ZBWRequest(this, ZBWLeft.IsNaN(), ZBWRight.IsNaN(), span));
				}
				mZBWRequest = list.ToArray();
			}
			return mZBWRequest;
		}
	}
	public bool UsesZBW => !IsSkipped && (ZBWRequest.Length > 0 || SpecificZBW != null);

	/// <summary>
	/// Whether the jaw with <paramref name="nENW"/> ENW tools stacked (0 = plain upper jaw) stays
	/// clear of the part at the end of the fold.
	/// </summary>
	public bool IsJawOK(int nENW, bool prebend)
	{
		var tools = mTooler.GetENWToolSet(nENW);
		var part = prebend ? MovingSliceAt1 : MCSideSliceAt1.Concat(MovingSliceAt1).ToArray();
		foreach (var tool in tools) {
			// The jaw clamps the sheet: its profiles stand on the sheet's top face.
			var tb = tool.Clone().Move(0, mTech.Thickness).Bound;
			foreach (var pl in part) {
				var pb = pl.Bound;
				if (pb.XMin < tb.XMax - 0.01 && pb.XMax > tb.XMin + 0.01 && pb.YMin < tb.YMax - 0.01 && pb.YMax > tb.YMin + 0.01)
					return false;
			}
		}
		return true;
	}
	public bool IsENWPrebendOK() => Enumerable.Range(1, mTech.FMachine.ENWTools.Count).Any(n => IsJawOK(n, true));

	/// <summary>Whether this op's fold line runs through the grip plane of the other side.</summary>
	internal bool Splits(FTSection other)
	{
		var span = FoldSpan;
		var m = XfmAt1;
		var gb = other.Grip.GetBound(Pose1[other.Grip].Xfm * m);
		return gb.XMin < span.Min - 1 && gb.XMax > span.Max + 1;
	}

	/// <summary>Adds this op's own issues; false when the op cannot be folded.</summary>
	internal bool AddPenalty(FTPenalty penalty)
	{
		var ok = true;
		var idx = Index;
		var len = FoldSpan.Length;
		if (len < FoldOp.SpanTooShort) {
			penalty.Add(FTPenalty.EIssue.ErrSpanTooShort, idx);
			ok = false;
		} else if (len < FoldOp.SpanShort)
			penalty.Add(FTPenalty.EIssue.WarnSpanShort, idx);
		if (UseENW)
			penalty.Add(FTPenalty.EIssue.UseENW, idx);
		if (UsesZBW)
			penalty.Add(FTPenalty.EIssue.UseZBW, idx);
		if (!IsJawOK(0, false) && !UseENW) {
			penalty.Add(FTPenalty.EIssue.Jaw, idx);
			ok = false;
		}
		if (Pose1.Entries.Any(a => a.Bound.YMin >= 0 && a.Bound.ZMax > mTech.FMachine.OpenHeight * 1.5))
			penalty.Add(FTPenalty.EIssue.FlangeTooHigh, idx);
		if (!ok && SkipReason == FoldOp.ESkipReason.None)
			SkipReason = FoldOp.ESkipReason.JawCrash;
		return ok;
	}

	internal void AddGripperOverrun(FTPenalty penalty) => penalty.Add(FTPenalty.EIssue.GripperOverrun, Index);

	/// <summary>The FoldOp this candidate becomes in the fold sequence.</summary>
	public FoldOp BakeOp()
	{
		var op = new FoldOp(mTech, Flexes);
		op.IsProcessCSFlipped = mFlipped;
		op.SkipReason = SkipReason;
		if (IsSkipped) op.IsSkipped = true;
		if (UseENWForPrebend) op.UsesENWForPreBend = true;
		if (JawComposition != null) op.JawComposition = JawComposition;
		if (!ZBWLeft.IsNaN()) op.ZBWLeft = (float)ZBWLeft;
		if (!ZBWRight.IsNaN()) op.ZBWRight = (float)ZBWRight;
		if (NeedsNewCore) op.NewCore = true;
		return op;
	}
}
