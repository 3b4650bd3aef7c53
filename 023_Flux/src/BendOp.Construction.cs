/*
 * Holds the per-bend state of a BendOp and builds it from the flexes it forms and their phases,
 * classifying the bend kind from the first flex. Many properties compute a value on first read and
 * cache it in a field (sentinels such as null, Nil, _Unknown or NaN), so reads can be costly the
 * first time and cheap afterwards. Crash status is gathered by asking the tech's Crasher and then
 * adding the op's own warning and error flags. The ACB part picks a measuring system and mode,
 * which can mean finding an earlier op whose bend can serve as a reference, and it works out which
 * sensor channels can actually see the flange.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Linq;

using static System.Math;

namespace Flux
{
	public sealed partial class BendOp : ISheafSite, IBSimStage, DorlaNiaStage, INotifyPropChanged
	{
		#region Private data

		private LocalFlat _localFlat;
		private BendAidPos[] mBAPos;
		private BAPlacer _baPlacer;
		private int mBumpSteps;
		/// <summary>
		/// _Unknown marks the value as not yet read; the BGTransition getter then fills it from
		/// Settings.
		/// </summary>
		private Sheaf.EBGTransition _bgTransition = Sheaf.EBGTransition._Unknown;
		/// <summary>
		/// Stays Nil until the FlexCellGripCS getter assigns it through FCUtil.AssignGripper, which
		/// also sets FlexCellGripOk.
		/// </summary>
		private CoordSystem _FlexCellGripCS = CoordSystem.Nil;
		/// <summary>
		/// Null means the die-lower crash test has not run yet; CrashOnDieLower stores its result
		/// here.
		/// </summary>
		private bool? _crashOnDieLower;
		public bool FlexCellGripOk;
		private Drawing2 _footprint;
		private BendToolerHint _btHint;
		private int _prebendIndex;
		private float[] mRegripStnPos;
		private double mIAxisPosition = double.NaN;
		private Point3 mMappingPt = Geo.P3(0, 0, 100);
		private Point3 mSSTablePos;
		private int mVNumber;
		/// <summary>
		/// A hem flex whose radius is below this counts as closed, giving Hem or PneumaticHem
		/// instead of OpenHem or SpringHem.
		/// </summary>
		public const double OpenHemLimit = 0.105;
		private double mBoxHeight = double.NaN;
		private double mMaxPullback = double.NaN;
		private double _bendTarget = double.NaN;
		private Bound3 _boundAt0 = Bound3.Empty;
		private Bound3 _foreBoundAt0 = Bound3.Empty;
		private Bound3 _foreBoundAt1 = Bound3.Empty;
		private Bound3 _boundAt1 = Bound3.Empty;
		private Bound3 _bound = Bound3.Empty;
		private double mDeductionBeldavex = double.NaN;
		private double _pinchTarget = double.NaN;
		private int mSeqNo;
		private BendSetup mSetup;
		private ACBSettings mACB;
		private DRange _slimBound = DRange.Empty;
		private double mActualRadius;
		private float mBendingForce;
		private string mComments;
		private BendMount[] _dieMounts;
		private double _dieHeight;
		private double mDeduction;
		private float _pneumaticHemDZ = float.NaN;
		private float mOpenStroke = float.NaN;
		private E3Flex[] _flexes;
		private int[] _flexUIDs;
		private float _radiusAt0 = float.NaN;
		private BGPos[] mGauges;
		private float _suggestedVWidth = float.NaN;
		private Matrix3 _gripperHoldXfm;
		private E3Plane _gripperPlane;
		private double[] mGripperArgs;
		private bool? _isLargeR;
		private EBendKind mKind;
		private Dictionary<string, object> mMiscData;
		private static Collider _sbLimitCollider;
		private const double _slimWidth = 60;
		private float _springHemDZ;
		private float _supportPinHeight;
		private float _formBendDepth;
		private bool _partMovesDuringForming;
		private int mTwigLeaf;
		public BendTech Owner;
		private PoseSheet _onePoseSheet;
		private int[] mPhases;
		private EHandlingFlip mPartFlip;
		private double _punchHeight;
		private BendMount[] _punchMounts;
		private float mSpringBack;
		public float TBSSpringback;
		private float _simSpringback;
		private string _sequenceSign;
		private BendOpSettings _settings;
		private string mSuggestedDie;
		private string mSuggestedPunch;
		private string _punchHolderHint;
		private string _dieHolderHint;
		private int mUID;
		private List<TimeStep> _timeStudy;
		private Bound2[] _Y0Shadow;
		private E3Flex _zbFlex0;
		private E3Flex _zbFlex1;
		private float _zbTarget;
		private float _zbPeakGap;
		private float _zbLieForTarget = -1;
		private bool _staplesDirty;
		private DRange[] mXSpans;
		private DRange[] mUnmergedXSpans;
		private double _yInsert = double.NaN;
		private DRange _XFullSpan = DRange.Empty;
		private PoseSheet _zeroPoseSheet;
		private PropChangedHandler mPCHandler;
		private string _doneThusFar = "";
		private double _oldThick, _oldAngle, _oldLength, _oldPunchR, _oldPunchA, _oldDieV, _oldDieR, _oldDieA;
		private EBendKind _oldKind;
		/// <summary>
		/// Has 101 slots, so indices 0 through 100 are valid.
		/// </summary>
		private PoseSheet[] _centPoses = new PoseSheet[101];
		private Dictionary<SH, object> mSHDict;
		private EFlags mFlags;
		private EntFlag[] mEntFlags;
		private int _cBendsInTech;
		private Matrix3 _modelXfm = Matrix3.Identity;
		private int _CSCrashHintP, _CSCrashHintM;
		private static CrashPhase[] sOrderedPhases;
		private int _modelBGHint;
		private int _BGModelHint;
		private int _flexBGHint;
		private int _BGFlexHint;
		private CrashPhase _CPhase;
		private double _bendLie;
		private double _zBendTarget;
		private double _ramPosition;
		private double _simIAxisPosition;
		private Point3[] _simGaugePos;
		private bool[] _adjacentPlanes;
		private BGMinder _BGMinder;
		private Collider[] _BGColliders;
		private BendMount[] _diesOfInterest;
		private Collider[] _dieColliders;
		private Collider[] _modelColliders;
		private Collider[] _flexColliders0;
		private Collider[] _flexColliders1;
		private Collider[] _bentFlexCollider;
		private Collider[] _flatFlexColliders;
		private Collider[] _modelNonAdjacentColliders;
		private BendMount[] _punchesOfInterest;
		private Collider[] _punchColliders;
		private double[] _punchColliderBias;
		private Collider[] _unbiasedPunchColliders;
		private byte[,] _selfCrashGrid;
		private PoseSheet _simPoseSheet;
		private uint _simPoseSheetRung;
		private bool[] _userSidePlanes;
		private Stack<BOpState> _savedState;
		private int[] mShadowedMeasurements;
		private bool? _oneClampBG;
		/// <summary>
		/// SetACBFlangeBits sets bits in mValid to mark them as computed, and sets or clears the
		/// same bits in mStat to give their current value.
		/// </summary>
		private EBStatus mStat, mValid, mSuppress;
		/// <summary>
		/// mCState and mCValid are passed by reference to Crasher.TestOp; mCSuppress is masked out
		/// of CState.
		/// </summary>
		private EBCStatus mCState, mCValid, mCSuppress;
		private DorlaNiaCell[] _cells;
		private string _leftIcon;
		private string _rightIcon;
		private ImmutableArray<IBSimStep> _steps;
		private BRouting mRouting;
		private Dictionary<EBPhase, BWaypoint> mUWaypoints;

		#endregion
		#region Construction

		public BendOp(BendTech tech, IEnumerable<E3Flex> flex, IEnumerable<int> phase)
		{
			_flexes = flex.ToArray();
			mPhases = phase.ToArray();

			// 180 degree bends formed in a single phase are ordered by flex UID
			if (_flexes[0].Spine.Angle.EQ(PI) && mPhases.AllSame())
				_flexes = _flexes.OrderBy(a => a.UID).ToArray();
			// Every flex needs a matching phase entry. The check runs after the possible reorder,
			// which changes _flexes but not mPhases.
			if (_flexes.Length != mPhases.Length) throw new CodingError(16);

			Owner = tech;
			ComputeEntityFlags();

			// The hem kind comes from the first flex and its phase. For example, radius 0.05 in
			// phase 1 gives Hem, and radius 0.2 in phase 2 gives SpringHem. A flex that is not a
			// hem leaves mKind at its default value.
			if (_flexes[0].IsHem)
			{
				bool closed = _flexes[0].Radius < OpenHemLimit;
				if (mPhases[0] == 1)
					mKind = closed ? EBendKind.Hem : EBendKind.OpenHem;
				else
					mKind = closed ? EBendKind.PneumaticHem : EBendKind.SpringHem;
			}
			// Coining only replaces Normal or AirBend, so a hem kind chosen above is kept.
			if ((mKind == EBendKind.Normal || mKind == EBendKind.AirBend) && _flexes[0].IsCoining)
				mKind = EBendKind.Coining;
			// A prebent or postbent flex also marks the op as skipped.
			if (_flexes[0].IsPreBent) mFlags |= EFlags.Skip | EFlags.Prebent;
			if (_flexes[0].IsPostBent) mFlags |= EFlags.Skip | EFlags.Postbent;
			if (IsHem) mActualRadius = _flexes[0].Radius;
			mUID = tech.GetNextUID();
		}
		private BendOp() { }
		private BendOp(BendOp src)
		{
			FX.CopyFields(src, this, 35, false);
		}

		#endregion
		#region Properties

		/// <summary>
		/// Created on first access with an empty range and fixed limits, and the same instance is
		/// returned afterwards.
		/// </summary>
		public LocalFlat LocalFlat => _localFlat ?? (_localFlat = new LocalFlat(this, DRange.Empty, 50, -50, double.NaN));

		public bool AvoidLaserACB
		{
			get => Get(EFlags.AvoidLaserACB);
			set => Set(EFlags.AvoidLaserACB, value);
		}
		public BendAidPos[] BAPos
		{
			get
			{
				if (mBAPos == null)
				{
					// The array size comes from the machine's BACount, or 2 when there is no
					// machine. Each entry is given its own index.
					mBAPos = new BendAidPos[Owner.BMachine?.BACount ?? 2];
					for (int i = 0; i < mBAPos.Length; i++) mBAPos[i] = new BendAidPos(this, i);
				}
				return mBAPos;
			}
			private set => mBAPos = value;
		}
		public BAPlacer BAPlacer => _baPlacer ?? (_baPlacer = new BAPlacer(this));
		/// <summary>
		/// Reading this creates the BAPos array if it does not exist yet.
		/// </summary>
		public bool IsBAEnabled => BAPos.Any(a => a.Enabled);
		public int BumpSteps
		{
			// A bend that is not bumping always reports 1 step. Otherwise the stored value is
			// clamped to 3 through 99.
			get => IsBumping ? mBumpSteps.Clamp(3, 99) : 1;
			set
			{
				// Setting 2 stores 3. Staples are only regenerated when the clamped value actually
				// changes.
				int steps = value.Clamp(3, 99);
				if (steps != mBumpSteps)
				{
					mBumpSteps = steps;
					RegenStaples();
				}
			}
		}
		public Sheaf.EBGTransition BGTransition
		{
			get
			{
				if (_bgTransition == Sheaf.EBGTransition._Unknown) _bgTransition = Settings.BGTransition;
				return _bgTransition;
			}
			set
			{
				// The value is written to both the cache and Settings. Steps are marked dirty and
				// the crash result marked old, because the gauge transition affects both.
				if (value == Settings.BGTransition) return;
				_bgTransition = Settings.BGTransition = value;
				Dirty(EBStatus.OldCrash, EBDirty.Steps);
				Owner.Redraw();
			}
		}
		public bool BGAdjusted
		{
			get => Get(EFlags.BGAdjusted);
			set => Set(EFlags.BGAdjusted, value);
		}
		public float BendSpeed
		{
			get
			{
				// The result is the configured ram speed limited by the machine's maximum for the
				// used die's V width, so a read can return less than what was set.
				float speed = Settings.RamVBend;
				var die = UsedDie;
				if (die != null) speed = Min(speed, Owner.BMachine.GetMaxBendSpeed(die.VWidth));
				return speed;
			}
			set => Settings.RamVBend = value;
		}
		public bool CanProcess =>
			(Owner.BMachine.NCExtension == "beldavex" || !IsSkipped) && PunchMounts.Length != 0 && DieMounts.Length != 0;
		public bool CustomDeduction => Get(EFlags.CustomDeduction);
		public bool DINDeduction => Get(EFlags.DINDeduction);
		public bool CanUseACB
		{
			get
			{
				// With a sensor-equipped punch on a non-prebend air bend using the Disk system,
				// the rounded angle in degrees must lie in the sensor pair's range for the part
				// material. Otherwise only an air bend between 44 and 136 degrees qualifies.
				var mount = PunchMounts.FirstOrDefault(a => a.SensorPair != null);
				if (mount != null && Kind == EBendKind.AirBend && !IsPrebend && mACB.System == EACBSystem.Disk)
				{
					var range = mount.SensorPair.GetRange(Tech.Owner.Info.Material);
					return range.Angle.Contains(Round(IntAngle.R2D()));
				}
				return Kind == EBendKind.AirBend && !IsPrebend && IntAngle.R2D().Between(44, 136);
			}
		}
		public EBCStatus CRawState
		{
			get
			{
				// Starts from the Crasher's result, which may update the cached state and valid
				// bits, and then adds the op's own flags.
				var state = Tech.Crasher.TestOp(this, ref mCState, ref mCValid);
				if (ErrImpossibleIK) state |= EBCStatus.ImpossibleIK;
				if (ErrD180Rotate) state |= EBCStatus.D180Rotate;
				if (WarnWidePunchOB) state |= EBCStatus.WidePunchOB;
				if (WarnWideDieOB) state |= EBCStatus.WideDieOB;
				if (WarnGripperNearDie)
				{
					// When an actual gripper-die crash is reported, the near-die warning is
					// dropped because the crash is more specific. Otherwise the warning is added.
					// The robot-table pair below follows the same rule.
					if (state.Has(EBCStatus.GripperDie)) state &= ~EBCStatus.GripperNearDie;
					else state |= EBCStatus.GripperNearDie;
				}
				if (WarnRobotNearTable)
				{
					if (state.Has(EBCStatus.RobotTable)) state &= ~EBCStatus.RobotNearTable;
					else state |= EBCStatus.RobotNearTable;
				}
				if (ErrACBDiskOverload) state |= EBCStatus.ACBDiskOverload;
				var regrip = EmbedRegrip;
				if (regrip != null)
				{
					if (regrip.ErrCupLeaking) state |= EBCStatus.CupLeaking;
					if (regrip.WarnCupNearHole) state |= EBCStatus.CupNearHole;
					if (regrip.WarnHoleUnderJaw) state |= EBCStatus.HoleUnderJaw;
					if (regrip.ErrRGStnLeaking) state |= EBCStatus.RGStnLeaking;
					if (regrip.WarnRGStnFlimsy) state |= EBCStatus.RGStnFlimsy;
				}
				if (WarnACBLaserShadowed) state |= EBCStatus.ACBLaserShadowed;
				if (WarnACBLaserUnstable) state |= EBCStatus.ACBLaserUnstable;
				return state;
			}
		}
		public EBCStatus CState => CRawState & ~mCSuppress;
		public EBCStatus CSuppressed
		{
			get => mCSuppress;
			set => mCSuppress = value;
		}
		public bool CrashOnDieLower
		{
			get
			{
				if (!_crashOnDieLower.HasValue)
				{
					_crashOnDieLower = false;
					// The zero-pose part is moved 9 in -Y in machine coordinates. Dies are moved
					// by IAxisPosition in Y and lowered 0.1. Punches are raised by their own
					// height plus PinchTarget, DieHeight and 5. Mounts holding any other tool are
					// left out.
					var shift = ZeroPoseSheet.XfmToMC * Matrix3.Translation(0, -9, 0);
					var partColliders = ZeroPoseSheet.Entries.Select(a => a.GetCollider(shift, true)).ToList();
					var toolColliders = new List<Collider>();
					double punchLift = PinchTarget + DieHeight + 5;
					foreach (var mount in MountsOfInterest)
					{
						var pt = (Vector3)mount.MountPt;
						switch (mount.Tool)
						{
						case BDie:
							pt.Y += IAxisPosition;
							pt.Z -= 0.1;
							break;
						case BPunch punch:
							pt.Z += punch.Height + punchLift;
							break;
						default:
							continue;
						}
						toolColliders.Add(mount.Collider.Xformed(pt));
					}
					// True if any part collider hits any tool collider, testing every pair. The
					// result stays cached while _crashOnDieLower holds a value.
					_crashOnDieLower = partColliders.Cartesian(toolColliders, (a, b) => Collider.Crash(a, b, false)).AnyTrue();
				}
				return _crashOnDieLower.Value;
			}
		}
		public CoordSystem FlexCellGripCS
		{
			get
			{
				// Assigning a coordinate system through the setter bypasses AssignGripper and
				// leaves FlexCellGripOk unchanged.
				if (_FlexCellGripCS.IsNil)
					(_FlexCellGripCS, FlexCellGripOk) = FCUtil.AssignGripper(this);
				return _FlexCellGripCS;
			}
			set => _FlexCellGripCS = value;
		}

		#endregion
		#region ACB support

		/// <summary>
		/// Decides whether this op can be the reference bend for a later op. Strict mode adds
		/// checks on part angle, flex rotation, punches, deforming length, position and tandem
		/// side.
		/// </summary>
		public bool CanUseAsRefBendFor(BendOp later, bool strict)
		{
			// bend must be after me in the sequence
			if (IsSkipped || SeqNo >= later.SeqNo) return false;

			// angles must match, within 0.01 degrees.
			if (!EndTurnAngle.EQ(later.EndTurnAngle, 0.01)) return false;

			// It must have a BA system that is measured
			switch (ACBMode)
			{
				case EACBMode.Identify:
				case EACBMode.Corrected:
					break;
				default: return false;
			}

			// I must be able to see the sensors during measurement
			if (ErrACBHole || WarnACBFlange || WarnACBOffRange) return false;

			if (strict)
			{
				// Part angle must be within 0.01 as well.
				if (!StartTurnAngle.EQ(later.StartTurnAngle, 0.01)) return false;

				// rotation of flex must have less than 5.7 degrees difference
				var a = Flexes[0].Socket.VecX;
				var b = later.Flexes[0].Socket.VecX;
				if (Abs(a.CosineTo(b)) < 0.995) return false;

				// Punches must match this bend
				if (!PunchMounts.EQ(later.PunchMounts)) return false;

				// Hemming lengths must be within 25% of each other
				var a1 = DeformingLength;
				var a2 = later.DeformingLength;
				// After sorting, a1 is the smaller value. For example, 80 against 100 passes
				// because 80 is at least 75, but 70 against 100 fails.
				BA.Sort(ref a1, ref a2);
				if (a1 < a2 * 0.75 || a1 > a2 * 1.25) return false;

				// The mount point X must be within 1m
				var b1 = XFullSpan.Mid + MappingPt.X;
				var b2 = later.XFullSpan.Mid + later.MappingPt.X;
				if (Abs(b1 - b2) > 1000) return false;

				// If tandem, must match
				if (Owner.BMachine.IsTandem)
				{
					// get the two stock extents
					int GetTandemCode(BendOp op)
					{
						var a = op.XFullSpan.Translated(op.MappingPt.X);
						// Gives 1 if the stock extends below zero, 2 if it extends above zero, and
						// 3 for both. For example, a span of -200 to 300 gives 3.
						int sides = (a.Min < 0 ? 1 : 0) | (a.Max > 0 ? 2 : 0);
						return sides;
					}
					if (GetTandemCode(this) != GetTandemCode(later)) return false;
				}
			}

			return true;
		}
		public void ComputeACBMode()
		{
			// Recomputes only when there are no settings yet or they are marked dirty.
			if (mACB != null && !mACB.Dirty) return;

			var tech = Owner;

			// no machine, not much we can do
			var machine = tech.BMachine; if (machine == null) return;

			// if the machine has no BA systems, my settings are null.
			if (!machine.HasAnyACB)
			{
				mACB = null;
				return;
			}

			// if this is the first time, create them.
			if (mACB == null) mACB = new ACBSettings(this);
			// Dirty is cleared before any decision, so the early returns below also leave the
			// settings clean.
			mACB.Dirty = false;

			// the tech says that we cannot use any BA system.  Look no further
			if (!tech.CanUseACB)
			{
				mACB.System = EACBSystem.None;
				mACB.Mode = EACBMode.None;
				return;
			}

			// if chosen system is unavailable, revert to default algorithm
			if (mACB.System == EACBSystem.Disk && !tech.CanUseDiskACB(true)) mACB.System = EACBSystem.Unknown;
			if (mACB.System == EACBSystem.Laser && !tech.CanUseLaserACB(true)) mACB.System = EACBSystem.Unknown;
			if (mACB.System == EACBSystem.Unknown)
			{
				// Based on whether the machine has laser sensors, choose the default system.
				mACB.System = tech.PreferLaserACB && tech.BMachine.HasACBLaser ?
					EACBSystem.Laser : EACBSystem.Disk;
			}

			// Find a disk sensor pair, if any exists.
			var pair = PunchMounts.FirstOrDefault(a => a.SensorPair != null);

			// Look for a ref bend.  If we find one, choose it
			if (mACB.Mode == EACBMode.Unknown)
			{
				if (pair != null && mACB.System == EACBSystem.Disk && CanUseACB)
				{
					// Takes the last qualifying op in Owner.Ops. CanUseAsRefBendFor already
					// requires its SeqNo to be lower than this op's.
					var bend = Owner.Ops.LastOrDefault(a => a.CanUseAsRefBendFor(this, true));

					if (bend != null)
					{
						mACB.Mode = EACBMode.Learned;
						mACB.RefBend = bend.SeqNo;
					}
					else if (
						machine.Settings.ACBSystems.Contains(EACBSystem.Classic) ||
						machine.Settings.ACBSystems.Contains(EACBSystem.Wireless))
					{
						mACB.Mode = EACBMode.Identify;
					}
					else
					{
						mACB.Mode = EACBMode.None;
					}
				}
				else if (mACB.System == EACBSystem.Laser && CanUseACB)
				{
					if (Kind != EBendKind.AirBend)
					{
						mACB.Mode = EACBMode.None;
					}
					else
					{
						var bend = Owner.Ops.LastOrDefault(a => a.CanUseAsRefBendFor(this, true));

						if (bend != null)
						{
							mACB.Mode = EACBMode.Learned;
							mACB.RefBend = bend.SeqNo;
						}
						else if (machine.Settings.ACBSystems.Contains(EACBSystem.Laser))
						{
							// With no reference bend, AvoidLaserACB turns laser identification
							// off.
							mACB.Mode = AvoidLaserACB ? EACBMode.None : EACBMode.Identify;
						}
						else
						{
							mACB.Mode = EACBMode.None;
						}
					}
				}
				else
				{
					mACB.Mode = EACBMode.None;
				}
			}

			// Make sure our choice is valid, if using sensors
			if (mACB.Mode == EACBMode.Identify && mACB.System == EACBSystem.Disk)
			{
				// Demotes disk identification to None when no sensor pair exists or the sensors
				// cannot see a usable flange.
				if (pair == null || WarnACBFlange || WarnACBOffRange || ErrACBHole)
				{
					mACB.Mode = EACBMode.None;
				}
			}
		}
		private void SetACBFlangeBits()
		{
			// These bits are marked as computed and cleared before they are recomputed, so stale
			// values do not remain.
			mValid |= EBStatus.ACBFlange | EBStatus.ACBOffRange | EBStatus.ACBHole;
			mCValid |= EBCStatus.ACBDiskOverload;
			mStat &= ~(EBStatus.ACBFlange | EBStatus.ACBOffRange | EBStatus.ACBHole);
			mCState &= ~EBCStatus.ACBDiskOverload;

			// laser systems do not need the disk sensor checks
			if (mACB == null || mACB.System == EACBSystem.Laser)
			{
				// Laser or no ACB settings: the crash bits are marked valid and cleared, and
				// ACB.Channels is left untouched.
				mValid |= EBStatus.BGACBCrash | EBStatus.ACBCrash;
				mStat &= ~(EBStatus.BGACBCrash | EBStatus.ACBCrash);
				return;
			}

			// assume off range until a sensor is found on a span
			mStat |= EBStatus.ACBOffRange;
			var sensorX = new Dictionary<int, double>();
			var flanges = new Dictionary<int, double>();
			var pairs = new Dictionary<int, BSensorPair>();
			double angle = IntAngle.R2D();
			var flat = LocalFlat;
			foreach (var mount in PunchMounts)
			{
				// Mounts without sensor positions are skipped. Each sensor's channel is
				// ACBChannel0 plus its index, and its X is converted to the op's frame by
				// subtracting MappingPt.X. Dictionary.Add throws if two mounts produce the same
				// channel number.
				var xs = mount.SensorXPos;
				if (xs.Length == 0) continue;
				double flange = mount.SensorPair.GetFlange(angle);
				for (int i = 0; i < xs.Length; i++)
				{
					int channel = mount.ACBChannel0 + i;
					pairs.Add(channel, mount.SensorPair);
					sensorX.Add(channel, xs[i] + mount.MountPt.X - MappingPt.X);
					flanges.Add(channel, flange);
				}
			}

			BSensorPair usedPair = null;
			var channels = new List<int>();
			foreach (var (channel, xPos) in sensorX)
			{
				// A sensor is in range only when it is more than 5 inside some span. With a span
				// of 0 to 100, x=4 fails and x=50 passes.
				bool ok = XSpans.Any(a => xPos > a.Min + 5 && xPos < a.Max - 5);
				double flange = flanges[channel];
				if (ok)
				{
					mStat &= ~EBStatus.ACBOffRange;
					// The flange width is tested 2 to each side of the sensor.
					if (!flat.FlangeWideEnough(xPos + 2, flange) || !flat.FlangeWideEnough(xPos - 2, flange)) ok = false;
				}
				// The hole check runs even for sensors that are out of range.
				if (!flat.IsSafeFromHole(xPos + 2, flange) || !flat.IsSafeFromHole(xPos - 2, flange))
					mStat |= EBStatus.ACBHole;
				if (ok)
				{
					channels.Add(channel);
					// When several channels pass, usedPair ends up as the pair of the last one
					// accepted.
					usedPair = pairs[channel];
				}
			}
			// ACBFlange is set only when some sensor was in range but none of them passed the
			// flange test.
			if (channels.Count == 0 && (mStat & EBStatus.ACBOffRange) == 0) mStat |= EBStatus.ACBFlange;

			if (usedPair != null && mACB.Mode == EACBMode.Identify)
			{
				// The thickness and angle overload check applies only in Identify mode.
				var (_, thickOut, angleOut) = usedPair.CheckThicknessAndAngle(this);
				if (thickOut | angleOut) mCState |= EBCStatus.ACBDiskOverload;
			}

			// Channels is null when none passed. When exactly three passed, the second and third
			// are swapped.
			ACB.Channels = channels.Count == 0 ? null : channels.ToArray();
			if (ACB.Channels?.Length == 3) BA.Swap(ref ACB.Channels[1], ref ACB.Channels[2]);
		}

		#endregion
	}
}
