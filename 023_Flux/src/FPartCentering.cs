using Flux.Hula;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux;

public class FPartCentering {
	public enum ELoadMode {
		Manual
	,	KB40Front
	,	KB40Back
	,	KB40Right
	,	KB40Bottom
	}
	private CoordSystem mCenter;
	private Pline _gaugingOutline;
	private Pline _frontGaugingOutline;
	private List<FoldTech.KB40Memo> mKB40Stacks;
	private readonly Pline mOutline0;
	/// <summary>
	/// As laid flat, is the part upside down in the reference frame (X positive in viewer direction)?
	/// </summary>
	private bool? _flipFlat;

	//----------
	public FoldTech Owner;
	/// <summary>
	/// Is the initial rotate 90°-away from the back gauger? Must be serialized.
	/// </summary>
	private bool? _skipInitialRotate;



	//----------
	/// <summary>
	/// Hash of all the fields that should be duplicated throughout the cycle, for comb hole alignment, etc.
	/// </summary>
	private Dictionary<string, object> _legacy;
	private Point2 _kb40Offset = Point2.Nil;
	private Point2 mROffset = Point2.Nil;
	private double _rotorZMax = Double.NaN;
	/// <summary>
	/// Tri-state: -1 is untested; 0 is no; 1 is yes.
	/// Corresponds to QPartHoldWithRotor.
	/// </summary>
	private int mHoldWithRotor = -1;



	//==================== Lifetime (X) ====================
	[Flux.Used]
	private FPartCentering() { }

	internal FPartCentering(FoldTech owner) {
		Owner = owner;
		Part part = owner.Owner;
		Model3 model = part.Model;
		Drawing2 unfolding = part.GetCanonicalUnfolding();
		Pline baseOutline = unfolding.SafeOuterPline.Clone().EnsureCCW();

		PoseSheet flatPose = new PoseSheet(model, PoseSheet.ETech.Model);
		E3Plane baseplane = model.Baseplane;

		Matrix3 modelWorldToMc = flatPose[baseplane].XfmToMC.GetInverse();

		mCenter = CoordSystem.World * modelWorldToMc;
		mCenter.Org = Owner.CenterDecal;
		Point2 centerPix2d = flatPose[baseplane].XfmToMC.Flatten(mCenter.Org);

		// The outline is moved so that the centre's 2D projection becomes the origin; every later
		// rotation of Outline0 turns about that centre.
		mOutline0 = baseOutline.Move(-centerPix2d.X, -centerPix2d.Y);

		Matrix3 xWorldToMc = Owner.Ops[0].ZeroPoseSheet[baseplane].XfmToMC;
		// If the centre's Z axis maps to negative Z in the first op's zero pose, the part lies
		// upside down. The outline is mirrored and the frame is rebuilt with X reversed so that
		// outline and frame stay in agreement.
		if ((mCenter.VecZ * xWorldToMc).Z < 0) {
			mOutline0 = mOutline0.Xform(Matrix2.HMirror);
			mCenter = new CoordSystem((Point3) centerPix2d, -Vector3.XAxis, Vector3.YAxis) * modelWorldToMc;
		}
		if (mOutline0.IsOpen)
			mOutline0.Close();
		mOutline0.Freeze();
	}
	public CoordSystem Center {
		get {
			// It's still possible for it to be empty, but don't take
			// FX.Cached because we can't store it since assignment is allowed.
			if (mCenter.Org.IsNil)
				mCenter.Org = new FPartCentering(Owner).Center.Org;
			return mCenter;
		}
		set {
			mCenter = value;
		}
	}
	public double KB40StackTheta => Owner.Loading.KB40StackTheta;
	public bool KB40Flipped => Owner.Loading.KB40Flipped;
	public Pline GaugingOutline {
		get {
			if (_gaugingOutline == null) {
				FLoadStage ld = Owner.Loading;
				double angle = ld.AtFront ? ld.FrontGauge.Theta : ld.BackGauge.Theta;
				_gaugingOutline = Outline0.Clone().Rotate(angle);
			}
			return _gaugingOutline;
		}
	}
	public Pline FrontGaugingOutline =>
		_frontGaugingOutline ??= Outline0.Clone().Rotate(FrontGaugingTheta);
	public double GaugingTheta => Owner.Loading.FrontGauge.Theta;
	public double FrontGaugingTheta => Owner.UnskippedSections.ElementAtOrDefault(FrontGaugingSectionIndex)
		?.Centering.Theta
		?? GaugingTheta;
	/// <summary>
	/// The cached outlines depend on the gauge theta, so they are dropped along with the load
	/// caches.
	/// </summary>
	public void FrontGaugeThetaChanged() {
		_gaugingOutline = null;
		_frontGaugingOutline = null;
		DirtyPartLoad();
		Owner.DirtyPartLoad();
	}
	public int GaugingSectionIndex =>
		Owner.UnskippedSections.FindIndex(a => Math.Cos(a.Centering.Theta - GaugingTheta) < -(1-1e-5));
	public int FrontGaugingSectionIndex {
		get {
			int result = GaugingSectionIndex;
			// For CCLL parts operating "from the front" as previously computed, if the second side has the gaughing (back) theta,
			// that is the first side. So we have to special case 'FrontGaugingTheta' for this situation, and the following yields...
			if (Owner.IsCCLL && result > -1) {
				// Returns the unchanged index if the gauging section is not found.
				FoldSection section = Owner.UnskippedSections.ElementAtOrDefault(GaugingSectionIndex);
				if (section == null) return result;
				int nextSectionIndex = Owner.UnskippedSections.FindIndex(s => s.Name0.Equals('L'));
				if (nextSectionIndex > -1)
					result = Owner.UnskippedSections.FindIndex(s => Math.Cos(s.Centering.Theta - Owner.UnskippedSections.ElementAtOrDefault(nextSectionIndex).Centering.Theta) < -(1-1e-5));
			}
			return result;
		}
	}
	public IEnumerable<FoldTech.KB40Memo> KB40Stacks => mKB40Stacks ??= new List<FoldTech.KB40Memo>();
	public ELoadMode KB40LoadMode => (ELoadMode) Owner.Loading.Style;
	/// <summary>
	/// Always gives the KB40Offset as 'as-if-mounted'! In structure, this should be a property of FLoadStage.
	/// </summary>
	public Point2 KB40Offset => FX.Cached(ref _kb40Offset, () => {
		FoldSection side0 = Owner.Sections.First();
		switch (KB40LoadMode) {
		case ELoadMode.KB40Front: {
			// When the stack theta matches the first side, the gauging section's shift is used
			// directly instead of rotating side0's.
			if (BA.AngleEQ(KB40StackTheta, side0.Centering.Theta)) {	// In some situations, we just don't have the center shift for the first side...
				if (Owner.FindSection(GaugingTheta) is FoldSection kb40Sect)
					return (Point2) kb40Sect.CenterShift;
				return Point2.Zero;
			}
			// Side0's shift is turned from its own theta to the stack theta.
			return (Point2) side0.CenterShift * Matrix2.Rotation(KB40StackTheta - side0.Centering.Theta);
		}
		case ELoadMode.KB40Back: {
			if (Owner.FindSection(KB40StackTheta) is FoldSection kb40Sect)
				return (Point2) kb40Sect.CenterShift;
			if (Owner.FindSection(BackGaugingTheta) is FoldSection backGaugeSect)
				return (Point2) backGaugeSect.CenterShift * Matrix2.Rotation(KB40StackTheta - BackGaugingTheta);
			return Point2.Zero;
		}
		default: {
			return Point2.Zero;
		}
		}
	});
	public double BackGaugingTheta => Owner.Loading.BackGauge.Theta;
	public Pline Outline0 => mOutline0;
	public Matrix3 PartShiftAtCentering {
		get {
			FoldOp opBeingRotated = Owner.Ops[0];
			E3Plane baseplane = Owner.Model.Baseplane;
			Point3 hubOrgInWorld = Center.Org * opBeingRotated.ZeroPoseSheet[baseplane].XfmToMC;
			double gaugingTheta = GaugingTheta;
			double initialRotateTheta = opBeingRotated.Section.Centering.Theta;
			// This is easier and much more consistent than trying to compute it here. This is what
			// we use in rendering, so this is likely the offset we place the part where desired.
			Point2 rOffset = ROffset.Rotate(initialRotateTheta - gaugingTheta);

			// This is projecting the hub position into the "front" ICS (of the front-initial-rotate sheetclamp)
			hubOrgInWorld.Z = 0;
			hubOrgInWorld.X += rOffset.X;
			hubOrgInWorld.Y += rOffset.Y;
			Point3 hub極CenterICS = Geo.P3(0, FoldUtil7K.HubYForCentering(Owner), 0);
			hub極CenterICS.Y += ROffset.Y;
			double deltaZRot = GaugingTheta - opBeingRotated.Section.Centering.Theta;
			return Matrix3.Translation(hub極CenterICS - hubOrgInWorld)
				* Matrix3.ZRotation(hub極CenterICS, deltaZRot);
		}
	}
	public Point2 Left => (Point2)Owner.Loading.FrontGauge.Left;
	public Point2 Right => (Point2)Owner.Loading.FrontGauge.Right;
	public bool Notch => Owner.Loading.FrontGauge.Kind == FoldGaugePos.EKind.Notch;
	public bool FlipFlat =>
		FX.Cached(ref _flipFlat, () => {
			Model3 model = Owner.Model;
			E3Plane baseplane = model.Baseplane;
			PoseSheet flatPose = new PoseSheet(model, PoseSheet.ETech.Model);
			Matrix3 modelWorldToMc = flatPose[baseplane].XfmToMC.GetInverse();
			CoordSystem flatCenter = CoordSystem.World * modelWorldToMc;
			Matrix3 xWorldToMc = Owner.Ops[0].ZeroPoseSheet[baseplane].XfmToMC;
			return (flatCenter.VecZ * xWorldToMc).Z < 0;
		});
	/// <summary>
	/// Computes the coordinate for the hydraulic plates. The result is in the same frame that the hydraulic plates use,
	/// the geo frame. In this function, we need to compute the initial rotate point in the ADB 'holding frame'.
	/// This is not the R(Ax) frame, which is constant-offset from X=0, but uniquely dependent on the ADB angle.
	/// Also, this isn't the "As-If Mounted" frame, since in 7K, the part flips between the first-initial hold,
	/// and the second-initial hold, depending upon whether it is being held between "CCL" or "CLCL" pliers.
	/// Some parts have no second-initial hold. Furthermore, none of that accounts for the validations we perform.
	/// This location is as simple as the hub center. In this frame, it is always rotated some multiple of 90°
	/// depending upon our ADB point. Btw, this can make -that– easier to figure out, since we can remove the rotation first.
	/// </summary>
	public Point2 ROffset {
		get {
			// OACS holds the part so KB40Offset is 'already resolved' as required by this function's contract.
			if (KB40LoadMode == ELoadMode.KB40Front)
				return KB40Offset;
			// Nil marks the value as unset. It becomes Zero first, so a failed X check still
			// leaves a defined result.
			if (mROffset.IsNil) {
				mROffset = Point2.Zero;
				var side0 = Owner.Sections.First();
				double gauging = Owner.UsingKB40 && Owner.Loading.AtBack ? BackGaugingTheta : GaugingTheta;
				double initial = side0.Centering.Theta;
				// Computed by the fold loop, this is hub(from)-relative and therefore not static with respect to the bending Z rotate.
				Vector2 vector = side0.CenterShift.Rotated(gauging - initial);
				// When the gauging and initial angles match, Y is forced to zero so the offset
				// cannot build up.
				if (gauging.EQ(initial))	// Without this enforcement, the initial offset from the hub tends to accumulate regardless of this factor.
					vector.Y = 0;
				mROffset = Geo.P2(0, vector.Y);
				// The X-shift can get away from us when it's too large for the front-bend-support.
				if (!vector.X.IsZero(0.01)) {
					FoldMachine7K machine = (FoldMachine7K) Owner.FMachine;
					// The X shift is kept only if both front-gauge fingers stay inside the FrontG
					// X stroke once shifted. Otherwise only the Y part applies.
					if (machine.FrontG.XStroke.Contains(Right.X - vector.X) && machine.FrontG.XStroke.Contains(-(Left.X - vector.X)))
						mROffset = (Point2) vector;
				}
			}
			return mROffset;
		}
		set => mROffset = value;
	}
	public double RotorZMax {
		get => FX.Cached(ref _rotorZMax, () => {
			FoldMachine7K machine = (FoldMachine7K) Owner.FMachine;
			FoldOp op = Owner.LastValidOp;
			// A Z span of 40 gives 55; a minimum below -2 adds 15 more, giving 70. The result is
			// clamped to 15..RotorZ.Max and rounded.
			double height = op.OnePoseSheet.Bound.ZSpan.Length + 15;		// This was 10 for HW/FT parts = Thickness, 0 for OB45.
			if (op.OnePoseSheet.Bound.ZSpan.Min < -2)
				height += 15;
			return height.Clamp(15, machine.RotorZ.Max).Round();
		});
		set => _rotorZMax = value;		// If you dirty this, be sure you dirty SheetClampDirective.
	}
	/// <summary>
	/// EAdbStrategy { NA, CenterOnly, OneHand, TwoHands, Align, SplitCCLL, CustomClamp, StackKB40, TwoHandsWithPivot }
	/// This does NOT appear in the 7K FLD-Sheets.
	/// </summary>
	public bool HoldWithRotor {
		get {
			// -1 means untested. The result is stored as 0 or 1, so it is worked out once until
			// DirtyPartLoad.
			if (mHoldWithRotor == -1) {
				mHoldWithRotor = 0;

				// When we first use this during parameterization, we'll detect a likely snip, lose all
				// the sections in the loop before it, and use QPartHoldWithRotor, which parameter loop ignores.

				// SplitCCLL is very different from TwoHand, if you start to do this for all machines that use SplitCCLL,
				// you need to look closely at how it's done here, for the old machines. And also, there's no way in the
				// 7K that the old style two-hand SplitCCLL is possible.

				if (Owner.FMachine.HasCTypeRotor) {
					if (Owner.Ops[0].HoldWithRotor) {	// This has been vetted by the SnipRight code.
						mHoldWithRotor = 1;
					}
				}
			}
			return mHoldWithRotor == 1;
		}
	}
	public bool SkipInitialRegrip {
		get {
			if (KB40LoadMode == ELoadMode.KB40Back && BA.AngleEQ(KB40StackTheta, BackGaugingTheta))
				return true;
			if (Owner.FirstSide.GripType.NonStd())
				return false;
			return !UseRearPliers && SkipInitialRotate;
		}
	}
	public bool SkipInitialRotate =>
		FX.Cached(ref _skipInitialRotate, () => {
			// A back KB40 load was intended to help us skip the regrip.
			if (KB40LoadMode == ELoadMode.KB40Back && BA.AngleEQ(KB40StackTheta, BackGaugingTheta))
				return true;

			double gaugerTheta = Owner.Loading.AtFront ? GaugingTheta : BackGaugingTheta;
			return BA.AngleEQ(Owner.FirstSide.Centering.Theta, gaugerTheta);
		});
	public bool UseRearPliers => Owner.Loading.UseRearPliers();
	/// <summary>
	/// Cleanly combined, this looks like: 'Vector2 FGComputed() => QPSideRotorY + ShiftSideCenterInX() + ShiftSideCenterInY();'.
	/// </summary>
	public void FGComputed() {
		List<FoldSection> sections = Owner.UnskippedSections;

		// Iterate over sides from last to first.
		for (int n = sections.Count - 1; n >= 0; --n) {
			ShiftSideCenterInX(sections, n);

			// Try to shift out, and secondarily try to shift in if it wouldn't go out.
			if (!ShiftSideCenterInY(sections, n, false, DRange.Empty))
				ShiftSideCenterInY(sections, n, true, DRange.Empty);
		}

		// After computing the center shift of every op, we might find that it makes sense to remove a couple
		// double initial rotations and swap them with a single plier hold.
		for (int n = 1; n < sections.Count; ++n)
			TryReduceTwoRotations(sections, n);

		// The initial pair is reduced only after every later pair has been handled.
		TryReduceTwoInitialRotations(sections);

		sections[0].Dirty(FoldSection.ED.RotateCenter);
	}
	/// <summary>
	/// Nil, null and -1 are the unset markers that the lazy getters test. Resetting them forces
	/// recomputation.
	/// </summary>
	public void DirtyPartLoad() {
		mROffset = Point2.Nil;
		_skipInitialRotate = null;
		_kb40Offset = Point2.Nil;

		Owner.FirstSide.NeedsTwoRotations = false;
		mHoldWithRotor = -1;
	}
	public FoldTech.KB40Memo FindStack(double theta, ELoadMode mode, bool flipped) =>
		KB40Stacks
			.FirstOrDefault(a => BA.AngleEQ(a.StackTheta, theta) && a.Mode == mode && a.Flipped == flipped);
	public FoldTech.KB40Memo GetActiveStack() => FindStack(KB40StackTheta, KB40LoadMode, Owner.Loading.KB40Flipped);
	public void UpdateKB40Stack() {
		FoldTech.KB40Memo memo = GetActiveStack();
		if (memo == null) {
			memo = new FoldTech.KB40Memo(Owner);
			mKB40Stacks.Add(memo);
		}
		memo.CopyFrom(this, Owner.QPalletPart);
	}
	public bool KB40GaugeErr {
		get {
			FoldOp op0 = Owner.Ops[0];
			return KB40LoadMode == ELoadMode.KB40Front && (op0.ErrFGDisengaged | op0.ErrFGPartCrash);
		}
	}
	/// <summary>
	/// OK, we're still only in the position where setting this outside of applying a static load, will potentially
	/// have weird consequences. Where would we risk applying KB40 Load Offset with a single side selected that isn't
	/// the initial rotate, and is it habit-changing, etc.? From contexts, I think we want to be able to set the
	/// KB40StackTheta directly (without shifting out the load,) but the SkipInitialRotate is not computed correctly
	/// for a subsidiary theta if the initial rotate hasn't been changed yet, so we can't setem here.
	/// </summary>
	public void SwitchToKB40StackTheta(double angle, ELoadMode mode, bool flipped) {
		FoldTech.KB40Memo match = FindStack(angle, mode, flipped);
		FLoadStage load = Owner.Loading;

		void ComputeKB40Load(double stackAngle, ELoadMode mod, bool flip) {
			load.Style = (FLoadStage.EStyle) mod;
			if (mod == ELoadMode.KB40Back) {
				// A back load takes its gauge theta from the first side.
				load.SetBackGaugeTheta(Owner.FirstSide.Centering.Theta);                    // Always specifically assigned when setting this.
			}
			else {
				new FoldFGPlacer(Owner).Apply(stackAngle);
			}

			load.KB40StackTheta = stackAngle;
			load.KB40Flipped = flip;
		}

		// No stored stack matches, so the load is computed and recorded, and a later FindStack
		// with the same angle, mode and flip finds it.
		if (match == null) {
			ComputeKB40Load(angle, mode, flipped);
			match = new FoldTech.KB40Memo(Owner);
			match.CopyFrom(Owner.Centering, Owner.QPalletPart);
			mKB40Stacks.Add(match);
		}
		else {
			load.Style = (FLoadStage.EStyle) match.Mode;
			if (KB40LoadMode == ELoadMode.KB40Back)
				load.SetBackGaugeTheta(match.CenteringTheta);
			else {
				// Stored front-gauge positions are reused; without them the placer recomputes.
				if (match.FGPos != null)
					load.FrontGauge = new(load, angle, match.FGPos[0], match.FGPos[1], match.FGNotch);
				else
					new FoldFGPlacer(Owner).Apply(angle);
			}
			load.KB40StackTheta = angle;
			load.KB40Flipped = match.Flipped;
		}

		// There is a lot of traffic in the FSideCentering layer between these two call sites, so ... this is fine.
		Owner.Ops[0].Section.Centering.RotorY = double.NaN;
		Owner.Ops[0].Dirty(EFStatus.RotateOverflow | EFStatus.GripperCrash | EFStatus.GripperOverrun);

		Owner.Loading.Dirty();
	}



	//==================== PostLoad (PSTL) ====================
	
	[PostLoad]
	private void PostLoad(Dictionary<string, object> data) {
		// Only a non-blank dictionary is copied; otherwise Legacy falls back to NoExtra.
		if (!data.IsBlank()) {
			_legacy = new Dictionary<string, object>();
			foreach (var(a,b) in data)
				_legacy.Add(a, b);
		}
	}
	/// <summary>
	/// Fields left over from loading that were not otherwise consumed.
	/// </summary>
	public IReadOnlyDictionary<string, object> Legacy => _legacy ?? AuCurl.NoExtra;



	//==================== Private Methods ====================

	private void ShiftSideCenterInX(List<FoldSection> secs, int n)
	{
		static int OpPenalty(FoldOp op) {
			int u = 0;
			if (op.ErrJawCrash)
				u += 4;
			if (op.ErrSpanTooShort)
				u += 2;
			else if (op.WarnSpanShort)
				u += 1;
			return u;
		}

		FoldSection section = secs[n];
		E3Plane baseplane = Owner.Model.Baseplane;
		PoseSheet flatPose = section.Ops[0].ZeroPoseSheet;
		Matrix3 xWorldToMc = flatPose[baseplane].XfmToMC;
		Point3 hubCenterⲧCenter = Center.Org * xWorldToMc;
		Point2 currentOffset = (Point2) hubCenterⲧCenter + section.CenterShift;
		// Offsets within 1 of zero are left alone.
		if (!currentOffset.X.IsZero(1)) {
			section.Ops[0].Dirty(EFStatus.StepList);

			// OpPenalty weights a jaw crash at 4, too short a span at 2 and a short span at 1. The
			// shift is backed off when the sum rises.
			int beforeCount = section.Ops.Sum(OpPenalty);	// Some trouble indicators.

			section.ShiftX(-currentOffset.X);

			int afterCount = section.Ops.Sum(OpPenalty);

			// In the case that this side shift has made things overly problematic, we may have to back it down.
			if (afterCount > beforeCount) {
				Vector2 place = section.CenterShift;
				place.X -= currentOffset.X;
				// There is no later section for the last side, so it keeps the whole backed-off
				// shift.
				if (n < secs.Count - 1) {				// Modify the later adjacent section to share the work load.
					FSideCentering adjCen = secs[n + 1].Centering;
					if (Math.Cos(adjCen.Theta - section.Centering.Theta) < -(1-1e-5)) {
						// The work is only shared when the adjacent section's X shift already
						// nearly cancels this one, within 0.4.
						if (adjCen.CenterShift.X.EQ(-place.X, 0.4)) {
							double halfShift = (adjCen.CenterShift.X - place.X) / 2;
							// The later section faces the opposite way, so the two shifts should
							// be equal in magnitude and opposite in sign. With adjacent X 10 and
							// place.X -10.3, halfShift is 10.15, giving 10.15 and -10.15.
							Vector2 adjShift = adjCen.CenterShift;
							adjShift.X = halfShift;
							adjCen.CenterShift = adjShift;
							place.X = -halfShift;
						}
					}
				}
				section.CenterShift = place;
			}
		}
	}
	public bool ShiftSideCenterInY(List<FoldSection> sides, int n, bool ignoreHoles, DRange allowed) {
		FoldSection section = sides[n];
		FSideCentering cen = section.Centering;

		if (allowed.IsEmpty)
			allowed = new(-99999, 99999);

		// When the next side needs two rotations, this side is rotated at the end. Its outlines
		// and pose then come from the next side and from the final op.
		bool isRotatedAtEnd = n < sides.Count - 1 && sides[n + 1].NeedsTwoRotations;
		FoldSection backRotateSection = isRotatedAtEnd
			? sides[n + 1]
			: sides[n];

		// If ignoreHoles is true, we have 2-3 trailing holes that we would like to ignore, which this enables. Otherwise
		// we'll try hard to get the comb holes in place and be unable to do so.
		Pline[] backOutlines = ignoreHoles
			? backRotateSection.Centering.BaseOutlineNoHoles
			: backRotateSection.Centering.BaseOutline;

		// Baseplane contours bounded by a line segment in machine space which is
		// perpendicular to the back gauge line, passing through 'cen0'. Intersection of the allowed Y
		// ranges for three lines 25mm apart to make sure we have clearance.
		List<DRange> gapsInY = new List<DRange> { new DRange(-99999, 99999) };
		// cen0 is the current centre shift rotated back by the side's theta, into the frame the
		// outlines use.
		Point2 cen0 = (Point2) ((Vector2)cen.CenterShift).Rotated(-cen.Theta);
		Point2 cen1 = cen0.RadialMove(1, Math.PI/2 - cen.Theta);
		double adjust = cen0.AngleTo(cen1) + Math.PI/2;
		for (int i = -1; i <= 1; ++i) {
			Point2 aCen0 = cen0.RadialMove(25*i, adjust);
			Point2 aCen1 = cen1.RadialMove(25*i, adjust);

			List<double> intersections = new List<double>();		// We need only an open range.
			foreach (Pline pl in backOutlines) {
				List<Tuple<Point2, int>> inter = pl.GetIntersections(aCen0, aCen1, true);
				// Intersections are paired as entry and exit, so an odd count (a tangent or a
				// corner hit) would misalign the pairs; that outline is skipped for this line.
				if (!inter.Count.IsOdd())
					intersections.AddRange(inter.Select(a => a.Item1.LieOn(aCen0, aCen1)).ToList());
			}
			intersections.Sort();
			List<DRange> aAllowed = new List<DRange>();
			for (int j = 0; j < intersections.Count; j += 2)
				aAllowed.Add(new(intersections[j], intersections[j + 1]));

			// Gaps closer than 5 are merged, and only gaps longer than 80 survive. Each of the
			// three lines, 25 apart, must agree for a Y range to stay.
			aAllowed = aAllowed.Merge(5).Where(a => a.Length > 80).ToList();

			gapsInY = DRange.Intersection(gapsInY, aAllowed);
		}
		gapsInY = gapsInY.Where(a => a.Length > 80).ToList();

		// Build plines that would intersect the two spanning rays to help make a custom-intersection function.
		E3Plane baseplane = Owner.Model.Baseplane;
		List<Pline> basePlines = new List<Pline>();
		PoseSheet poseAtNow = section.Ops[0].ZeroPoseSheet;
		if (isRotatedAtEnd)
			poseAtNow = section.Ops.Final().OnePoseSheet;
		PoseSheet poseAtFlat = Owner.FlatPose;
		// We can't use the part in the PoseSheet, but this is probably faster than PoseSheet.FromLies
		PoseSheet poseAtFlex = poseAtFlat.WithLies(BA.MakeArray(1.0, poseAtFlat.Flexes.Length));
		Point3 hubCenterLocationInPoseEstWorld = Owner.Centering.Center.Org * poseAtFlat[baseplane].XfmToMC;
		bool flipFlat = Owner.Centering.FlipFlat;
		Bound3 partSpan = Bound3.Empty;
		foreach (var entry in poseAtNow.Entries) {
			if (entry.Ent is E3Plane planar) {
				// Skip unfold lines in the baseplane
				if (entry.Bound.ZMax < Owner.Thickness * 2.1)
					continue;
				Matrix3 xform = planar.Xfm * poseAtFlex[planar].XfmToMC * Matrix3.Translation(-hubCenterLocationInPoseEstWorld.X, -hubCenterLocationInPoseEstWorld.Y, 0);
				if (flipFlat)
					xform *= Matrix3.Rotation(EAxis.Y, Math.PI);		// By Observation!
				partSpan.Union(planar.GetBound(xform));
				Pline p = planar.Contours[0] * xform;
				basePlines.Add(p);
			}
		}

		// Rough in the forbidden ranges of the step's own earlier bends.
		List<DRange> interferenceRanges = new List<DRange>();
		foreach (Pline p in basePlines) {
			List<Tuple<Point2, int>> inter = p.GetIntersections(cen0, cen1, true);
			if (!inter.Count.IsOdd()) {		// For y cross on inside and then outside for example.
				var interPoints = inter.Select(a => a.Item1.LieOn(cen0, cen1)).ToList();
				for (int i = 0; i < interPoints.Count; i += 2)
					interferenceRanges.Add(new(interPoints[i], interPoints[i + 1]));
			}
		}
		// Inflate the interference ranges for clearance and remove them from gapsInY.
		interferenceRanges = interferenceRanges.Select(a => a.InflatedL(55)).Merge(0.1);

		foreach (var badRange in interferenceRanges)
			DRange.Subtract(gapsInY, badRange);

		double bestOffset = 1e9;

		List<double> vertices = new();
		foreach (var badRange in interferenceRanges) {
			vertices.Add(badRange.Min);
			vertices.Add(badRange.Max);
		}
		for (int i = 0; i < gapsInY.Count; ++i) {
			double shiftTarget = 1e9;
			DRange range = gapsInY[i];

			// Fudge if we can, otherwise recapture enough span to prevent SpanTooShort concerns.
			int shiftAmount = 0;
			bool useFudgeMin = vertices.Any(a => a.EQ(range.Min, 0.1));
			bool useFudgeMax = vertices.Any(a => a.EQ(range.Max, 0.1));
			// When both ends of a gap touch an inflated bend range, the gap is used as is. When
			// one end does, that end is trimmed by 5 and the other by 25. A gap touching neither
			// is trimmed by 35 on both sides.
			if (!(useFudgeMin & useFudgeMax)) {
				if (useFudgeMin) {
					range.Min += 5;
					range.Max -= 25;
					shiftAmount = 30;
				}
				else if (useFudgeMax) {
					range.Min += 25;
					range.Max -= 5;
					shiftAmount = 30;
				}
				else {
					range.Min += 35;
					range.Max -= 35;
					shiftAmount = 20;
				}
			}
			// This moves the gap's near end away from zero one unit per step, up to shiftAmount
			// steps, while more than 2 of length remains. A gap straddling zero is untouched.
			for (int j = 0; j < shiftAmount; ++j) {
				if (range.Length <= 2)
					break;
				if (range.Min > 0)
					range.Min++;
				else if (range.Max < 0)
					range.Max--;
			}
			if (range.Max > range.Min) {
				// Clamping zero into the gap gives the smallest shift that lands inside it.
				shiftTarget = 0d.Clamp(range);
				if (allowed.Contains(shiftTarget)) {
					// Shifting back-and-forth over clamps sometimes introduces perfectly aligned plierHoldsRequired errors.
					// This logic penalizes solutions below -800 by 10mm when comparing, and prefers a positive
					// solution over a negative one when the side is rotated at the end.
					double comparator = bestOffset;
					// Offsets below -800 compare 10 worse. With a best of -805 (compared as -815),
					// a candidate of 810 wins.
					if (comparator < -800)
						comparator -= 10;
					double candidate = shiftTarget;
					if (candidate < -800)
						candidate -= 10;
					bool preferred = Math.Abs(candidate) < Math.Abs(comparator);
					// A side rotated at the end prefers a positive target over a negative best,
					// whatever the magnitudes.
					if (isRotatedAtEnd && bestOffset < -1 && shiftTarget > 1)
						preferred = true;
					if (preferred)
						bestOffset = shiftTarget;
				}
			}
		}
		
        bool shift = false;
		// 1e9 means no gap was usable. A zero best also returns false, so FGComputed retries with
		// holes ignored.
		if (bestOffset < 1e8 && !bestOffset.IsZero()) {	// 1e8 = no preference
			Vector2 place = cen.CenterShift;
			// The shift is rounded to whole units before being stored.
			place.Y += bestOffset.Round();
            cen.CenterShift = place;
            shift = true;
		}
		return shift;
	}

	private static void TryReduceTwoRotations(List<FoldSection> secs, int n) {
		// A zero-span previous section takes the double rotation from this one.
		if (secs[n-1].Span.IsZero()) {
			secs[n-1].NeedsTwoRotations = true;
			secs[n].NeedsTwoRotations = false;
		}

		FoldSection section = secs[n];
		section.Dirty(FoldSection.ED.PrevRotateCenter);
		if (!section.NeedsTwoRotations || section.UseInterCenter)
			return;
		// A nonzero Y shift means the section is away from the back gauger, so the reduction does
		// not apply.
		if (!section.CenterShift.Y.IsZero(0.01))	// Something is, "Not at the back gauger."
			return;

		FoldSection backgrounder = secs[n - 1];
		double calca = backgrounder.Centering.Theta,
		       calcb = section.Centering.Theta;
		Vector2 backgrounderShift = backgrounder.CenterShift.Rotated(calcb - calca);
		Vector2 sectionShift = section.CenterShift;
		// The X shifts already match within 0.01, so the rotated previous shift is adopted whole.
		if (backgrounderShift.X.EQ(sectionShift.X, 0.01)) {		// The section is already at the back gauger and/or already has this same X shift.
			section.CenterShift = backgrounderShift;			// NOTE: Look how oddly similar this is to ReduceTwoInitialRotations.
			return;
		}

		Point2 sectionShiftPt = (Point2) sectionShift;
		Point2 gaugerLine1 = sectionShiftPt.RadialMove(100, Math.PI/2);
		Point2 backLine0 = ((Point2) backgrounderShift);
		double backLineAngle = (calcb - calca) + Math.PI/2;
		Point2 backLine1 = backLine0.RadialMove(100, backLineAngle);

		Point2 crossPoint = default;
		// This is where the gauger line through this shift crosses the rotated back line of the
		// previous section; parallel lines give no cross point.
		if (Geo.LineXLine(sectionShiftPt, gaugerLine1, backLine0, backLine1, out crossPoint)) {
			double drift = section.Centering.GetRotorFraction(crossPoint.Rotate(-calcb));
			// The cross point is taken only when its rotor fraction exceeds 0.8.
			if (drift > 0.8)
				section.CenterShift = (Vector2) crossPoint;
		}
	}
	private static void TryReduceTwoInitialRotations(List<FoldSection> secs) {
		// Anything similar: Try to improve the solution after shifting the part to the back gauge.
		FoldSection section0 = secs[0];
		if (!section0.NeedsTwoRotations || section0.UseInterCenter)
			return;
		// The two rotations can already share a plier hold, if they are for front and back!
		// That means that section1.CardinalDir is the inverse of section0.CardinalDir.
		// If this is not true (CCLLP), we want an intermediate X shift.
		bool shareHold = true;
		if (secs.Count > 1) {
			FoldSection	section1 = secs[1];
			// XOR with 2 (S) gives the opposite cardinal direction. Front and back sides can share one
			// plier hold.
			if (section0.CardinalDir != (section1.CardinalDir ^ 2))
				shareHold = false;
			// Any nonzero X shift already present is kept as it is.
			if (!section0.CenterShift.X.IsZero() || !section1.CenterShift.X.IsZero())	// If they're both already non-zero the solution has to be okay as-is.
				shareHold = false;
			if (shareHold)
				section0.CenterShift = Vector2.Zero;
		}
	}
}
