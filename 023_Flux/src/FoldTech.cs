using System.Collections.Immutable;
using System.IO.Compression;
using System.Xml.Linq;
using Flux.Hula;

namespace Flux;

#pragma warning disable 1574, 8618
/// <summary>Part foldability information. Owned by a part and generates the CAM code for offline folding.</summary>
public sealed partial class FoldTech :
	Tech,
	DorlaNiaRoot,
	ISheafEditFilter,
	ISheafEditListener
{
	// ISheafEditFilter defaults (moved here from the interface)
	public string? GetName(SH sh) { return null; }
	public bool GetRange(SH sh, ref double min, ref double max) { return false; }
	public List<object>? GetValues(SH sh) { return SheafEditFilter.GetValuesImp(sh); }

	private bool _active;
	private object? _agentState;
	private bool _applyingSolution;
	private FoldBGPlacer? _bgPlacer;
	private FoldMechanism? _checkMechanism;
	private FPartCentering? mCentering;
	private NFoldCrash? _crasher;
	private FCrashState? _crashState;
	private CoordSystem _center = new CoordSystem(Point3.Nil);
	private Point3 _centerDecal;
	private E3Thick[] _ents;
	private FErgoCentering? mErgoCentering;
	private PoseSheet? _flatPose;
	private FoldMachine? _fMachine;
	private bool _frameColliding;
	private bool _justCollided;
	private E3Plane? _gripPlane;
	private EFlags mFlags;
	private Collider? _gripperCollider;
	private bool? _isNonSimple;
	private int[] mJawComposition;
	private int[]? _jawCompositionSplit;
	private float _kFactor;
	private int mLeftSplit;
	private int mRightSplit;
	private Material? _material;
	private Model3 _model;
	private List<FoldOp> mOps;
	private Size2 _partSize;
	private Pline? _partBound;
	private Pline? _baseBound;
	private DRange _rotorYStroke = DRange.Empty;
	private List<FoldSection>? _sections;
	private EQStatus _qStatus;
	private KB40Pallet? _pallet;
	private FSimFrame _simFrame;
	private FoldMechanism? _simMechanism;
	private double mSimBladeLen;
	private double[]? _airGapTable;
	private float _springback;
	private FLoadStage? mLoading;
	private FUnloadInfo? mUnloading;
	private string mSolutionName;
	private List<FoldSection>? _unskippedSections;
	private ZBWCarrier[]? _zbwCarriers;
	private Collider[]? _zbwBladeColliders;
	private Collider[]? _zbwFrameColliders;
	private int[] mENWComposition;
	private Collider? _enwCollider;
	private float mENWLeftGap;
	private float mENWRightGap;
	private string mENWToolName;
	private ENWTool? _enwTool;
	private bool _enwToolValid;
	private Dictionary<ZBWMount, bool>? _excessZBW;
	private int _extraBHGap = -1;
	private LazyCall? _redraw;
	private object _repaintFlag = new object();
	private LazyCall? _nudge;
	private ImmutableArray<FSimStage> _stages;
	private bool r_codeDirty = true;
	private short mTryVacuum = -1;
	private float _upperJawShift = float.NaN;
	private float mUpperBHSplit = float.NaN;
	private ZBWMount[] mZBWMounts = Array.Empty<ZBWMount>();
	private double _enwHeight = double.NaN;
	private float mENWOffset = float.NaN;
	private readonly int[] _oneSel = new int[1];
	private List<FRotateStage> mRotations = new List<FRotateStage>();

	/// <summary>
	/// Takes the owner's model, marks its flexes as shared and caches its thick entities. Pre-bends
	/// whose radius is large for their angle are reclassified as bump bends.
	/// </summary>
	public FoldTech(Part owner, FoldMachine fmc) : base(owner)
	{
		(_model = owner.Model).MarkFlexShared();
		_ents = _model.Entities.OfType<E3Thick>().ToArray();

		var ff = _ents.OfType<E3Flex>().Reverse().ToArray();

		Machine = _fMachine = fmc;

		foreach (var f in ff)
		{
			// Clears any phase split left from an earlier setup, so no flex starts with a stale
			// pre-bend/post-bend split.
			f.PhaseSplits = null;

			if (f.Kind != E3Flex.EKind.PreBend)
				continue;

			var angle = f.Spine.Angle.R2D();
			// Shallower angles get a larger radius-to-thickness multiplier. Example: a 30°
			// pre-bend at 1.5 thickness gives mul 3.5, so the threshold is 1.5*3.5*2 = 10.5,
			// unless MinStepBendRadius+0.1 is larger.
			var mul =
				angle < 20
				? 5
				: angle < 35
				? 3.5
				: angle < 50
				? 2.15
				: angle < 65
				? 1.6
				: angle < 77
				? 1.4
				: 1.0;

			// The radius must exceed both limits before the flex becomes a bump bend. Otherwise it
			// stays a pre-bend.
			if (f.Spine.Radius > Math.Max(f.Spine.Thickness * mul * 2d, fmc.MinStepBendRadius + 0.1)) // MTS-23
				f.Kind = E3Flex.EKind.BumpBend;
		}

		Owner.ResetGAPStrategy(Part.EFlags.Clear);

		ACBInstalled = fmc.Settings.ZBWConfig.ACBLInstalled || fmc.Settings.ZBWConfig.ACBUInstalled; // MTS-34
	}

	private FoldTech() { }

	/// <summary>
	/// Checks are ordered from cheapest to costliest: thickness, then model preparation, then the
	/// unfold-based size limits.
	/// </summary>
	public static EResult PreBuildCheck(Part part, FoldMachine fmc)
	{
		var t = part.Thickness;
		// A 0.05 tolerance applies on both ends. Example: with MinThickness 0.5, a 0.46 sheet
		// passes and a 0.44 sheet is too thin.
		if (t < fmc.MinThickness - 0.05)
			return EResult.PartTooThin;
		if (t > fmc.MaxThickness + 0.05)
			return EResult.PartTooThick;

		var r = part.Model.PrepareForBendOrFold();
		if (r.IsBad())
			return r;

		// The model may not have been unfolded yet, so we unfold it just to exclude any EModelErrors.
		// Scratch and staples are likely to trigger, but they're no big deal for us.
		if (fmc.Rotary && part.DoUnfold(EDoFlags.Default) == EResult.OK)
		{
			var d = part.Model.FoldedMesh.Bound.Diagonal;
			if (fmc.Kind == FoldMachine.EKind.T7020 && d > 2640)
				return EResult.PartTooBig;
			if ((fmc.Kind is FoldMachine.EKind.T7030 or FoldMachine.EKind.T7030V2) && d > (fmc.Settings.UsingKB40 ? 3450 : 3460))
				return EResult.PartTooBig;

			// std for 125, 300, and 926 is 200mm wide and 145mm tall. we don't accept small parts, any more or less short is allowed
			var pl = part.Dwg!.SafeOuterPline;
			if (pl != null)
			{
				var obb = new OBBComputer(pl, 0.1).OBBSize;
				// With KB40 the height limit is 0, so only the 200 width limit can reject a part.
				if (fmc.HasFrontGauge && (obb.X < 200 || obb.Y < (fmc.Settings.UsingKB40 ? 0 : 145)))
					return EResult.PartTooSmall;
			}
		}

		return EResult.OK;
	}

	/// <summary>Whether the ACB module is installed.</summary>
	public bool ACBInstalled
	{
		get => Get(EFlags.ACBInstalled);
		set
		{
			// Ops are dirtied and a redraw is requested only when the flag actually changes.
			if (!Set(EFlags.ACBInstalled, value))
				return;

			mOps?.ForEach(a => a.ACBDirty());
			Redraw();
		}
	}

	public bool Active
	{
		get => _active;
		set => _active = value;
	}

	public bool AllOpsUseENW => mOps.All(a => a.IsSkipped || a.UsesENWTool);

	/// <summary>Information for the TDB agent. Managed by TDB.</summary>
	public object? AgentState
	{
		get => _agentState;
		set => _agentState = value;
	}

	public bool ApplyingSolution
	{
		get => _applyingSolution;
		set => _applyingSolution = value;
	}

	/// <summary>A helper BGoffset placer.</summary>
	public FoldBGPlacer BGPlacer => _bgPlacer ??= new FoldBGPlacer(this);

	/// <summary>The (3D) bound of the whole machine. It would not be a mess to use polyline3s instead here.</summary>
	public Bound3 Bound
	{
		get
		{
			if (FMachine != null)
			{
				// X spans the simulated blade length centred on zero. Example: a 3000 blade gives
				// -1500..1500.
				var bb = new Bound3(
					-mSimBladeLen / 2
					, -800
					, -200
					, mSimBladeLen / 2
					, 400
					, 300
				);
				if (Rotary)
				{
					bb.YMax = 0;
					bb.YMin = -2400;
				}
				if (FMachine.Kind == FoldMachine.EKind.T7020)
				{
					bb.YMin = -1800;
					bb.XMin = -800;
					bb.XMax = 800;
				}
				return bb;
			}
			else // if FoldMachine is null then FoldTech must have been constructed with FoldModel. use that bound.
				return mOwner.Model.Bound;
		}
	}

	public FoldMechanism CheckMechanism => _checkMechanism ??= FoldMachine.LoadMechanism(this, false);

	/// <summary>Part centering. For e.g. gauging, rotating, etc.</summary>
	public FPartCentering Centering
	{
		get => mCentering ??= new FPartCentering(this);
		set
		{
			mCentering = value;
			Sections.ForEach(a => a.Centering = null); // force to recreate the ones in the section
			mLoading?.Dirty();
		}
	}

	/// <summary>Part travel crash detector.</summary>
	public NFoldCrash Crasher => _crasher ??= new NFoldCrash(this);

	internal FCrashState CrashState => _crashState ??= new FCrashState(this);

	/// <summary>The 3D local coordinate system of the part.</summary>
	public CoordSystem Center
	{
		get
		{
			// A Nil origin marks the system as not yet computed. In the model-geometry case the
			// centering centre is returned and nothing is cached.
			if (_center.Org.IsNil)
			{
				if (FMachine.ModelGeometry)
					return Centering.Center;

				var sheet = new PoseSheet(Model, PoseSheet.ETech.Model, true);
				var bp = Model.Baseplane;
				var m = sheet[bp].XfmToMC.GetInverse();
				_center = new CoordSystem(bp.CenterPoint, Vector3.XAxis * m, Vector3.YAxis * m);
				var zh = Ops[0].ZeroPoseSheet[bp].XfmToMC;
				// If the local Z points against Z in the first op's zero pose, X is negated, which
				// also reverses Z so the two agree.
				if ((_center.VecZ * zh).Z < 0)
					_center = new CoordSystem(bp.CenterPoint, -Vector3.XAxis * m, Vector3.YAxis * m);
			}
			return _center;
		}
	}

	public bool UsingKB40Back =>
		mCentering != null
		&& mCentering.KB40Stacks.Any()
		&& mCentering.KB40LoadMode == FPartCentering.ELoadMode.KB40Back;

	/// <summary>Placement relative to best guess. Contains DOF for an R axis or an H axis, as in above.</summary>
	public Point3 CenterDecal
	{
		get
		{
			// Reading PartSize re-runs side naming when the size is stale, and that refreshes
			// _centerDecal.
			_ = PartSize; // be up to date
			return _centerDecal;
		}
		set
		{
			_centerDecal = value;
			// On a C-type rotor, a Nil origin forces the centering centre to be recomputed with
			// the new decal.
			if (mCentering != null && FMachine.HasCTypeRotor)
				mCentering.Center = mCentering.Center.WithOrg(Point3.Nil);
		}
	}

	public DRange RotorYStroke
	{
		get
		{
			// An empty range marks the value as not computed. Once set, it is reused.
			if (_rotorYStroke.IsEmpty)
			{
				if (FMachine is FoldMachine7K fmc)
				{
					_rotorYStroke = fmc.RotorY;
					if (FMachine.Kind == FoldMachine.EKind.T7020)
					{
						if (Ops.Any(a => a.IsHeelHem))
							_rotorYStroke.Max -= 5;
					}
					// A C-type rotor with the ENW tool caps Y max at -580.
					if (FMachine.HasCTypeRotor && UsesENWTool)
						_rotorYStroke.Max = -580;
				}
				else
					_rotorYStroke = new DRange(-10000, 10000);
			}
			return _rotorYStroke;
		}
	}

	/// <summary>Whether the code file is dirty.</summary>
	public bool CodeDirty
	{
		get => r_codeDirty;
		set
		{
			// A true value always redraws, marks the part dirty and fires FoldCode, even when the
			// code was already dirty. FoldCodeDirty fires only when the value changes.
			if (value)
			{
				Redraw();
				Dirty = true;
				// The author is stamped only for edits made outside part loading.
				if (Part.Loading == 0)
					Owner.Info.Dict["Author"] = FX.UserName;
				PFire(EProp.FoldCode);
			}
			if (value == r_codeDirty)
				return;
			r_codeDirty = value;
			PFire(EProp.FoldCodeDirty);
		}
	}

	public int ErrorCount => mOps.Sum(a => a.ErrorCount);

	public E3Thick[] Ents => _ents;

	/// <summary>Ergo center.</summary>
	public FErgoCentering ErgoCentering
	{
		get => mErgoCentering ?? (mErgoCentering = new FErgoCentering(this));
		set => mErgoCentering = null; // force to recreate by removing it.
	}

	/// <summary>The FX build number of the part. For backward compatibility.</summary>
	public int FXBuildNo => Owner?.Info.FXBuildNo ?? FX.BuildNo;

	/// <summary>A part pose for which all lies are full flat.</summary>
	public PoseSheet FlatPose => _flatPose ?? (_flatPose = new PoseSheet(Model, PoseSheet.ETech.Model, true));

	/// <summary>The folding machine that this tech is currently assigned to.</summary>
	public FoldMachine FMachine
	{
		get => _fMachine ?? (_fMachine = (FoldMachine)Machine!);
		set => Machine = _fMachine = value;
	}

	public bool FrameColliding
	{
		set
		{
			// JustCollided is set only on a false-to-true change. It stays set until someone
			// clears it through its own setter.
			if (!_frameColliding && value) // rising edge
				_justCollided = true;
			_frameColliding = value;
		}
	}

	/// <summary>Gripping flange.</summary>
	public E3Plane GripPlane
	{
		get
		{
			if (_gripPlane == null)
			{
				var op = LastValidOp;
				if (op != null)
					_gripPlane = op.Section.GripPlane;
				else
					_gripPlane = Model.Baseplane; // choose anything, dunno
			}
			return _gripPlane;
		}
	}

	public bool JustCollided
	{
		get => _justCollided;
		set => _justCollided = value;
	}

	/// <summary>Whether this part exceeds the length of the standard lower bending head or not.</summary>
	public bool HasExtraBHGap
	{
		get
		{
			// -1 means not computed; 1 and 0 cache true and false.
			if (_extraBHGap == -1)
				_extraBHGap = FMachine.UpperJaw.IsReducedSet switch { true => 1, _ => 0 };
			return _extraBHGap == 1;
		}
		set => _extraBHGap = value switch { true => 1, _ => 0 };
	}

	public bool HasTwoStations
	{
		get => Get(EFlags.TwoStations);
		set
		{
			// Station switching runs only when the flag actually changes.
			if (!Set(EFlags.TwoStations, value))
				return;
			if (value)
				SwitchToTwoStations();
			else
				SwitchToOneStation();
			PFire(EProp.FrameColl);
			CodeDirty = true;
		}
	}

	public Collider GripperCollider
	{
		get
		{
			if (_gripperCollider == null)
			{
				// Left grippers use the first section's collider. Right grippers use the second
				// section's collider when there are two stations.
				var c = Sections.First().Gripper.Collider;
				var c2 = c;
				if (HasTwoStations)
					c2 = Sections.ElementAt(1).Gripper.Collider;
				for (int i = 1; i <= SimMechanism.RailCount / 2; i++)
				{
					// Pairs sit symmetrically at 86, 273, 460… (step 187), each shifted by 20 on
					// rotary machines. Example: i=1 gives ±86 (±106 rotary) around TableShift.
					var x = (i - 1) * 187 + 86.0;
					if (FMachine.Rotary)
						x += 20;
					// the front gripper takes more space in X relative to front lift supports. The height is lower, that's it.
					// the back gripper does not grip in U and will push the U-groove off its resting position
					Collider.Concat(ref _gripperCollider, new Collider(c, Matrix3.Translation(-x + TableShift, 0, 0)));
					Collider.Concat(ref _gripperCollider, new Collider(c2, Matrix3.Translation(x + TableShift, 0, 0)));
				}
			}
			return _gripperCollider;
		}
		set => _gripperCollider = value;
	}

	public bool IsCCLL
	{
		get
		{
			var us = UnskippedSections;
			// True when the first unskipped side is a C side and some unskipped side is an L side.
			return us.Count > 1 && us[0].Name0 == 'C' && us.Any(a => a.Name0 == 'L');
		}
	}

	public bool IsLLCC
	{
		get
		{
			var us = UnskippedSections;
			return us.Count > 1 && us[0].Name0 == 'L' && us.Any(a => a.Name0 == 'C');
		}
	}

	public bool IsNonSimple
	{
		get
		{
			// True when an unskipped side has no cardinal direction (-1), or when two sides share
			// one. Each direction takes one bit of the mask.
			if (_isNonSimple == null)
			{
				_isNonSimple = false;
				var mask = 0;
				foreach (var sec in Sections)
				{
					if (sec.IsSkipped) continue;
					var dir = sec.CardinalDir;
					if (dir == -1)
					{
						_isNonSimple = true;
						break;
					}
					var mask2 = (1 << dir);
					if ((mask & mask2) != 0)
					{
						_isNonSimple = true;
						break;
					}
					mask |= mask2;
				}
			}

			return _isNonSimple.Value;
		}
	}

	/// <summary>
	/// Returns the <see cref="JawComposition"/> formatted in the manner with which it was famously
	/// used for 7020/7030 lift supports, which is to say only the header from -199 to 199 inclusive.
	/// </summary>
	public int[] JawCompositionHeader
	{
		get
		{
			var l = JawComposition.ToList();
			// If -199 is absent, IndexOf gives -1 and Skip(-1) keeps the whole list. If 199 is
			// absent, the tail is kept too.
			var i = l.IndexOf(-199);
			l = [.. l.Skip(i)]; // discard first part of the list
			i = l.IndexOf(199);
			if (i >= 0)
				l = [.. l.Take(i + 1)];

			return l.ToArray();
		}
	}

	/// <summary>The initial jaw composition to start with.</summary>
	public int[] JawCompositionStart
	{
		get
		{
			var jc = JawCompositionHeader;
			if (IsCCLL) return jc;

			// For B27 LL-CC parts, the header is padded with 160 pieces until it covers the
			// longest part side, limited to JawStdPieces per side.
			if (FMachine.ControlType == "B27" && IsLLCC)
			{
				var m = Math.Max(PartSize.X, PartSize.Y);
				var s = jc.Sum(Math.Abs);
				if (s + 5 >= m)
					return jc;

				var l = jc.ToList();
				var lPieces = FMachine.JawStdPieces;
				// Example: longest side 1000 and header sum 500 give n = (int)(500/160 + 1) = 4.
				// With no 160s yet, nr = 2 and nl = 2.
				var n = (int)((m - s) / 160.0 + 1.0);
				var l1 = l.Count(-160);
				var r1 = l.Count(+160);
				// nr is chosen so both sides end with about the same number of 160 pieces, clamped
				// to 0..n.
				var nr = ((-r1 + l1 + n) / 2).Clamp(0, n);
				var nl = n - nr;

				while (nl > 0 && l1 < lPieces)
				{
					// A missing border piece is added first and uses up one of the requested
					// pieces.
					if (!l.Contains(-199))
					{
						l.Insert(0, -199);
						nl--;
						continue;
					}

					l.Insert(0, -160);
					nl--;
					l1++;
				}

				while (nr > 0 && r1 < lPieces)
				{
					if (!l.Contains(199))
					{
						l.Add(199);
						nr--;
						continue;
					}

					l.Add(160);
					nr--;
					r1++;
				}

				return l.ToArray();
			}

			return FullPacked(jc).ToArray();
		}
	}

	/// <summary>Jaw composition along with border spaces, in base position.</summary>
	public int[] JawComposition
	{
		get => mJawComposition;
		set
		{
			// Setting an equal composition does nothing: ops are not reset and no events fire.
			if (mJawComposition.EQ(value))
				return;

			var old = mJawComposition;
			mJawComposition = value;
			_jawCompositionSplit = null;

			if (mOps != null)
			{
				foreach (var op in mOps)
				{
					// Ops from the first NewCore op onward keep their own composition and gaps.
					if (op.NewCore) // MTS-257
						break;
					op.ChangeJawComposition(old, mJawComposition);
					op.ResetAllGaps();
				}
			}

			// Cleared so UpperJawShift is recomputed from the new composition.
			_upperJawShift = float.NaN;

			PFire(EProp.JawCo);
			CodeDirty = true;
		}
	}

	/// <summary>Jaw composition minus the LeftSplit and RightSplit pieces.</summary>
	public int[] JawCompositionSplit
	{
		get
		{
			if (_jawCompositionSplit == null)
			{
				var l = JawComposition.ToList();
				// Removes LeftSplit pieces from the front and RightSplit pieces from the back. The
				// result is cached until the composition changes.
				for (int i = 0; i < LeftSplit; i++) l.RemoveAt(0);
				for (int i = 0; i < RightSplit; i++) l.RemoveLast();
				if (l.Count == 0) // having a pair with LeftSplit/RightSplits removed may result in them being equal and nothing left. use the whole thing then.
					l = JawComposition.ToList();
				_jawCompositionSplit = l.ToArray();
			}
			return _jawCompositionSplit;
		}
	}

	/// <summary>The center of the jaw relative to the universe.</summary>
	public float JawXCenterInMachine
	{
		get
		{
			if (FMachine.CenteredJaw)
				return 0;

			JawMinder.GetJawLandRSizes(mJawComposition, out var l, out var r);
			// Jaw ends are measured from the -82.5 reference. Example: l=500, r=300 gives -582.5
			// and 217.5, so the centre is -182.5.
			var jl = -82.5 - l;
			var jr = -82.5 + r;
			var j = (jl + jr) / 2;
			return (float)j;
		}
	}

	/// <summary>Material K factor computed by FoldModel.</summary>
	public float KFactor
	{
		get
		{
			// Zero marks the factor as not computed. A factor that is truly zero is looked up
			// again on every read.
			if (_kFactor == 0)
				_kFactor = (float)Material.GetFoldKFactor(Thickness);
			return _kFactor;
		}
	}

	/// <summary>Number of pieces that may safely be removed from the start of the jaw. May be useful when bending narrow hem flanges.</summary>
	public int LeftSplit
	{
		get => mLeftSplit;
		set
		{
			mLeftSplit = value;
			_upperJawShift = float.NaN;
		}
	}

	/// <summary>Number of pieces that may safely be removed from the end of the jaw. May be useful when bending narrow hem flanges.</summary>
	public int RightSplit
	{
		get => mRightSplit;
		set
		{
			mRightSplit = value;
			_upperJawShift = float.NaN;
		}
	}

	/// <summary>Lower jaw Y limit. The FoldMachine spec usually mentions the most limiting figure which might be wrong for parts with hem and/or complex folds.</summary>
	public float LowerJawYMin => Ops.Any(a => a.IsHeelHem) ? FMachine.LSupport.GripperYMax /*using Y max on purpose*/ : FMachine.Grip.YMaxNoLift;

	/// <summary>The current material.</summary>
	public Material Material => _material ?? (_material = Material.Find(mOwner.MatlName)!);

	public FoldSection? MGRefSide => Sections.FirstOrDefault(a => a.Name == "L1") ?? Sections.FirstOrDefault();

	public string TechMatl
	{
		get
		{
			// Falls back to the user-given name when the material is unknown or matches none of
			// the machine's materials.
			var s = mOwner.MatlName; // user-given
			var m = Material.Find(s);
			if (m != null)
			{
				// retrieve the canonical-case source-best equivalent, from the valid list of materials
				s = FMachine.Materials.FirstOrDefault(a => m.AltNames.Contains(a, StringComparer.OrdinalIgnoreCase));
				if (s == null) // if not in list, use original and hope for the best mapping
					s = mOwner.MatlName;
			}
			return s;
		}
	}

	/// <summary>The solid mesh that represents the folded transform of the part, with the XY plane at the "neutral line" of the sheet.</summary>
	public Model3 Model => _model ?? (_model = mOwner.Model);

	public IList<int> NonStdRadii
	{
		get
		{
			// The standard range runs from t-0.1 to 1.5t-0.1. Example: t=2 accepts about 1.9..2.9.
			// Hems and skipped ops are ignored.
			var r = new DRange(Thickness - 0.1, Thickness * 1.5 - 0.1);
			return mOps
				.Where(a => !a.IsSkipped && !a.IsHem && !r.Contains(a.Radius))
				.Select(a => a.SeqNo)
				.ToList();
		}
	}

	public bool NonRectangular
	{
		get
		{
			if (Centering == null)
				return false;
			var refS = Sections.FirstOrDefault(a => a.Name == "L1");
			var refTheta = refS?.Centering.Theta ?? Centering.GaugingTheta + Math.PI;
			foreach (var sec in UnskippedSections)
			{
				if (sec.Centering == null)
					return false;
				// The angle is normalised to 0..360. Only multiples of 90 within 0.01° count as
				// rectangular.
				var dt = Geo.NormalizeAngle(sec.Centering.Theta - refTheta).R2D();
				if (dt < -0.01)
					dt += 360;
				if (
					!dt.EQ(0, 0.01) &&
					!dt.EQ(90, 0.01) &&
					!dt.EQ(180, 0.01) &&
					!dt.EQ(270, 0.01)
				) return true;
			}
			return false;
		}
	}

	/// <summary>List of folds.</summary>
	public IReadOnlyList<FoldOp> Ops => mOps;

	public FoldOp? LastValidOp
	{
		get
		{
			for (int i = mOps.Count - 1; i >= 0; i--)
			{
				if (!mOps[i].IsSkipped)
					return mOps[i];
			}
			// When every op is skipped, the last op is returned. An empty op list throws here.
			return mOps[mOps.Count - 1]; // the last one, even if it's invalid
		}
	}

	public FoldSection LastSection => LastValidOp.Section;

	/// <summary>Part bound with half-corrected-for sides, or Size2.Zero if not determined yet.</summary>
	public Size2 PartSize
	{
		get
		{
			if (_partSize.IsZero)
			{
				// Side naming may dirty the part, so the previous clean state is restored.
				var wasDirty = Dirty;
				new SideNamer(this).Process();

				// this calculation shouldn't cause the part to "dirty"
				if (!wasDirty)
					Dirty = false;
			}
			return _partSize;
		}
		set
		{
			_partSize = value;
			if (mOps != null)
				mOps.ForEach(a => a.Dirty(EFDirty.PoseSheet)); // all of them are affected by a PartSize change
		}
	}

	public Pline? PartBound
	{
		get
		{
			_ = PartSize; // be uptodate
			return _partBound;
		}
		set => _partBound = value;
	}

	public Pline? BaseBound
	{
		get
		{
			_ = PartSize; // be uptodate
			return _baseBound;
		}
		set => _baseBound = value;
	}

	/// <summary>An object that the 3DView listens to, to repaint.</summary>
	public object RepaintFlag => _repaintFlag;

	/// <summary>List of folds, split into side groups.</summary>
	public IEnumerable<FoldSection> Sections => _sections ?? (_sections = Ops.Where(a => a.IsSectionStart).Select(a => a.Section).ToList());

	/// <summary>Quality assessment.</summary>
	public EQStatus QStatus
	{
		get
		{
			// The default value marks the status as not computed. Errors take precedence over
			// warnings and skipped ops.
			if (_qStatus == default)
			{
				_qStatus = EQStatus.OK;
				if (ErrorCount > 0)
					_qStatus = EQStatus.Error;
				else if (WarningCount > 0 || Ops.Any(a => a.IsSkipped))
					_qStatus = EQStatus.Warning;
			}

			return _qStatus;
		}
		set => _qStatus = value;
	}

	/// <summary>Pallet settings for the current persisted part.</summary>
	public KB40Pallet? QPallet
	{
		get
		{
			// A pallet exists only for rotary KB40 setups loading from the bottom or the back.
			if (!FMachine.Rotary || !UsingKB40)
				return null;
			switch (Centering.KB40LoadMode)
			{
				case FPartCentering.ELoadMode.KB40Bottom:
				case FPartCentering.ELoadMode.KB40Back:
					break;
				default:
					return null;
			}
			if (_pallet == null)
			{
				// it doesn't make sense for this to take a mechanism argument since fold routines need to generate data for pallets of all types.
				var xdoc = new XDocument();
				// The pallet is built from freshly generated geometry XML and kept until the
				// setter replaces it.
				xdoc.Add(new XElement("Modello"));
				new FoldCodeGeometryGenerator(this, xdoc.Root).Generate();
				_pallet = new KB40Pallet();
				_pallet.AddPart(this, xdoc.Root);
			}
			return _pallet;
		}
		set => _pallet = value;
	}

	public KB40Pallet.Data? QPalletPart
	{
		get => QPallet == null
			? null
			: QPallet.Parts.FirstOrDefault(a => a.StackTheta.AngleEQ(Centering.KB40StackTheta));
	}

	/// <summary>Whether the current setup uses a rotor, or not.</summary>
	public bool Rotary => FMachine.Rotary;
	/// <summary>The blade comes from the reverse side for the second half of a two-blade fold, which then runs with no air gap.</summary>
	public bool ReverseBladeApproach { get; set; }

	/// <summary>Code generation settings pertaining to the machine type.</summary>
	public FoldCAMSettings Settings => new(this);

	/// <summary>Code generation settings union of machine type, part site and FX.</summary>
	public FluxSettings FullSettings => new(this);

	/// <summary>A simulator frame.</summary>
	/// <remarks>The setter shall NOT clamp the value.</remarks>
	public FSimFrame SimFrame
	{
		get
		{
			// A frame whose stage is no longer in the sequence falls back to the first op.
			if (!Stages.Contains(_simFrame.Stage)) // stage got deleted or simplified out of code (or we are uninitialized)
				_simFrame = new FSimFrame(Ops[0]);
			return _simFrame;
		}
		set
		{
			// Equal frames and frames without a stage are ignored. SimStage fires only when the
			// stage itself changes.
			if (_simFrame.EQ(value))
				return;
			if (value.Stage == null) // happens when trying to set a different sim op out
				return;
			var old = _simFrame.Stage;
			_simFrame = value;
			PFire(EProp.SimFrame);
			if (old != _simFrame.Stage)
				PFire(EProp.SimStage);
		}
	}

	public FSimStage SimStage => SimFrame.Stage;

	public double SimulateLie
	{
		get
		{
			var sf = SimFrame;
			// The integer part is the step index within the stage, and the fraction is the lie.
			// Example: 2.25 means step 2 at lie 0.25.
			var i = sf.Stage.Steps.IndexOf(a => a.Phase == sf.Step.Phase);
			return i + sf.Lie;
		}
		set
		{
			var sf = SimFrame;
			var i = (int)value;
			// Indices past the last step are ignored.
			if (i >= sf.Stage.Steps.Count)
				return;
			var step = sf.Stage.Steps[i];
			SimFrame = new FSimFrame(step, value - (int)value);
		}
	}

	/// <summary>Machine mechanism for simulation purposes. Has extended jaw mobility to facilitate overtravel in the simulator.</summary>
	public FoldMechanism SimMechanism => _simMechanism ?? (_simMechanism = FoldMachine.LoadMechanism(this, true));

	/// <summary>The length of the simulated blade.</summary>
	public float SimBladeLen
	{
		get => (float)mSimBladeLen;
		set
		{
			if (mSimBladeLen.EQ(value))
				return;
			mSimBladeLen = value;
			PFire(EProp.BladeLen);
		}
	}

	public IList<int> SmallRadii
	{
		get
		{
			// The limit is the larger of 0.7 and t-0.1. Example: t=0.6 gives 0.7.
			double minRadius = Math.Max(0.7, Thickness - 0.1);
			return mOps
				.Where(a => !a.IsSkipped && !a.IsHem && a.Radius < minRadius)
				.Select(a => a.SeqNo)
				.ToList();
		}
	}

	/// <summary>Standard value for back gauge collision avoidance air gap.</summary>
	public double StdAirGap
	{
		get
		{
			// The table holds pairs of (thickness limit, gap) and the first limit at or above t
			// wins. Example: with {1,5,3,8}, t=2 gives 8. A thickness past every limit returns the
			// last element.
			var tbl = _airGapTable ?? (_airGapTable = FMachine.GetAirGapTable(Material));
			// Thickness is clamped to the machine range before the lookup.
			var t = Thickness.Clamp(FMachine.MinThickness, FMachine.MaxThickness);
			for (int i = 0; i < tbl.Length; i += 2)
			{
				if (t <= tbl[i])
					return tbl[i + 1];
			}
			return tbl.Final();
		}
	}

	public double StdAirGapForBumping => Math.Min(14, FMachine.MaxAirGap);

	/// <summary>Assumed fixed springback angle due to material springback and/or over bending.</summary>
	public float Springback
	{
		get
		{
			// Interpolates linearly between the material's two springback points and uses 3°
			// otherwise. Example: points (1, 2°) and (3, 4°) with t=2 give 3°. The result is
			// stored in radians, and zero marks it as not computed.
			if (_springback == 0)
			{
				var t = Thickness;
				var a = 3.0;
				var sps = Material.FoldSpringback;
				if (sps != null && sps.Length == 2)
				{
					if (t < sps[0].Thickness)
						a = sps[0].Angle;
					else if (t > sps[1].Thickness)
						a = sps[1].Angle;
					else
						a = FloatExtensions.Along((t - sps[0].Thickness) / (sps[1].Thickness - sps[0].Thickness), sps[0].Angle, sps[1].Angle);
				}
				_springback = (float)a.D2R();
			}
			return _springback;
		}
	}

	/// <summary>Back gauge X when <see cref="FMachine.CenteredJaw"/> is false.</summary>
	public float TableShift
	{
		get
		{
			if (FMachine.CenteredJaw)
				return 0;
			JawMinder.GetJawLandRSizes(mJawComposition, out var l, out var r);
			// Example: l=500 and r=300 give 82.5 + 100 = 182.5.
			return (float)(82.5 + (l - r) / 2.0);
		}
	}

	public bool? TryVacuumPickup
	{
		// -1 means unknown, 1 means yes and anything else means no.
		get => mTryVacuum == -1 ? null : mTryVacuum == 1;
	}

	/// <summary>Upper jaw pose shift toward a filled side.</summary>
	public float UpperJawShift
	{
		get
		{
			if (!FMachine.CenteredJaw)
				return 0;
			if (_upperJawShift.IsNaN())
			{
				JawMinder.GetJawLandRSizes(mJawComposition, out var l, out var r);
				// Clamped so the shift never becomes negative.
				_upperJawShift = Math.Max(0, (float)(82.5 + (l - r) / 2.0));
			}
			return _upperJawShift;
		}
	}

	/// <summary>Where to split the upper jaw, to cover the lower jaw.</summary>
	public float UpperJawSplit
	{
		get
		{
			if (mUpperBHSplit.IsNaN())
				return 210 + (HasExtraBHGap ? 160 : 0);
			return mUpperBHSplit;
		}
		set
		{
			if (mUpperBHSplit.EQ(value))
				return;
			mUpperBHSplit = value;
			Ops.ForEach(a =>
			{
				// Changing the split invalidates upper-jaw crash results, step lists and span
				// checks for every op.
				a.Dirty(EFStatus.UJawCrash | EFStatus.UJawCrashOverbend | EFStatus.StepList | EFStatus.SpanShort | EFStatus.SpanTooShort);
				a.CrashJM = a.SimJM = null;
				a.ResetAllGaps();
			});
		}
	}

	/// <summary>Loading stage.</summary>
	public FLoadStage Loading => mLoading ?? (mLoading = new FLoadStage(this));

	/// <summary>Unloading stage.</summary>
	public FUnloadInfo Unloading
	{
		get => mUnloading ?? (mUnloading = new FUnloadInfo(this));
		internal set => mUnloading = value;
	}

	/// <summary>Set it when loading a <see cref="FoldSolution"/>.</summary>
	public string? SolutionName
	{
		get => mSolutionName;
		set => mSolutionName = value;
	}

	/// <summary>List of unskipped folds, split into side groups.</summary>
	public List<FoldSection> UnskippedSections => _unskippedSections ?? (_unskippedSections = Ops.Where(a => a.IsSectionStart && !a.IsSkipped).Select(a => a.Section).ToList());
	public FoldSection FirstSide => mOps[0].Section;
	public bool UsesENWTool => Ops.Any(a => a.UsesENWTool || a.HemWithENW300 || a.ENWDownRadius || a.UsesENWForPreBend);
	public bool UsesZBWBlades => Ops.Any(a => a.UsesZBWTool);
	public bool UsingKB40 => Settings.UsingKB40;
	public int WarningCount => mOps.Sum(a => a.WarningCount);

	/// <summary>Prepared ZBW mounts for this part without yet the composition.</summary>
	/// <remarks>This list determines the interference that the respective blades cause.</remarks>
	public ZBWMount[] ZBWMounts
	{
		get => mZBWMounts;
		set
		{
			// Ops are notified and the code marked dirty only once ops exist.
			if (mZBWMounts.SequenceEqual(value))
				return;
			_excessZBW = null;
			mZBWMounts = value;
			if (mOps != null)
			{
				_zbwBladeColliders = null;
				mOps.Where(a => a.UsesZBWTool).ForEach(a => a.ZBWBladeChanged());
				PFire(EProp.ZBW);
				CodeDirty = true;
			}
		}
	}

	public float MinZBWCarrierGap(bool top)
	{
		// would be more flexible to base this decision off whether each part in an op collides with the opposite frame or not,
		// but Sanitize or BGPlacer hasn't even run yet, so it's a moot point. also the part pose is unknown.
		var a = ZBWCarriers[top ? 2 : 0].Forward;
		var b = ZBWCarriers[top ? 3 : 1].Forward;
		return a && b ? 0 : 244; // sum of protrusions
	}

	public ZBWCarrier[] ZBWCarriers => _zbwCarriers ??= 4.Generate(n => new ZBWCarrier(FMachine, Settings.ZBWConfig, n)).ToArray();

	public Collider[] ZBWBladeColliders
	{
		get
		{    // this method does consider the "drawn from the left" equipment type
			if (_zbwBladeColliders == null)
			{
				_zbwBladeColliders = new Collider[4];
				var fmc = FMachine;
				var carVars = ZBWCarriers;
				for (var n = 0; n < 4; n++)
				{
					// n>=2 is a top carrier and even n is a forward one. Forward positions are
					// mirrored in X.
					bool top = n >= 2, fw = (n & 1) == 0;
					var p = carVars[n].Position;
					_zbwBladeColliders[n] = Collider.Empty; // for when no mounts are in place
					var m = ZBWMounts.FirstOrDefault(a => (int)a.Kind == n);
					if (m != null)
					{
						var b = fmc.ZBWBlades.FirstOrDefault(a => a.Name == m.Blade);
						if (b != null)
						{
							var ei = b.CrashProfile.Clone(); // one-side profile with mesh orientation
							// Top profiles are mirrored vertically and hang below the blade gap;
							// bottom profiles sit on the carrier height.
							if (top)
								ei.Xform(Matrix2.VMirror).Move(0, fmc.BladeGapZ - fmc.ZBW.CarrierHeight);
							else
								ei.Move(0, fmc.ZBW.CarrierHeight);

							foreach (var s in m.Spans)
							{
								// Example: span mid 100 and carrier position 50 give x = -150 for
								// a forward carrier and +150 otherwise.
								var x = (s.Mid + p) * (fw ? -1 : 1);
								var c = new Collider(
										 Mesh3.MakeXTube(ei, s.Length, false),
										 Matrix3.Translation(x, 0, 0)
									 );
								Collider.Concat(ref _zbwBladeColliders[n], c);
							}
						}
					}
				}
			}
			return _zbwBladeColliders;
		}
	}

	/// <summary>Whether there was an beyond-limit warning at some point while editing. Prevents constantly showing new warnings whenever we try to back gauge part more.</summary>
	public bool PostBendWarned
	{
		get => Get(EFlags.PostBendWarned);
		set => Set(EFlags.PostBendWarned, value);
	}

	public int[] ENWComposition
	{
		get
		{
			// Built lazily from the first ENW op's composition, or from the jaw composition when
			// no op uses ENW. Any asymmetric gaps are reset.
			if (mENWComposition != null)
				return mENWComposition;
			if (Ops == null)
				return null;
			mENWLeftGap = mENWRightGap = 0; // this function has the effect of resetting any asymmetric gaps for simple cases. should work for menu commands as well.
			var c = Ops.FirstOrDefault(a => a.UsesENWTool)?.JawComposition ?? JawComposition;
			SetENWSize(c.Sum(Math.Abs));
			return mENWComposition;
		}
		set
		{
			mENWComposition = value;
			_enwCollider = null;
			if (mOps != null)
				mOps.Where(a => a.UsesENWTool).ForEach(a => a.Dirty(EFDirty.ENWToolName));
			PFire(EProp.JawCo);
			CodeDirty = true;
		}
	}

	/// <summary>A part of ENW tool composition that forms a positive collider in coordinates centered about <see cref="ENWOffset"/>.</summary>
	public Collider ENWCollider
	{
		get
		{
			if (_enwCollider != null)
				return _enwCollider;
			var et = ENWTool;
			if (et != null)
			{
				var l = 0;
				var r = 0;
				foreach (var i in ENWComposition)
				{
					if (i < 0)
						l -= i;
					else
						r += i;
				}
				var ranges = new List<DRange>();
				// A pinned tool is placed relative to TableShift-82.5. An unpinned tool is centred
				// on ENWOffset.
				var xOffset = FMachine.ENWUnpinned ? 0 : TableShift - 82.5;
				if (ENWLeftGap.IsZero() && ENWRightGap.IsZero())
				{
					if (FMachine.ENWUnpinned)
					{
						var sz = (l + r) / 2;
						ranges.Add(
							new DRange(-sz, +sz).Translated(ENWOffset)
						);
					}
					else
					{
						ranges.Add(new DRange(
							xOffset - l,
							xOffset + r
						));
					}
				}
				else
				{
					// With gaps, the left and right pieces become separate colliders, each pushed
					// outward by its own gap.
					if (l > 0)
						ranges.Add(new DRange(
							-l,
							0
						).Translated(
							xOffset - ENWLeftGap
						));
					if (r > 0)
						ranges.Add(new DRange(
							0,
							r
						).Translated(
							xOffset + ENWRightGap
						));
				}

				// Cleared before concatenation so colliders are not appended to an earlier result.
				_enwCollider = null;
				foreach (var range in ranges)
					Collider.Concat(ref _enwCollider, et.GetCollider(range.Length).Xformed(Geo.V3(+range.Mid, 0, 0)));
			}
			else
				_enwCollider = Collider.Empty;

			return _enwCollider;
		}
	}

	/// <remarks>The ENWToolName must be set to a full-height tool before using this function. If it's currently a half-height one, use ENWTool instead of ENWToolName.</remarks>
	public double ENWHeight
	{
		get
		{
			if (_enwHeight.IsNaN())
				_enwHeight = ENWTool == null ? 0 : ENWTool.Height + FMachine.ENWPlateHeight;
			return _enwHeight;
		}
	}

	public double ENWLength => ENWComposition.Sum(Math.Abs);
	public float ENWLeftGap => mENWLeftGap; // negative implies internal gap LG/RG
	public float ENWRightGap => mENWRightGap;

	/// <summary>Whether the ENW jaw forms a single span.</summary>
	public bool ENWSingleSpan
	{
		get
		{
			if (ENWLeftGap.IsZero() && ENWRightGap.IsZero())
				return true;
			int l = 0, r = 0;
			foreach (var i in ENWComposition)
			{
				if (i < 0)
					l -= i;
				else
					r -= i;
			}
			if (l * r == 0)
				return true;
			return false;
		}
	}

	/// <summary>ENW jaw Y offset relative to tech center, in other words relative to table shift. It's only non-zero when the ENW is not on a centered tool.</summary>
	public float ENWOffset
	{
		get
		{
			if (mENWOffset.IsNaN())
			{
				var l = 0;
				var r = 0;
				foreach (var i in ENWComposition)
				{
					if (i < 0)
						l += i;
					else
						r += i;
				}
				var range = new DRange(l, r);
				// A gap shifts the range only when one side of the composition is empty. Example:
				// l=0, r=400 and right gap 50 give 50..450.
				if (l == 0)
					range = range.Translated(+mENWRightGap);
				else if (r == 0)
					range = range.Translated(-mENWLeftGap);
				if (!FMachine.ENWUnpinned)
					range = range.Translated(-82.5);
				// Stored relative to the jaw centre, and cached until SetENWSize clears it.
				mENWOffset = (range.Mid - JawXCenterInMachine);
			}
			return mENWOffset;
		}
	}

	/// <summary>A valid ENW tool name.</summary>
	public string? ENWToolName
	{
		get => mENWToolName;
		set
		{
			mENWToolName = value;
			_enwToolValid = false;
			_enwHeight = double.NaN;
			_enwCollider = null;
			if (mOps != null)
			{
				mOps.Where(a => a.UsesENWTool).ForEach(a => a.Dirty(EFStatus.OK, EFDirty.ENWToolName));
				PFire(EProp.ENWName);
				CodeDirty = true;
			}
		}
	}

	public ENWTool? ENWTool
	{
		get
		{
			if (!_enwToolValid)
			{
				// Resolved once per name change. Matching ignores case and falls back to the
				// machine's first tool.
				_enwToolValid = true;
				_enwTool = null;
				if (!string.IsNullOrWhiteSpace(mENWToolName)) // if useful
				{
					var et = FMachine.ENWTools;
					// keeping these in the FoldMachine object, but making a copy at this level would let us manipulate
					// their dimensions in place without messing with the machine spec. think about it...
					_enwTool = et.FirstOrDefault(a => a.Name.ToLower() == mENWToolName.ToLower());
					if (_enwTool == null)
					{
						_enwTool = et.FirstOrDefault();
					}
				}
			}
			return _enwTool;
		}
	}

	internal void ApplyToPoseSheet(int nFold, double fLie, PoseSheet sheet, bool iDontRecomputeLies = false)
	{
		// set the lies
		if (!iDontRecomputeLies)
		{
			// Earlier ops are fully bent, op nFold is at fLie, and later ops stay flat.
			var lies = new double[sheet.Flexes.Length];

			// set everything properly up to the last completed op
			for (int op = 0; op <= nFold; op++)
			{
				var fop = mOps[op];
				var lie = op == nFold ? fLie : 1; // complete other flexes
				for (int i = 0; i < fop.Flexes.Length; i++)
				{
					var flex = fop.Flexes[i];
					int fi = sheet.Flexes.IndexOf(flex);
					// Post-bent flexes of this op use the post-bend half of their lie.
					lies[fi] = flex.GetOverallLie(fop.Flexes.Contains(flex) && fop.IsPostBend ? 1 : 0, lie);
				}
			}

			// pre-bends are set to 1 unconditionally; post-bends to 0
			for (int i = sheet.Flexes.Length - 1; i >= 0; i--)
			{
				var flex = sheet.Flexes[i];
				// These overrides run last, so they win over any lie set above.
				if (flex.IsPreBent)
					lies[i] = 1;
				if (flex.IsPostBent)
					lies[i] = 0;
			}

			sheet.Lies = lies;
		}

		// The op's process coordinate system is applied even when lies are kept.
		mOps[nFold].ApplyProcessCSAndMapping(sheet, fLie);
	}

	public EFGripper ComputeGripperKind()
	{
		// Horizontal and vertical grip types win outright. Otherwise candidates are filtered by
		// every grip type in use, and the first match in the machine's preference order is taken.
		// LongTBF is the fallback.
		var us = Sections.ToList();
		if (us.Any(a => a.GripType == FZCode.EGrip.Horizontal))
			return EFGripper.Horizontal;
		if (us.Any(a => a.GripType == FZCode.EGrip.Vertical))
			return EFGripper.Vertical;
		var gs = new List<EFGripper>
		{
			EFGripper.VacuumT,
			EFGripper.VacuumTBF,
			EFGripper.LongTBF,
			EFGripper.VacuumTBF_2573651,
			EFGripper.VacuumTF_2688528,
			EFGripper.MagnetTF,
			EFGripper.MagnetT,
			EFGripper.MagnetBF,
			EFGripper.MagnetB
		};
		if (us.Any(a => a.GripType == FZCode.EGrip.Front))
			gs.RemoveIf(a => !CanGripFront(a));
		if (us.Any(a => a.GripType == FZCode.EGrip.Bottom))
			gs.RemoveIf(a => !CanGripBottom(a));
		if (us.Any(a => a.GripType == FZCode.EGrip.Std))
			gs.RemoveIf(a => !CanGripStd(a));
		if (!Material.Magnetic)
			gs.RemoveIf(a => IsMagnetGripper(a));
		else
		if (us.Any(a => a.NeedsMagneticGripper)) // if using at least one side that requires magnets, then just use magnets. this usually means the other ones would've worked as well, though.
			gs.RemoveIf(a => !IsMagnetGripper(a));
		foreach (var gi in Settings.MCConfig.FGrippers)
		{
			if (gs.Contains(gi))
				return gi;
		}
		return EFGripper.LongTBF;
	}

	public PoseSheet CreatePoseSheet(int nBend, double fLie)
	{
		var sheet = new PoseSheet(Model, PoseSheet.ETech.Fold);
		ApplyToPoseSheet(nBend, fLie, sheet);
		return sheet;
	}

	/// <summary>Computes the tool names and composition.</summary>
	/// <remarks>Enough sides must have been set first.</remarks>
	public EResult DoAutoTool(EDoFlags flags)
	{
		var prevError = int.MaxValue;
		var r = new FTooler(this).DoTooling(flags, null);
		if (r == EResult.OK)
			prevError = ErrorCount;
		return r;
	}

	public bool DoesGripperOvertravel(Flux.Internal.FoldStep step, double lie, out bool gripLJ, out bool gripUJ, out bool gripENW)
	{
		var fmc = FMachine;
		var pos = step.GripperPosEx(lie);
		gripLJ = gripUJ = gripENW = false;

		// Manual extraction never overtravels and sets no flags.
		if (step.Phase == EFPhase.ManualExtract)
			return false;

		// lower jaw
		if ((pos.Z - fmc.Grip.Height) < -0.01 && pos.Y > LowerJawYMin + 0.01)
			gripLJ = true;
		// upper jaw
		if (!step.Op.UsesENWTool && pos.Z > step.JawPos(lie) + 0.01 && pos.Y > -fmc.JawYDepth)
			gripUJ = true;
		// ENW
		if (step.Op.UsesENWTool && pos.Z > step.JawPos(lie) - ENWHeight + 0.01 && pos.Y > -ENWTool!.YFootprint && step.ENWPos(lie).Z < 0.1 // if jaw is opened enough, tools are overtravelling whether the part is grasped or not. so we needed to check ENW Z as well.
		)
			gripENW = true;

		// On rotary machines only the jaw flags are reported and no stroke check is done.
		if (fmc.Rotary)
			return false;

		var r = fmc.Grip.YStroke;
		// The stroke is measured from the side gripper's front Y, with a 0.001 tolerance.
		var d = pos.Y - step.Op.Section.Gripper.FrontY;
		return d < r.Min - 0.001 || d > r.Max + 0.001;
	}

	/// <summary>Dirties attributes and halts the faults.</summary>
	public void Dirty2(ED flags)
	{
		// this de-crypto-tastic setup is the result of a sample-and-error thought process. there is nothing principally
		// wrong with it, but that might not be obvious to some. if we tweak them later, it's necessary to take detailed
		// note of which operation changes, what revised code-state is consequently necessary, etc etc...

		if ((flags & ED.FirstRotateCenter) != 0)
		{
			// Nil clears any rotation offset before the load is recomputed.
			Centering.ROffset = Point2.Nil; // for good measure, empty enough to not cause offset
			Centering.DirtyPartLoad();
			if (QPalletPart != null)
				QPalletPart.XROffset = double.NaN; // this is used for drawing part outline in the pallet viewer
			Centering.UpdateKB40Stack();
			Ops[0].Dirty(EFStatus.GripperOverrun | EFStatus.StepList);
			Loading.Dirty();
			PFire(EProp.TopCenPart);
		}

		if ((flags & ED.FrontBG) != 0)
		{
			Ops[0].Dirty(EFStatus.BGCrash | EFStatus.FGCrash | EFStatus.BGMissing | EFStatus.GripperOverrun | EFStatus.BGDisengaged | EFStatus.StepList);
			Loading.Dirty();
			Redraw();
		}

		CodeDirty = true;
	}

	/// <summary>Invalidates loading.</summary>
	public void DirtyPartLoad()
	{
		if (Rotary)
		{
			Sections.ForEach(a => a.Dirty(FoldSection.ED.PrevRotateCenter));
			Centering.DirtyPartLoad();
			mOps[0].Dirty(EFStatus.FGCrash | EFStatus.RotateOverflow | EFStatus.GripperOverrun | EFStatus.StepList);
			mOps[0].Section.Centering.RotorY = double.NaN;
			Loading.Dirty();
			PFire(EProp.TopCenPart);
		}
	}

	/// <summary>After deleting what was being referenced by the currently simulated step, be a good soldier and get the simulator steady.</summary>
	public void DoNudge()
	{
		// Does nothing while the tech is not active.
		if (!_active)
			return;
		var stg = SimFrame.Stage;
		if (!Stages.Contains(stg)) // stage doesn't belong to this tech or its current sequence
			stg = Ops[0];
		// Falls back to the fold step, then to the first step, when the phase is missing in the
		// stage.
		var step = stg[SimFrame.Step.Phase] ?? stg[EFPhase.Fold] ?? stg.Steps[0];
		var lie = SimFrame.Lie;
		// The frame is first set to lie -1 so the setter below sees a change and fires its events.
		_simFrame = new FSimFrame(step, -1);
		SimFrame = new FSimFrame(step, lie);
	}

	public string Dump(string? file = null)
	{
		if (file == null)
			file = FX.TmpTestFile;
		var doc = new FoldCodeGenerator(this) { EmbedImages = false }.Generate();
		using (var fs = new StreamWriter(file))
			new FoldCodeDumper(doc).Dump(fs, this);
		return file;
	}

	public void DumpSteps(string? file = null)
	{
		if (file == null)
			file = FX.TmpTestFile;
		using var wr = new StreamWriter(file);
		var st = Stages[0].Steps[0];
		var bladePos = Geo.P3(0, 0, 0);
		var enwPos = st.ENWPos(0);
		var foldDegs = st.FoldLie(0);
		var l = st.HornPos(0).Item1;
		var r = st.HornPos(0).Item2;
		var g0 = Geo.P2(0, 0);
		var g1 = g0;
		var g2 = g0;
		var g3 = g0;
		var gripperPos = st.GripperPos(0);
		var rotor = st.Rotor(0);
		var ljPos = 0d;
		var ljSplit = 0d;
		var zbwvis = st.ZBWVisible(0);

		var origin = Point3.Nil;
		var rotate = Rotary; // show travel rotation

		E3Plane baseplane = Model.Baseplane;

		FSimStage? curFStage = null;
		FoldSection? curSection = null;
		foreach (var s in Stages)
		{
			// A header is written only when the stage or the side changes.
			if (BA.Set(ref curFStage, s))
			{
				if (s is FoldOp fop)
				{
					if (BA.Set(ref curSection, fop.Section))
						wr.WriteLine("Side {0}", fop.Section.Name);
					wr.WriteLine("  Op {0}", fop.SeqNo + 1);
					foldDegs = 0;
				}
				else
					wr.WriteLine(s.Name);
			}
			foreach (var fs in s.Steps)
			{
				var threeDThreePos = Vector3.Zero;
				int threeDCount = 0;
				if (rotate)
				{
					// On rotary machines JUMP reports how far the hub moved between the end of the
					// previous step and the start of this one.
					var qd = fs.HubPosition(0);
					if (!origin.IsNil)
					{
						threeDThreePos = qd.Org - origin;
						threeDCount++;
					}
					else
						origin = qd.Org;
				}
				foreach (var lie in fs.DumpPhases)
				{
					wr.Write("    {0}", fs.Phase);
					if (threeDCount > 0 && !curSection.IsSkipped)
						wr.Write("  *JUMP({0})*", threeDThreePos);
					var newBladePos = fs.BladePos(lie);
					var newENWPos = fs.ENWPos(lie);
					var newGripperPos = fs.GripperPosEx(lie);
					var newRotor = fs.Rotor(lie);
					var newFoldDegs = fs.FoldLie(lie);
					var newL = fs.HornPos(lie).Item1;
					var newR = fs.HornPos(lie).Item2;
					var newLJPos = fs.JawPos(lie);
					var newLJSplit = 0d;
					var newZBWVis = fs.ZBWVisible(lie);
					var qa = fs.BGaugePos(lie);
					Point2 newG0, newG1;
					if (qa == null) newG0 = newG1 = Geo.P2(0, 0);
					else { newG0 = qa[0]; newG1 = qa[1]; }
					qa = fs.FGaugePos(lie);
					Point2 newG2, newG3;
					if (qa == null) newG2 = newG3 = Geo.P2(0, 0);
					else { newG2 = qa[0]; newG3 = qa[1]; }
					// NaN gauge coordinates are written as 0.
					if (double.IsNaN(newG0.X)) newG0 = newG0.WithX(0);
					if (double.IsNaN(newG1.X)) newG1 = newG1.WithX(0);
					if (double.IsNaN(newG0.Y)) newG0 = newG0.WithY(0);
					if (double.IsNaN(newG1.Y)) newG1 = newG1.WithY(0);
					if (double.IsNaN(newG2.X)) newG2 = newG2.WithX(0);
					if (double.IsNaN(newG3.X)) newG3 = newG3.WithX(0);

					if (!newBladePos.Y.EQ(bladePos.Y, 0.01))
						wr.Write("  BY:{0}", newBladePos.Y.ToS(2));
					if (!newBladePos.Z.EQ(bladePos.Z, 0.01))
						wr.Write("  BZ:{0}", newBladePos.Z.ToS(2));
					if (!newENWPos.EQ(enwPos))
						wr.Write("  ENW:{0},{1}", newENWPos.Y.ToS(2), newENWPos.Z.ToS(2));
					if (!newFoldDegs.EQ(foldDegs, 0.01))
						wr.Write("  Fold:{0}", newFoldDegs.ToS(2));
					if (!newGripperPos.Y.EQ(gripperPos.Y, 0.01))
						wr.Write("  X:{0}", newGripperPos.Y.ToS(2));
					if (!newGripperPos.Z.EQ(gripperPos.Z, 0.01))
						wr.Write("  R:{0}", newGripperPos.Z.ToS(2));
					if (!g0.EQ(newG0, 0.01))
						wr.Write("  G0:{0},{1}", newG0.X.ToS(2), newG0.Y.ToS(2));
					if (!g1.EQ(newG1, 0.01))
						wr.Write("  G1:{0},{1}", newG1.X.ToS(2), newG1.Y.ToS(2));
					// Front gauges are reported at zero during manual extraction.
					var newG2X = fs.Phase == EFPhase.ManualExtract ? Point2.Zero : newG2;
					if (!g2.EQ(newG2X, 0.01))
						wr.Write("  G0:{0},{1}", newG2X.X.ToS(2), newG2X.Y.ToS(2));
					var newG3X = fs.Phase == EFPhase.ManualExtract ? Point2.Zero : newG3;
					if (!g3.EQ(newG3X, 0.01))
						wr.Write("  G1:{0},{1}", newG3X.X.ToS(2), newG3X.Y.ToS(2));
					if (!newRotor.EQ(rotor, 0.01))
						wr.Write("  ROT:{0},{1},{2}", newRotor.X.ToS(2), newRotor.Y.ToS(2), newRotor.Z.ToS(2));
					if (!l.EQ(newL, 0.01))
						wr.Write("  LH:{0}", newL.ToS(2));
					if (!r.EQ(newR, 0.01))
						wr.Write("  RH:{0}", newR.ToS(2));
					if (!ljSplit.EQ(newLJSplit, 0.01))
						wr.Write("  Split:{0}", newLJSplit.ToS(2));
					if (zbwvis != newZBWVis)
						wr.Write("  ZBW:{0}", newZBWVis);
					// Each value is printed only when it differs from the previous line, so the
					// dump lists changes only.
					bladePos = newBladePos;
					enwPos = newENWPos;
					foldDegs = newFoldDegs;
					g0 = newG0;
					g1 = newG1;
					gripperPos = newGripperPos;
					l = newL;
					r = newR;
					ljPos = newLJPos;
					ljSplit = newLJSplit;
					zbwvis = newZBWVis;

					g2 = newG2X;
					g3 = newG3X;
					rotor = newRotor;

					var dx = fs.DumpExtra;
					if (dx != "")
						wr.Write(" | {0}", dx);
					wr.WriteLine();
				}
				if (rotate)
					origin = fs.HubPosition(1).Org;
			}
		}
	}

	/// <summary>Finds the unskipped side whose centering angle matches the given one.</summary>
	public FoldSection FindSection(double theta)
		=> UnskippedSections.FirstOrDefault(a => a.Centering.Theta.AngleEQ(theta));

	/// <summary>Fills the composition with the border pieces and the standard pieces on both sides.</summary>
	public int[] FullPacked(int[] comp)
	{
		// Adds the ±199 border pieces if missing, then pads with ±160 pieces until each side holds
		// JawStdPieces of them. Left pieces are inserted at the front and right pieces appended at
		// the back.
		var l = comp.ToList();
		if (!l.Contains(-199))
			l.Insert(0, -199);
		var pieces = FMachine.JawStdPieces;
		for (int n = l.Count(-160); n < pieces; n++)
			l.Insert(0, -160);
		if (!l.Contains(199))
			l.Add(199);
		for (int n = l.Count(160); n < pieces; n++)
			l.Add(160);
		return l.ToArray();
	}

	public bool HasExcess(ZBWMount mount)
	{
		// Makes sure the compositions and excess flags exist before the lookup.
		RegenZBW();
		return _excessZBW.SafeGet(mount);
	}

	private string MakeGEOX(string folder, string geoxname, string geoname, string mcname, bool blank, byte[] geoData, Matrix3 xfm, Point3 pos, Point2 corner)
	{
		// positions of the part in the machine for certain special cases
		var ini = new IniFile((string)null, "");
		void PSet(string name, double value) =>
			ini.Set("Position" + name, value.ToS(6));

		// [MACHINE]
		ini["MACHINE"].Set("MachineName", mcname);
		// [BENDPART]
		ini["BENDPART"].Set("GeoFile", geoname + ".GEO");
		// [PICKUP]
		ini["PICKUP"].Set("PickupName", "Generic");

		// [POSITION] xfm, a matrix which converts a point relative to the origin from model machine system to machine system. transpose it
		for (int x = 1; x <= 4; x++)
		{
			for (int y = 1; y <= 4; y++)
			{
				var name = $"{(char)(65 + x - 1)}{y}";
				ini.Set("Position" + name, x == y ? 1 : 0);
			}
		}

		ini
		.Set("Stack_Rotation", 0)
		.Set("Stack_Offset", "0 0")
		.Set("StacklayerOffset", "0 0 0");

		var lines = Owner.Dwg!.Bendlines.ToList();
		// Bendlines of skipped ops are dropped, so the count covers only the bends actually made.
		foreach (var fold in Ops.Where(a => a.IsSkipped))
		{
			foreach (var fl in fold.Flexes)
			{
				var bl = fl.PairedBendline;
				if (bl != null)
					lines.Remove(bl);
			}
		}
		ini["BENDINGSDONE"].Set("NumberOfBendingsDone", lines.Count);
		for (int i = 0; i < lines.Count; i++)
		{
			var l = lines[i];
			var p1 = l.Pts[0];
			var p2 = l.Pts.Final();
			ini.Set($"Line{i + 1}", $"{p1.X.ToS(6)} {p1.Y.ToS(6)}#{p2.X.ToS(6)} {p2.Y.ToS(6)}");
		}

		// [DEPOSITION]
		ini["DEPOSITION"].Set("DepotName", "TruBendCenter");

		// Written transposed: letter A–C picks a column of xfm, and D holds the translation.
		PSet("A1", xfm.M11);
		PSet("A2", xfm.M21);
		PSet("A3", xfm.M31);
		PSet("A4", 0);
		PSet("B1", xfm.M12);
		PSet("B2", xfm.M22);
		PSet("B3", xfm.M32);
		PSet("B4", 0);
		PSet("C1", xfm.M13);
		PSet("C2", xfm.M23);
		PSet("C3", xfm.M33);
		PSet("C4", 0);
		PSet("D1", pos.X);
		PSet("D2", pos.Y);
		PSet("D3", pos.Z);
		PSet("D4", 1);

		var netOffset = Geo.P2(-1500, +1956.5);
		ini
		.Set("Stack_Rotation", 0)
		.Set("Stack_Offset", $"{netOffset.X} {netOffset.Y}");
		// The stack layer offset is the corner relative to the fixed net offset. Example: a corner
		// at (0,0) gives 1500 -1956.5.
		var g = corner - netOffset;
		ini.Set("StacklayerOffset", $"{g.X.ToS(6)} {g.Y.ToS(6)} 0");

		folder = FX.ExpandPath(folder, FMachine.Id, Owner.DisplayName);
		// The same base name gets a -Blank or -FinishedPart suffix.
		var filename = Path.Combine(folder, geoxname) + (blank ? "-Blank" : "-FinishedPart") + ".geox";

		BA.DeleteFile(filename);
		using (var fs = new FileStream(filename, FileMode.Create))
		using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
		{
			zip.AddEntry(geoname + ".GEO", geoData);
			zip.AddEntry(geoname + ".INI", ini.ToRawData());
		}
		return filename;
	}

	/// <summary>Generates all outputs.</summary>
	/// <remarks>GEOX-related bending line splitting: e.g. you might have L1- - -R1- - - - - -R2- - - - - -L2. this is TOTALLY against NUMARF3 rules.
	/// R2 won't even appear in the GEO file because at 03/04/2012 it's not user configurable whether space will be preserved or bending lines
	/// will be shortened. appending R2 immediately after R1 in the dwg will turn the image into R1- - - -R2_ - - - - - -L2,  or into L1- - - -R1- -
	/// --- --R2 - - - - - -L2, or L1- - - -R1- - - -R2_ - -L2, depending on machine settings.  the latter only makes sense if you have two flush bends
	/// very close to each other, as in R1_R2_R3, so apply it with caution!</remarks>
	public void GenAllOutputs(Func<string, bool> askForOverwrite)
	{
		_model.DeselectAll();

		// do nothing if already generated everything
		if (_outputs == null || CodeDirty)
		{
			var set = Settings.Outputs;

			// fold code
			if (!string.IsNullOrWhiteSpace(set.FoldCodeDestination))
			{
				var code = ProgOutput.GenFoldCode(Owner, set.FoldCodeDestination, askForOverwrite);
				if (_outputs == null)
					_outputs = new();
				if (code != null)
				{
					_outputs.Add(code);
					// CodeDirty is cleared only when fold code was actually produced.
					CodeDirty = false;
				}
				else
					CodeDirty = true;
			}

			// input geometry
			byte[]? geoData = null;
			string? geoName = null;
			var inputFile = Owner.Info.SrcFilename;
			// GEO data, and therefore GEOX files, exist only for rotary machines with a robot.
			if (FMachine.HasRobot && Rotary)
			{
				geoName = Path.GetFileNameWithoutExtension(inputFile);
				if (inputFile.IsFile() && inputFile.EndsWithIC(".GEO"))
					geoData = File.ReadAllBytes(inputFile);
				else
				if (inputFile.IsFile() && inputFile.EndsWithIC(".GEOX"))
				{
					using (var fs = File.OpenRead(Owner.Info.SrcFilename))
					using (var zip = new ZipArchive(fs))
					{
						foreach (var entry in zip.Entries)
						{
							if (entry.Name.EndsWithIC(".GEO"))
							{
								geoData = zip.GetData(entry.FullName);
								geoName = Path.GetFileNameWithoutExtension(entry.Name);
								break;
							}
						}
					}
				}
				else
				{
					// if this is a 3D model then we need to make the part thumbnail from a DXF mesh
					// fxml-file imports already have a Dwg with 2D bendlines. this is how one would make a thumbnail for a 3d model...
					if (Owner.Dwg == null)
						Owner.DoUnfold(EDoFlags.Default);
					if (Owner.Dwg != null)
					{
						Owner.GetInfo(out var ei);
						var tempFile = BA.GetTempFileName();
						GEOWriter.Save(Owner.Dwg, tempFile, ei);
						geoData = File.ReadAllBytes(tempFile);
						BA.DeleteFile(tempFile);
					}
				}
			}
			if (geoData != null)
			{
				var baseplane = Model.Baseplane;
				var lastPose = new PoseSheet(Model, PoseSheet.ETech.Model, true);

				var org = Centering.Center * lastPose[baseplane].XfmToMC;
				var pl0 = Owner.Dwg!.PlineBound;

				_outputs ??= new();
				if (geoName.IsBlank())
					geoName = Owner.Info.RootFileName;

				var mcName = FMachine.Name;
				var partName = Owner.DisplayName;

				// blank
				{
					FoldOp op0 = Ops[0];
					PoseSheet blankRefSheet = op0.ZeroPoseSheet;

					var s = Loading[EFPhase.Insert];
					if (s == null && UsingKB40)
						s = Loading[EFPhase.InsertKB40];

					var insertMat = s.PartShiftEx(0);
					// The target is the insert pose turned 180° about Z.
					var target = Centering.Center * blankRefSheet[baseplane].XfmToMC * insertMat * Matrix3.Rotation(EAxis.Z, Math.PI);

					// this one is actually nicer than just inverting
					var xfm = Matrix3.Between(org, target);

					var p0 = Geo.P2(pl0.XMin, pl0.YMin);
					var p = p0 * xfm;
					p.Z = 0;
					var outer = Owner.Dwg!.OuterPline;
					var blankOL = new Bound2(outer.Discretize(0.1, 0).Select(a => (Point2)(a * xfm)));
					var corner = Geo.P2(blankOL.XMin, blankOL.YMin);
					var path = MakeGEOX(set.FoldCodeDestination, partName, geoName, mcName, true, geoData, xfm, p, corner);
					_outputs.Add(new ProgOutput(ProgOutput.EKind.AnyNCCode) { Part = Owner, OutputFile = path });
				}

				// final
				{
					var opl = LastValidOp;
					var finalRefSheet = opl.OnePoseSheet;

					var unload = Stages.OfType<FUnloadStage>().First();
					var steps = unload.Steps;
					// The last unload step is taken at lie 1, the finished part's exit pose.
					var extractMat = steps[steps.Count - 1].PartShiftEx(1);
					var target = Centering.Center * finalRefSheet[baseplane].XfmToMC * extractMat * Matrix3.Rotation(EAxis.Z, Math.PI);
					var xfm = Matrix3.Between(org, target);

					var p = Geo.P2(pl0.XMin, pl0.YMin) * xfm;
					// Z comes from the gripper-out step at mid lie, rounded to 3 decimals.
					p.Z = unload[EFPhase.GripperOut].GripperPos(0.5).Z.Round(3);

					var q = Bound3.Empty;
					foreach (var ei in finalRefSheet.Entries)
						q.Union(ei.Ent.GetBound(ei.XfmToMC * extractMat * Matrix3.Rotation(EAxis.Z, Math.PI)));

					var corner = Geo.P2(q.XMin, q.YMin);
					var path = MakeGEOX(set.FoldCodeDestination, partName, geoName, mcName, false, geoData, xfm, p, corner);
					_outputs.Add(new ProgOutput(ProgOutput.EKind.AnyNCCode) { Part = Owner, OutputFile = path });
				}
			}

			// reports
			_outputs ??= new List<ProgOutput>();
			if (set.FoldRepAutogen && !set.FoldRepDestination.IsBlank())
				_outputs.AddNonNull(ProgOutput.GenFoldReport(Owner, null));
		}
	}

	/// <summary>Overall part rotation offset.</summary>
	public double GetRotazioneOffset()
	{
		var sec = FirstSide;
		// The difference is normalised after converting the rotation to radians.
		return Geo.NormalizeAngle((GetRotazione(sec).D2R() - sec.Centering.Theta)); // before rounding
	}

	/// <summary>Gets the machine rotor position relative to the center centering.</summary>
	public double GetRotazione(FoldSection sec)
	{
		var fs = Sections.FirstOrDefault(a => a.Name == "L1");
		double refTheta;
		if (fs != null)
		{
			refTheta = fs.Centering.Theta;
		}
		else
		{
			// Without an L1 side the reference is GaugingTheta+π, or C1 minus 90°, and with model
			// geometry it is the reference side's angle.
			refTheta = Centering.GaugingTheta + Math.PI;
			var st = Sections.FirstOrDefault(a => a.Name == "C1");
			if (st != null)
				refTheta = st.Centering.Theta - Math.PI / 2;
			if (FMachine.ModelGeometry)
				refTheta = MGRefSide!.Centering.Theta;
		}
		var dt = Geo.NormalizeAngle(sec.Centering.Theta - refTheta).R2D();
		// Returned in degrees within 0..360.
		if (dt < -0.01)
			dt += 360;
		return dt;
	}

	public void InventoryChanged() => _excessZBW = null;

	/// <summary>Removes the ZBW mounts that no op uses.</summary>
	public void PurgeUnusedZBW()
	{
		var mounts = ZBWMounts.ToList();
		for (int i = mounts.Count - 1; i >= 0; i--)
		{
			var used = Ops.Any(a => a.ZBWMounts.Contains(mounts[i]));
			if (!used)
				mounts.RemoveAt(i);
		}
		ZBWMounts = mounts.ToArray();
	}

	public void RegenZBW()
	{
		// every remount or inventory change is going to call us, so buffer appropriately.
		if (_excessZBW == null)
		{
			_excessZBW = new Dictionary<ZBWMount, bool>();
			if (ZBWMounts.Length != 0)
			{
				var ibs = new Dictionary<string, List<int>>(StringComparer.InvariantCultureIgnoreCase);
				var ibo = new Dictionary<string, int[]>(StringComparer.InvariantCultureIgnoreCase); // ordered original inventory

				// get param-free inventory
				foreach (var mount in ZBWMounts)
				{
					// Each blade's inventory is expanded into single pieces, sorted longest first,
					// and shared by all mounts of that blade.
					if (!ibs.TryGetValue(mount.Blade, out var eh))
					{
						eh = new List<int>();
						var inv = FMachine.GetToolInventory(mount.Blade, "ZBW");
						// get ordered copy
						foreach (var (len, n) in inv)
							for (int k = 0; k < n; k++)
								eh.Add(len);
						// rearrange from largest to smallest
						eh.Sort();
						eh.Reverse();
						ibs[mount.Blade] = eh;
						ibo[mount.Blade] = eh.ToArray();
					}

					var pivoted = false;
					var comp = new List<int>();
					foreach (var span in mount.Spans)
					{
						// The length is rounded to a multiple of 5, with at least 25. Example:
						// 123.4 gives 120, and 10 gives 25.
						var neededLength = 5 * ((int)(span.Length + 0.5) / 5).Clamp(5, 10000);
						var c = FX.Assemble(eh.ToArray(), neededLength, out var ok);
						// When the remaining shared inventory cannot build the span, the full
						// inventory is tried and the mount is flagged as exceeding stock.
						if (!ok) // try again with the original inventory
						{
							c = FX.Assemble(ibo[mount.Blade], neededLength, out ok);
							pivoted = true;
						}
						comp.AddRange(c);
						// Used pieces are removed so later spans and mounts cannot reuse them.
						foreach (var i in c)
							eh.Remove(i);
					}

					mount.Composition = comp.ToArray();
					_excessZBW[mount] = pivoted;
				}
			}
		}
	}

	/// <summary>Replaces a given ZBW mount with another one that has the same range. Cannot remove a mount. To do so, modify ZBWMounts directly.</summary>
	public void ReplaceZBWMount(ZBWMount oldMount, ZBWMount newMount)
	{
		_excessZBW = null;
		var old = ZBWMounts.ToArray();
		int i = old.IndexOf(oldMount);
		if (i == -1)
			return;
		old[i] = newMount;
		ZBWMounts = old;
	}

	public void ReplaceZBWMount(ZBWMount.EKind kind, ZBWMount newMount)
	{
		var mount = ZBWMounts.FirstOrDefault(a => a.Kind == kind);
		if (mount != null)
			ReplaceZBWMount(mount, newMount);
	}

	public void ResetAllOutputs() => _outputs = null;

	public void Redraw(bool nudge = false)
	{
		if (BA.Testing)
			return; // don't do anything on unit testing since Thumbnailing gets false for every call and we get a 3D view on every tech during creation

		if (Thumbnailing) // recursion triggered from at least Dwg.FlushBendAnnotations, which can happen at Owner.Thumbnail time as a side effect of last fold
			Hub.Modified(RepaintFlag); // enqueue again and swallow any re-entrancy from now on
		else
		{
			if (_nudge == null && nudge)
				_nudge = new LazyCall(DoNudge);
			if (_redraw == null)
				_redraw = new LazyCall(() => { Hub.Modified(RepaintFlag); PFire(EProp.Redraw); });

			if (nudge)
				_nudge.Exec();
			_redraw.Exec();
		}
	}

	internal void SaveSummary(TextWriter tw)
	{
		tw.WriteLine("[FoldTech]");
		var doneOps = Ops.Where(a => !a.IsSkipped).ToList();
		var doneSides = Sections.Where(a => !a.IsSkipped).ToList();
		tw.WriteLine("Sides={0}\nOps={1}", doneSides.Count, doneOps.Count);
		if (doneOps.Count != Ops.Count)
			tw.WriteLine("Skipped={0}", Ops.Count - doneOps.Count);

		var errors = ErrorCount;
		var warnings = WarningCount;
		if (errors > 0)
			tw.WriteLine("Errors={0}", errors);
		if (warnings > 0)
			tw.WriteLine("Warnings={0}", warnings);

		for (int i = 0; i < Ops.Count; i++)
			tw.WriteLine("State{0}={1}", i + 1, Ops[i].State.ToString());
		tw.WriteLine();
	}

	/// <summary>Sets the ENW composition for the given length, centered about the given offset.</summary>
	public void SetENWSize(double length, double cenOffset = 0)
	{
		int[] comp;
		var range = new DRange(-length / 2, length / 2);
		mENWLeftGap = mENWRightGap = 0;
		if (FMachine.ENWUnpinned)
		{
			// An unpinned tool is centred on the requested offset, with no left length.
			comp = FMachine.GetENWComposition((int)(length + 0.5), 0).ToArray();
			mENWOffset = (float)cenOffset;
		}
		else
		{
			range = range.Translated(JawXCenterInMachine + cenOffset);
			// The left length is measured from the -82.5 reference. Example: a 600 range centred
			// at -82.5 gives 300.
			var leftLength = (int)(-82.5 - range.Min);
			comp = FMachine.GetENWComposition((int)(length + 0.5), leftLength).ToArray();

			var l = 0;
			var r = 0;
			foreach (var i in comp)
			{
				if (i < 0)
					l += i;
				else
					r += i;
			}

			var span = new DRange(l, r).Translated(-82.5);
			var mid = span.Mid - JawXCenterInMachine;
			// When one side is empty, the missing distance to the requested centre becomes a gap
			// on the other side.
			if (l == 0 && mid < cenOffset)
				mENWRightGap = (float)(cenOffset - mid);
			if (r == 0 && mid > cenOffset)
				mENWLeftGap = (float)(mid - cenOffset);
			mENWOffset = float.NaN;
		}
		// Assigning through the property resets the collider, dirties ENW ops and fires the
		// events.
		ENWComposition = comp;
	}

	public void SetENWSizes(double leftLength, double rightLength, double leftGap, double rightGap)
	{
		mENWLeftGap = (float)leftGap;
		mENWRightGap = (float)rightGap;
		ENWComposition = FMachine.GetENWComposition((int)(leftLength + rightLength + 0.5), (int)(leftLength + 0.5)).ToArray();
	}

	internal void SetSequence(IList<FoldSection> sections, bool regenSteps, bool setNames)
	{
		// Ops are renumbered in section order, and every cache derived from the order is cleared.
		mOps = sections.SelectMany(a => a.Ops).ToList();
		_stages = default;
		_unskippedSections = null;
		_sections = null;
		for (int i = 0; i < mOps.Count; i++)
			mOps[i].SeqNo = i;

		if (regenSteps)
			mOps.ForEach(a => a.Dirty(EFStatus.StepList));
		sections.ForEach(a => a.Dirty(FoldSection.ED.Sequence));

		// Zero forces PartSize and the side naming to be recomputed on the next read.
		PartSize = Size2.Zero;
		if (mCentering != null)
			mCentering.RotorZMax = double.NaN;
		Owner.Dwg?.FlushBendAnnotations();
	}

	public void UpdatePartCollisions()
	{
		mOps.ForEach(a => a.Dirty(EFStatus.AllCrashes));
		Redraw();
	}

	public void ZBWCarrierDirty()
	{
		var cfg = Settings.ZBWConfig;
		ACBInstalled = cfg.ACBLInstalled || cfg.ACBUInstalled;
		_zbwCarriers = null;
		PFire(EProp.ZBWCarrier);
		_zbwBladeColliders = _zbwFrameColliders = null;

		var mounts = new List<ZBWMount>();
		foreach (var mount in mZBWMounts)
		{
			// Mounts on carriers that are no longer installed are dropped.
			if (ZBWCarriers[(int)mount.Kind].Installed)
				mounts.Add(mount);
		}
		ZBWMounts = mounts.ToArray();

		mOps.ForEach(a => a.ZBWCarrierDirty());
		CodeDirty = true;
	}

	internal void ToggleRotorHandling()
	{
		if (mOps == null)
			return;
		foreach (var side in UnskippedSections)
		{
			if (!side.GripType.NonStd())
				side.GripType = side.CantUseRotorHandling ? FZCode.EGrip.Std : FZCode.EGrip.Rotor;
		}
	}

	public void AddPreBend(FoldOp thisOp)
	{
		if (thisOp.IsPreBend)
			return;
		var sec = thisOp.Section;
		if (sec.Ops.Count == 1)
			return;

		var ops = sec.Ops.ToList();
		var index = ops.IndexOf(thisOp);
		// 2.35 rad is about 135°. Steeper end turns split the fold at 0.8, others at 2/3.
		var split = thisOp.EndTurnAngle >= 2.35 ? 0.8 : 2.0 / 3;
		thisOp.Flexes.ForEach(a => a.PhaseSplits = new[] { split });

		var postOp = new FoldOp(this, thisOp.Flexes)
		{
			Section = thisOp.Section,
			UsesENWTool = thisOp.UsesENWTool,
			JawComposition = thisOp.JawComposition,
			Phases = thisOp.Flexes.Select(a => 1).ToArray(),
		};
		postOp.ResetManualSteps();
		CopyProperties(postOp, thisOp);

		// The post-bend op goes two places after this op. At a section end no post-bend op is
		// inserted.
		if (!thisOp.IsSectionEnd)
			ops.Insert(index + 2, postOp);
		sec.Ops = ops;
	}

	public FoldOp RemovePreBend(FoldOp oneOp)
	{
		if (!oneOp.IsPreBend)
			return null;
		var sec = oneOp.Section;
		if (sec.Ops.Count == 1)
			return null;

		var ops = sec.Ops.ToList();
		// The paired post-bend is removed and this op is replaced by a plain op.
		ops.Remove(oneOp.PostBend);
		oneOp.Flexes.ForEach(a => a.PhaseSplits = null);

		var op = new FoldOp(this, oneOp.Flexes)
		{
			UsesENWTool = oneOp.UsesENWTool,
			JawComposition = oneOp.JawComposition,
			Phases = oneOp.Flexes.Select(a => 0).ToArray(),
		};
		CopyProperties(op, oneOp);

		ops[ops.IndexOf(oneOp)] = op;
		sec.Ops = ops;
		return op;
	}

	private void CopyProperties(FoldOp target, FoldOp source)
	{
		if (source.UsesZBWTool)
		{
			target.ZBWLeft = source.ZBWLeft;
			target.ZBWRight = source.ZBWRight;
		}
		target.IsRadiusBend = source.IsRadiusBend;
		target.IsSmallZBend2 = source.IsSmallZBend2;
		target.ZBWInsertClearance = source.ZBWInsertClearance;
		target.ZBWExtractClearance = source.ZBWExtractClearance;
		target.AirGap = source.AirGap;
		target.BladeAvoidance = source.BladeAvoidance;
		target.BladeLiftAfterBend = source.BladeLiftAfterBend;
		target.BladeLimitFlags = source.BladeLimitFlags;
		target.ENWPrebendAngle = source.ENWPrebendAngle;
		target.HeelHemPath = source.HeelHemPath;
		target.IsDownFold = source.IsDownFold;
		target.NeedsSplitJaw = source.NeedsSplitJaw;
		target.PressureMultiplier = source.PressureMultiplier;
		target.DYBeforeENWInsert = source.DYBeforeENWInsert;
		target.UsesENWForPreBend = source.UsesENWForPreBend;
		target.UseTwoStrokesForAirGap = source.UseTwoStrokesForAirGap;
		target.ZBWAvoidDisengage = source.ZBWAvoidDisengage;
		target.ZBWAvoidEngage = source.ZBWAvoidEngage;
		target.IsProcessCSFlipped = source.IsProcessCSFlipped;
	}

	[PostLoad]
	private void PostLoad(Dictionary<string, object?>? extra)
	{
		// Sheaf values saved with the file are moved to the part first.
		if (extra != null && extra.TryGetValue("SHDict", out var o) && o is Dictionary<SH, object?> dyct)
			ShiftDictToPart(dyct);

		_model = mOwner.Model;
		_repaintFlag = new object();
		_ents = _model.Entities.OfType<E3Thick>().ToArray();

		if (mCentering != null)
		{
			mCentering.Owner = this; // pointer recovery
			var buildNo = FXBuildNo;
			// Parts from builds before 225 lose their rotation offset.
			if (buildNo < 225)
				mCentering.ROffset = Point2.Nil; // reset unconsidered offset data
		}

		// Runs before the mounts are re-linked to this tech, so only used mounts get the link.
		PurgeUnusedZBW();
		mZBWMounts.ForEach(a => a.Tech = this);
		Settings.ZBWConfig.Sanitize();

		// MTS-361
		if (FMachine != null)
		{
			// Files from builds before 524 re-place the back gauge on sides that report gauging or
			// part crashes.
			if (FXBuildNo < 524)
			{
				// first, fix the parts that introduce the error again and hence converge it.
				foreach (var fw in UnskippedSections.Where(a => a.DoRecenter && (a.Ops[0].ErrZBWGaugingCrash || a.Ops[0].ErrBGPartCrash)))
					BGPlacer.Place(fw, 0);
			}
			if (FXBuildNo < 525)
			{
				foreach (var side in UnskippedSections)
				{
					// Files from builds before 525 fall back to standard grip on sides that cannot
					// use rotor handling.
					if (side.GripType == FZCode.EGrip.Rotor && side.CantUseRotorHandling)
					{
						side.GripType = FZCode.EGrip.Std;
						side.Centering.CenterShift = new Vector2(0, 0);
						side.ResetGripPosition(Point3.Nil, false); // this may restore BGOffsetDefault but what can you do
					}
				}
			}
		}
	}

	private bool Get(EFlags flags) => (mFlags & flags) != 0;

	private bool Set(EFlags flags, bool value)
	{
		// Returns true only when the flags actually change.
		var val = value
			? mFlags | flags
			: mFlags & ~flags;

		if (mFlags == val)
			return false;

		mFlags = val;
		return true;
	}

	private void SwitchToTwoStations()
	{
		var ss = Sections.ToArray();
		if (ss.Length >= 2)
		{
			// by convention, first() is right and last() is left, okay?
			var l = FMachine.GetJawComposition(JawComposition.Sum(a => Math.Abs(a)) * 2 + 200).ToArray();
			JawComposition = l;
			if (UsesENWTool)
				SetENWSize(JawComposition.Sum(Math.Abs));
			var shift = TableShift;
			var ccb = ss[0].Ops[0].FullFoldedBound;
			// The first side is moved right of TableShift and the second side left of it.
			ss[0].ShiftX(shift - ccb.XSpan.Max);
			ss[1].ShiftX(shift - ccb.XSpan.Min);
			mSimBladeLen = 2 * mSimBladeLen + 200;
			// reset existing bending positions no need because regenerating bend gaps below should do the trick.
		}
	}

	private void SwitchToOneStation()
	{
		var ss = Sections.ToArray();
		if (ss.Length >= 2)
		{
			// Reverses SwitchToTwoStations. Example: 2200 becomes 1000.
			var w = (JawComposition.Sum(a => Math.Abs(a)) - 200) / 2;
			var l = FMachine.GetJawComposition(w).ToArray();
			JawComposition = l;
			if (UsesENWTool)
				SetENWSize(JawComposition.Sum(Math.Abs));
			foreach (var sec in ss)
			{
				var cenb = sec.Ops[0].FullFoldedBound;
				sec.ShiftX(-cenb.XSpan.Mid);
			}
			mSimBladeLen = (mSimBladeLen - 200) / 2;
		}
	}

	public bool IsSubtreeValid(string path)
	{
		// sandbox being at DesignData.Fold.Outputs makes that DesignData.Fold sandbox be unreachable anyway and we don't
		// care about showing or hiding the FX.Settings subbranch separately - can't really be shown in FoldTech handlers anyway.
		if (path.Contains(".Fold.Outputs"))
			return false;

		return path switch
		{
			"" or ".Info" or ".Fold" => true,
			_ => false,
		} || path.StartsWith(".Fold.");
	}

	public void OnSheafModified(SH sh)
	{
		if (Settings.Site.SHDict.ContainsKey(sh))
			Settings.ZBWConfig.OnSheafModified(sh);
	}

	public Sheaf.EState GetState(SH sh, string path)
	{
		return sh switch
		{
			// temp or obsolete
			SH.ZbwTLLength or SH.ZbwTRLength or SH.ZbwBLLength or SH.ZbwBRLength or SH.UsingKB40 or SH.KB40Type or SH.TBCPusher or SH.ErgoSide or SH.ErgoLimit or SH.KeepRAxisHighFZ38 or SH.LowerJawFZ38 or SH.KB40Frame or SH.AdditionalCenterPad or SH.KB40PartAtPalletCenter => Sheaf.EState.Hide,

			// depends on part or user selection
			_ => Settings.ZBWConfig.GetUIState(sh) switch
			{
				Sheaf.EState.Unknown => Sheaf.EState.Show,
				var other => other,
			},
		};
	}

	/// <summary>Generates an array of ops which need to be visible for current selection to work as a whole.</summary>
	public int[] DragStages
	{
		get
		{
			if (Stages[Frame.Stage] is not FoldOp fop || fop.IsSkipped)
				return BA.NoInts;
			var curs = fop.Section;

			var unskipped = Sections.ToList();
			var sidesOfSameType = unskipped.Where(a => a.Name[0] == curs.Name[0]).ToList();
			if (unskipped.Count == 1)
				return BA.NoInts;

			// Same-type sides count as a block only when they are consecutive in the side list.
			var span = unskipped.IndexOf(sidesOfSameType[^1]) - unskipped.IndexOf(sidesOfSameType[0]);

			// toggle (select) all folding sides of selected op
			// if the set is already selected then just single-select
			if (curs != sidesOfSameType[0] || span != sidesOfSameType.Count - 1 || sidesOfSameType.Count == unskipped.Count)
			{
				sidesOfSameType.Clear();
				sidesOfSameType.Add(curs);
			}

			// select all visible ops of same side as selected side
			return sidesOfSameType.SelectMany(a => a.Ops).Select(a => Stages.IndexOf(a)).ToArray();
		}
	}

	public SFrame Frame
	{
		get
		{
			var f = SimFrame;
			var i = Stages.IndexOf(f.Stage);
			var j = f.Stage.Steps.IndexOf(f.Step);
			// Missing stages or steps report index 0.
			return new(Math.Max(i, 0), Math.Max(j, 0), f.Lie);
		}
		set
		{
			var stage = value.Stage;
			var step = Math.Max((int)value.Step, 0);
			SimFrame = new FSimFrame((Internal.FoldStep)Stages[stage].ISteps[step], value.Lie);
		}
	}

	public ImmutableArray<DorlaNiaStage> IStages => ImmutableArray<DorlaNiaStage>.CastUp(Stages);

	public int[] SelStages
	{
		get
		{
			// The same one-element array is returned and overwritten on every read.
			_oneSel[0] = Frame.Stage;
			return _oneSel;
		}
		set { }
	}

	public IReadOnlyList<FRotateStage> Rotations => mRotations;

	public bool SetSequence(IList<DorlaNiaStage> newSeq, bool justChecking = true)
	{
		// get ops; convert to sides; unduplicate sides; check sequence matching
		var ss = newSeq.OfType<FoldOp>().Select(a => a.Section).ToList();
		// Consecutive ops of the same side collapse into one side entry.
		for (int i = ss.Count - 1; i >= 1; i--)
		{
			if (ss[i] == ss[i - 1])
				ss.RemoveAt(i);
		}
		if (ss.Count != Sections.Count())
			return false;
		if (ss.Reversed().Skip(0).Any(a => a.IsSkipped))
			return false; // can't allow skipped ops at the end

		if (justChecking)
			return true;

		// compare against the initial sequence before overwriting it
		var os = Stages.OfType<FoldOp>().ToList();
		var ns = newSeq.OfType<FoldOp>().ToList();

		// Retooling runs only when the op order actually changed.
		if (!os.SequenceEqual(ns))
		{
			var req = new Internal.FoldSeqRequest();
			var set = new HashSet<FoldSection>();
			foreach (var op in ns)
			{
				if (set.Add(op.Section))
					req.Sides.Add(new(op.Section));
			}
			FTooler.Retool(this, req);
		}

		_stages = default;

		return true;
	}

	internal static bool IsMagnetGripper(EFGripper grip)
		=> grip is EFGripper.MagnetTF or EFGripper.MagnetT or EFGripper.MagnetBF or EFGripper.MagnetB;

	internal static bool CanGripStd(EFGripper grip)
		=> grip is not (EFGripper.MagnetBF or EFGripper.MagnetB or EFGripper.Horizontal or EFGripper.Vertical);

	internal static bool CanGripBottom(EFGripper grip)
		=> grip is EFGripper.VacuumTBF or EFGripper.LongTBF or EFGripper.MagnetBF or EFGripper.MagnetB or EFGripper.VacuumTBF_2573651;

	internal static bool CanGripFront(EFGripper grip)
		=> grip is EFGripper.LongTBF
			or EFGripper.VacuumTBF
			or EFGripper.MagnetTF
			or EFGripper.MagnetBF
			or EFGripper.VacuumTBF_2573651
			or EFGripper.VacuumTF_2688528;

	public class KB40Memo
	{
		private FoldTech mTech;
		private bool mValid;
		private KB40Pallet.Data.EFlags mFlags;
		private KB40Pallet.EState mState;
		private double mYShiftForZ3;
		private double mStackTheta;
		private double mCenteringTheta;
		private FPartCentering.ELoadMode mMode;
		private Point2 mHeadPos;
		private Point2 mPos;
		private Point2 mRefPt;
		private Point2[] mFGPos;
		private bool mFGNotch;
		private bool mGaugeErr;
		private bool mFlipped;
		private int mCycleType;
		private int mLX1LZ2CycleType;
		private int mQuantity;
		private int mOutputXML = -1;
		private Pline mPartOutline;

		private KB40Memo() { }

		public KB40Memo(FoldTech tech) => mTech = tech;
		public override string ToString()
		{
			var s = $"Stack {mStackTheta.R2D().ToS(0)}° {mMode}";
			if (Flipped)
				s += " Flipped";
			return s;
		}

		public int CycleType => mCycleType;

		public double StackTheta => mStackTheta;
		public double BoostTheta
		{
			get
			{
				var r = StackTheta;
				// For a flipped first side the angle is mirrored, then normalised to 0..360° and
				// rounded to 2 decimals.
				if (mTech.FirstSide.IsFlipped)
					r = Math.PI - r;
				r = Geo.NormalizeAngle(r);
				if (r.Round(6) < 0)
					r += 2 * Math.PI;
				return r.R2D().Round(2);
			}
		}
		public double CenteringTheta => mCenteringTheta;
		public Point2 HeadPos => mHeadPos;
		public bool Flipped => mFlipped;
		public Point2 Pos => mPos;
		public int Quantity => mQuantity;
		public Point2 RefPt => mRefPt;
		public bool Valid => mValid;
		public double YShiftForZ3 => mYShiftForZ3;
		/// <summary>Mode</summary>
		public FPartCentering.ELoadMode Mode => mMode;
		/// <summary>Flags</summary>
		public KB40Pallet.Data.EFlags Flags => mFlags;
		/// <summary>Error state.</summary>
		public KB40Pallet.EState State => mState | (mGaugeErr ? KB40Pallet.EState.KB40NoGaugingSupport : 0);
		/// <summary>Whether the stack has issues or not.</summary>
		public bool Error => State != 0 || mGaugeErr;
		public Point2[]? FGPos => mFGPos;
		public bool FGNotch => mFGNotch;
		public int OutputXML
		{
			get => mOutputXML;
			set => mOutputXML = value;
		}
		public bool GaugeErr => mGaugeErr;
		public int LZ2CycleType => mLX1LZ2CycleType;

		/// <summary>Copies data from a centering object.</summary>
		/// <remarks>Any nulls cause nothing to be done.</remarks>
		public void CopyFrom(FPartCentering centering, KB40Pallet.Data part)
		{
			// Returns before any field is touched, so an earlier memo stays as it is.
			if (part == null)
				return;

			var ls = centering.Owner.Loading;

			mMode = centering.KB40LoadMode;
			mStackTheta = centering.KB40StackTheta;
			mCenteringTheta = mMode == FPartCentering.ELoadMode.KB40Back ? centering.BackGaugingTheta : centering.GaugingTheta;
			mHeadPos = part.HeadPos;
			mPos = part.Pos;
			mRefPt = part.RefPt;
			mState = part.State;
			mFlags = part.Flags;
			mCycleType = part.CycleType;
			mQuantity = part.StackQuantity;
			mYShiftForZ3 = part.YShiftForZ3;
			mLX1LZ2CycleType = part.LX1LZ2CycleType;
			mFGPos = new Point2[2];
			mFGPos[0] = centering.Left;
			mFGPos[1] = centering.Right;
			mFGNotch = centering.Notch;
			mGaugeErr = centering.KB40GaugeErr;
			mFlipped = ls.KB40Flipped;
			// Copying invalidates the first op's step list, the loading stage and the fold code.
			mTech.Ops[0].Dirty(EFStatus.StepList); // invalidated part load pose for PoleBlocks
			mTech.CodeDirty = true;
			mTech.Loading.Dirty();
			mOutputXML = part.OutputXML;
			mPartOutline = part.Outer;
			mValid = true;
		}

		public void CopyHeadSettingsFrom(KB40Pallet.Data part)
		{
			if (mPos.EQ(part.Pos, 1))
				mHeadPos = part.HeadPos;
			mCycleType = part.CycleType;
			// Centering-cup and air-blow flags are kept from this memo. NoUpperCentering,
			// GeoUnvalidated and NoUpper are dropped, and every other flag comes from the part.
			mFlags = (part.Flags & ~(KB40Pallet.Data.EFlags.NoUpperCentering | KB40Pallet.Data.EFlags.CenteringCups | KB40Pallet.Data.EFlags.UpperCenteringCups | KB40Pallet.Data.EFlags.GeoUnvalidated | KB40Pallet.Data.EFlags.NoUpper | KB40Pallet.Data.EFlags.CenteringCupsAirBlow)) |
				(mFlags & (KB40Pallet.Data.EFlags.CenteringCups | KB40Pallet.Data.EFlags.UpperCenteringCups)) |
				(mFlags & KB40Pallet.Data.EFlags.CenteringCupsAirBlow);
		}

		private Drawing2 HeadDrawing
		{
			get
			{
				var drw = new Drawing2();
				if (Flags.HasFlag(KB40Pallet.Data.EFlags.Lower))
					drw.Entities.Add(new E2Pline(KB40Pallet.LowerVacuumOutline.Clone()));
				if (Flags.HasFlag(KB40Pallet.Data.EFlags.Upper))
					drw.Entities.Add(new E2Pline(KB40Pallet.UpperVacuumOutline.Clone()));
				if (FX.Settings.Fold.AdditionalCenterPad && Flags.HasFlag(KB40Pallet.Data.EFlags.Central))
					drw.Entities.Add(new E2Pline(KB40Pallet.AdditionalVacuumOutline.Clone()));
				drw.Entities.Add(new E2Pline(KB40Pallet.HeadOutline.Clone()));
				// The head drawing is placed relative to the part outline's minimum corner, as in
				// PartDrawing.
				drw.XForm(Matrix2.Translation(
					-mPartOutline.Bound.XMin + HeadPos.X,
					-mPartOutline.Bound.YMin + HeadPos.Y)
				);
				return drw;
			}
		}

		private Drawing2 PartDrawing
		{
			get
			{
				var drw = new Drawing2();
				drw.Entities.Add(new E2Pline(mPartOutline.Clone().Xform(Matrix2.Translation(
					-mPartOutline.Bound.XMin, -mPartOutline.Bound.YMin))));
				return drw;
			}
		}

		public void SaveHeadGEO(string filename)
			=> GEOWriter.Save(HeadDrawing, filename);

		public void SavePartGEO(string filename)
			=> GEOWriter.Save(PartDrawing, filename);
	}

	[Flags]
	public enum ED
	{
		FirstRotateCenter = 0x01,
		FrontBG = 0x02,
		OpJawComposition = 0x04,
	}

	[Flags]
	private enum EFlags : int
	{
		TwoStations = 0x0001,
		u1 = 0x0002,
		u3 = 0x0004,
		u5 = 0x0008,
		BackUnloading = 0x0010,
		u2 = 0x0020,
		u4 = 0x0040,
		u6 = 0x0080,
		ACBInstalled = 0x0100,
		TBCPusher = 0x0200,
		PostBendWarned = 0x0400,
	}
}
