using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using Flux.Internal;

namespace Flux
{
	public class FoldSection : INotifyPropChanged
	{
		[Flags]
		public enum ED
		{
			/// <summary>
			/// Frame needs to rotate for loading before this op.
			/// </summary>
			RotateCenter = 1,

			/// <summary>
			/// Frame needs to rotate for loading before the next op.
			/// </summary>
			NextRotateCenter = 2,

			/// <summary>
			/// Frame needs to rotate for loading before the prev op.
			/// </summary>
			PrevRotateCenter = 4,

			GaugingCenter = 8,
			Sequence = 16,
			NeedsRecenter = 32,
		}


		#region "Flags"
		[Flags]
		public enum EFlags : ulong
		{
			LeftHorn = 1UL << 0,
			RightHorn = 1UL << 1,
			UseLeftHorn = 1UL << 2,
			UseRightHorn = 1UL << 3,
			UseAnyHorn = UseLeftHorn | UseRightHorn,

			Flipped = 1UL << 4,
			BGMissing = 1UL << 5,
			BGCorner = 1UL << 6,

			SideTightSqueeze = 1UL << 7,
			SideTightSqueezeValid = 1UL << 8,

			MagneticGripper = 1UL << 9,
			ManualExtraction = 1UL << 10,

			GripperSpaceLimited = 1UL << 11,

			Overhanging = 1UL << 12,

			SuctionChecked = 1UL << 26,

			WeakGrip = 1UL << 14,

			OverturnAtStart = 1UL << 15,

			NoGripper = 1UL << 16,

			UsePusher = 1UL << 27,
			UsePusherChecked = 1UL << 28,

			// Error regarding using or not using horns...
			UsedLeftHorn = 1UL << 17,
			UsedRightHorn = 1UL << 18,

			/// <summary>
			/// This error state has been checked already (apply only once).
			/// </summary>
			HornCrashOnLiftChecked = 1UL << 19,

			BendWithYCla = 1UL << 21,

			BGFinger = 1UL << 20,
			u22 = 1UL << 22,
			u23 = 1UL << 23,
			UseInterCenter = 1UL << 24,

			NeedsRecenter = 1UL << 25,
		}
		#endregion


		#region "Data members"
		Color32 _color = Color32.Nil;
		FSideCentering mCentering;
		int mCardinalDir = -1;
		float _dyCenterToGaugeRef = float.NaN;
		bool _fz50BoundOk;
		Bound3 _fz50Bound;
		Point3 mBGLeft;
		Point3 mBGRight;
		Bound3 _foldedBound = Bound3.Empty;
		float mJawZCentering = float.NaN;
		float mJawZExtraction = float.NaN;
		Bound3 _boundForHorns = Bound3.Empty;
		Vector2[] mExtractRoute;
		FoldTech mTech;
		int _needsTwoRotations = -1;
		int _fzIndex;
		float mExtraPushInAtEnd = 5;
		Point3 mGripPosition = Point3.Nil;
		Point3 mDefaultGripPosition = Point3.Nil;
		float mGripperOutAfterGauging = float.NaN;
		float mGripRetractBeforeLift = 40;
		double _sectionPushIn = double.NaN;
		double mHeading;
		FoldSection.EFlags mFlags;
		MassProps _massProps;
		string mName;
		List<FoldOp> mOps;
		bool? _overhanging2;
		float mPushInAtEnd;
		bool mBGReverseRetract;
		PropChangedHandler mPCHandler;
		E3Plane _gripPlane;
		int mGripPlaneId;
		bool[] _gripperPartCrash;
		FZCode.EGrip mGripType;
		Pline[] _gripFloor;
		Figure _gripFloorBMP;
		Vector2 _gripFloorOffset;
		bool _gripFloorMagnetic;
		EFGripper mGripperKind;
		FGripper _gripper;
		#endregion


		public FoldSection(FoldTech tech, IList<FoldOp> ops, E3Plane gripPlane)
		{
			mOps = ops.ToList();
			mTech = tech;
			GripPlane = gripPlane;

			for (int i = 0; i < mOps.Count; i++)
			{
				mOps[i].Section = this;
				mOps[i].IsSectionStart = i == 0;
				mOps[i].IsSectionEnd = i == mOps.Count - 1;
			}
		}

		public FoldSection(FoldTech tech, IList<FoldOp> ops, E3Plane gripPlane, bool flipped)
			: this(tech, ops, gripPlane)
		{
			if (flipped) mFlags |= FoldSection.EFlags.Flipped;
		}

		private FoldSection()
		{
		}


		#region "Properties"

		public Point3 BGLeft
		{
			get => mBGLeft;
			set
			{
				// Left compares all three coordinates within 0.001, while BGRight compares only X
				// and Y.
				if (mBGLeft.EQ(value, 0.001)) return;

				mBGLeft = value;

				// Gauge moves matter only where the back gauge is actually used: non-rotary
				// machines, recentering sides, or machines without a front gauge.
				if (!mTech.Rotary || DoRecenter || !mTech.FMachine.HasFrontGauge)
				{
					mOps[0].Dirty(EFStatus.BGCrash | EFStatus.ZBWGaugingCrash | EFStatus.BGStroke | EFStatus.StepList);
					mTech.PFire(EProp.G_BGRIsDirty);
					mTech.CodeDirty = true;
				}
			}
		}

		/// <summary>
		/// The BG L and R positions with finger Y and X shift applied.
		/// </summary>
		public (Point3 Left, Point3 Right) BGPosNC
		{
			get
			{
				var fm = mTech.FMachine;
				var bg = fm.BGData;

				Point3 pos0 = BGLeft;
				Point3 pos1 = BGRight;

				if (BGFinger)
				{
					FoldMachine.FingerBGData fingerBGData = fm.FingerBG;

					pos0.Y += fingerBGData.NCYShift;
					pos1.Y += fingerBGData.NCYShift;

					// The finger shift widens the gauges outward: left X goes down and right X
					// goes up by the same amount.
					pos0.X -= fingerBGData.NCXShift;
					pos1.X += fingerBGData.NCXShift;
				}

				return (pos0, pos1);
			}
		}

		public Point3 BGRight
		{
			get => mBGRight;
			set
			{
				if (((Point2)mBGRight).EQ((Point2)value)) return;

				mBGRight = value;

				if (!mTech.Rotary || DoRecenter || !mTech.FMachine.HasFrontGauge)
				{
					mOps[0].Dirty(EFStatus.BGCrash | EFStatus.ZBWGaugingCrash | EFStatus.BGStroke | EFStatus.StepList);
					mTech.PFire(EProp.G_BGRIsDirty);
					mTech.CodeDirty = true;
				}
			}
		}

		public bool BGCorner
		{
			get => Get(FoldSection.EFlags.BGCorner);
			set => Set(FoldSection.EFlags.BGCorner, value);
		}

		/// <summary>
		/// This section is by a finger instead of a blade.
		/// </summary>
		public bool BGFinger
		{
			get => Get(FoldSection.EFlags.BGFinger);
			set => Set(FoldSection.EFlags.BGFinger, value);
		}

		public FoldGaugePos Gauges
		{
			get
			{
				var kind = BGFinger
					? FoldGaugePos.EKind.Finger
					: (BGCorner ? FoldGaugePos.EKind.Corner : FoldGaugePos.EKind.SideEdge);
				return new FoldGaugePos(
					Ops[0],
					Centering.Theta,
					false,
					mBGLeft,
					mBGRight,
					kind,
					GripperOutAfterGauging,
					Ops[0].Settings.BGXSlack);
			}
		}

		public Bound3 BoundForHorns
		{
			get
			{
				if (_boundForHorns.IsEmpty)
				{
					FoldOp op = Ops.Final();
					PoseSheet ps = op.OnePoseSheet;
					for (int i = 0; i < ps.Entries.Count; i++)
					{
						PoseSheet.Entry entry = ps.Entries[i];
						if (entry.Ent is E3Flex) continue;

						Bound3 e = entry.Bound;
						// Only entities that reach into the jaw band between Y = 0 and -JawYDepth
						// are counted. Flexes are skipped.
						if (e.YMin > 0) continue;
						if (e.YMax < -mTech.FMachine.JawYDepth) continue;

						_boundForHorns.Union(e);
					}
					// The bound always spans at least Z 0 to the part thickness. This keeps it
					// valid even when no entity qualifies.
					_boundForHorns.ZMin = Math.Min(_boundForHorns.ZMin, 0); // Ensure.
					_boundForHorns.ZMax =
						(float)Math.Max(_boundForHorns.ZMax, mTech.Thickness); // Ensure at least part thickness.
				}
				return _boundForHorns;
			}
		}

		public bool CantUseRotorHandling
		{
			get
			{
				if (!mTech.FMachine.HasCTypeRotor) return true;

				// Material more than 1 mm below Z 0 rules out rotor handling.
				if (FoldedBound.ZMin < -1f) return true;

				if (Ops.Any(a => a.IsHem && a.IsDownFold)) return true;

				DRange yspan = mTech.RotorYStroke;
				// All-ENW sides and ENW parts have the usable rotor Y stroke capped at -500 and
				// -580.
				if (Ops.All(a => a.UsesENWTool || a.UsesENWForPreBend)) yspan.Max = -500;
				else if (mTech.UsesENWTool) yspan.Max = -580;

				// Check that all the rotor positions are usable.
				foreach (FoldOp op in Ops)
				{
					var t = 1.0;
					foreach (FoldStep step in op.Steps)
					{
						CoordSystem cs = step.HubPosition(t);
						var hubPosition = cs.Org.Y + CenterShift.Y;
						if (!yspan.Contains(hubPosition)) return true;
					}
				}

				return false;
			}
		}

		public Color32 Color
		{
			get
			{
				if (_color != Color32.Nil) return _color;
				// Two-character names with an odd digit get a colour one step off the base colour,
				// so neighbouring sides differ. Names starting with L use one base colour and all
				// others the second.
				int j0 = Name.Length == 2 ? Name[1] - '0' : 0;
				var c = (uint)(Name.StartsWith("L") ? 0xE06879DF : 0xE05A995D);
				if ((j0 & 0x01) != 0) c++;
				return _color = BA.Clr(c);
			}
		}

		public double CenterX
		{
			get
			{
				var span = new DRange(Ops.Select(a => a.XSpanMC));
				return span.Mid;
			}
			set
			{
				// Rotary machines move the centre shift, which is subtracted because the shift is
				// in the opposite sense. Other machines move the ops and gauges instead.
				double dx = value - CenterX;
				if (!dx.IsZero())
				{
					if (mTech.Rotary)
					{
						Vector2 shift = CenterShift;
						shift.X -= dx;
						CenterShift = shift;
					}
					else ShiftX(dx);

					// Gripper position caches Y coordinate, so don't bother moving.  Just reset.
					_gripFloor = null;
					_gripFloorBMP = null;

					// Force the suction check to run again.
					mFlags &= ~EFlags.SuctionChecked;
				}
			}
		}

		/// <summary>Length of the X span the section's ops cover (machine coordinates).</summary>
		public float Span => new DRange(Ops.Select(a => a.XSpanMC)).Length;

		public Vector2 CenterShift
		{
			get => Centering.CenterShift;
			set => Centering.CenterShift = value;
		}

		public FSideCentering Centering
		{
			get
			{
				// This is purposefully non-conforming, but is required for SAVE for some reason.
				// Maybe because it gets invoked during Deserialize, if there's only one section?
				if (mCentering == null) mCentering = new FSideCentering(this);
				return mCentering;
			}
			set => mCentering = value;
		}

		public int CardinalDir
		{
			get => mCardinalDir;
			set => mCardinalDir = value;
		}

		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public float DYCenterToGaugeRef
		{
			get
			{
				if (float.IsNaN(_dyCenterToGaugeRef))
				{
					PoseSheet ps0 = mOps[0].ZeroPoseSheet;
					Point3 center = GripPlane.CenterPoint * ps0[GripPlane].XfmToMC;
					_dyCenterToGaugeRef = (float)(mOps[0].FlatBoundNearMC.YMax - center.Y);
				}

				return _dyCenterToGaugeRef;
			}
		}

		public double DYPushIn
		{
			get
			{
				// Fold op 0 is invariably the base gripper stuff...
				double dy0 = Ops[0].DYPushIn;
				double dyg0 = Ops[0].GripperPos.Y;

				for (int i = 1; i < Ops.Count; i++)
				{
					FoldOp op = Ops[i];

					double dyg = op.GripperPos.Y;

					// GripperPos.Y is the "tail" point.
					// Must offset it backwards the flex length for radius bends.
					if (op.IsRadiusBend) dyg -= op.Flexes[0].FlatLength;

					// This is the largest push-in across ops, each referred back to op 0's gripper
					// Y.
					dy0 = Math.Max(dy0, Ops[i].DYPushIn + dyg - dyg0);
				}

				return dy0;
			}
		}

		public float ExtraPushInAtEnd
		{
			get => NeedsManualExtract ? 0 : mExtraPushInAtEnd;
			set
			{
				mExtraPushInAtEnd = Math.Max(0, value);

				// This was set to do NEW SECTION setups with extract versus push...
				if (MiscExtensions1.EQ(value, 5f, 0.2)) mExtraPushInAtEnd = 5;

				mTech.CodeDirty = true;
			}
		}

		public Bound3 FoldedBound
		{
			get
			{
				// Bound of the surfaces moved by the folds.  Include bump bend bulge.

				if (_foldedBound.IsEmpty)
				{
					FoldOp op = Ops.Final();
					PoseSheet ps = op.OnePoseSheet;

					for (int i = 0; i < ps.Entries.Count; i++)
					{
						// Only entities moved by some op of this side count. Among flexes, only
						// bump-bend spines are included.
						if (!Ops.All(a => !a.IsMoving(i)))
						{
							PoseSheet.Entry entry = ps.Entries[i];
							if (entry.Ent is E3Flex f && f.Spine is not BumpBendSpine) continue;

							_foldedBound.Union(entry.Bound);
						}
					}

					_foldedBound.ZMin = Math.Min(_foldedBound.ZMin, 0); // Ensure.
					_foldedBound.ZMax = (float)Math.Max(_foldedBound.ZMax, mTech.Thickness); // Ensure at least part thickness.
				}

				return _foldedBound;
			}
		}

		public Bound3 FZ50Bound
		{
			get
			{
				if (_fz50BoundOk) return _fz50Bound;

				_fz50BoundOk = true;
				_fz50Bound = Bound3.Empty;

				Bound3 linBound = default; // Accumulation for the back horn.
				Bound3 flatBound = default;

				FoldOp op = Ops.Final();
				PoseSheet ps = op.OnePoseSheet;

				// Exclude entities outside of 'xspan' from horn accumulations.
				var xspan = new DRange(Ops.Select(a => a.XSpanMC));
				// The middle half of the X span is kept. For example, a span of 0..400 becomes
				// 100..300. Moving pieces outside it have YMin raised to 0.
				float xExcess = xspan.Length / 4;
				xspan.Min += xExcess;
				xspan.Max -= xExcess;

				for (int i = 0; i < ps.Entries.Count; i++)
				{
					// For everything except flexspines, accumulate bounds.
					//
					//		flatBound accumulation helps check for pieces poking into the left and right horns.
					//		linBound includes things which definitely need the back horn in any mode.

					PoseSheet.Entry entry = ps.Entries[i];
					if (entry.Ent is E3Flex) continue;

					Bound3 bd = entry.Bound;
					if (bd.YMax < -80f) continue; // Only Y <= JawDepth is relevant.

					if (entry.Ent == GripPlane)
					{
						// Need to be able to grip Y positions regardless of actual Y... e.g., due to frame crash.
						flatBound.YMax = Math.Max(flatBound.YMax, bd.YMax);
					}
					else if (Ops.Any(a => a.IsAdjMoving(i)))
					{
						// It is required that the adjacent flange piece ALWAYS ALWAYS uses at least one horn...
						linBound.Union(bd);
						flatBound.Union(bd);
					}
					else if (Ops.Any(a => a.IsMoving(i)))
					{
						if (!xspan.Overlaps(bd.XSpan)) bd.YMin = 0;

						flatBound.Union(bd);
					}
				}

				// Acceptance region.
				linBound = linBound.InflatedL(3.1); // Allow a little bit of margin for thickening, etc...
				linBound.XMin = -10000;
				linBound.XMax = 10000;

				Point3 minPt = flatBound.Min;
				Point3 maxPt = flatBound.Max;

				// Possibly compute z50 horn in this case.
				if (!(!linBound.Contains(minPt) || !linBound.Contains(maxPt) || Ops.Any(a => a.UsesZBWTool) ||
				      Overhanging)) return _fz50Bound;

				// Compute z50 horn.
				flatBound = flatBound.InflatedL(1);
				flatBound.YMin = (float)flatBound.YMin.Round(1);
				flatBound.YMax = (float)flatBound.YMax.Round(1);
				flatBound.ZMin = (float)flatBound.ZMin.Round(1);
				flatBound.ZMax = (float)flatBound.ZMax.Round(1);
				// Values within 1.1 mm of zero snap to 0 after a 1 mm inflation and rounding.
				if (flatBound.YMin > -1.1) flatBound.YMin = 0;
				if (flatBound.YMax < 1.1) flatBound.YMax = 0;
				if (flatBound.ZMin > -1.1) flatBound.ZMin = 0;
				if (flatBound.ZMax < 1.1) flatBound.ZMax = 0;
				_fz50Bound = flatBound;

				return _fz50Bound;
			}
		}

		/// <summary>
		/// 2DMC.
		/// </summary>
		public IList<Vector2> ExtractRoute
		{
			get
			{
				if (mExtractRoute == null) mExtractRoute = [];
				return mExtractRoute;
			}
			set
			{
				if (value != null) mExtractRoute = value.ToArray();
				mTech.CodeDirty = true;
			}
		}

		public double FirstBendUnfoldedLength
		{
			get
			{
				FoldOp op = mOps[0];
				double t = op.Thickness;
				double vp = t + op.Tech.KFactor * op.Thickness;
				double v0 = t + op.Thickness;
				double da = vp * op.Angle;

				// Past 90 degrees, the full outer setback is used instead of the tangent of half
				// the angle.
				if (op.Angle > 1.5707953267948966) return op.FlangeHeight - v0 + da;

				return op.FlangeHeight - v0 * Math.Tan(op.Angle / 2) + da;
			}
		}

		public FoldTech FTech => mTech;

		public int FZIndex
		{
			get => _fzIndex;
			set => _fzIndex = value;
		}

		public float GripperOutAfterGauging
		{
			get
			{
				if (float.IsNaN(mGripperOutAfterGauging))
				{
					PoseSheet ps0 = Ops[0].ZeroPoseSheet;
					double outerOrgY = ps0.Bound.YMax;

					Point2 orgXZ0 = Geo.P2(BGLeft.X, outerOrgY - BGLeft.Y);
					Point2 orgXZ1 = Geo.P2(BGRight.X, outerOrgY - BGRight.Y);
					double dz = 0;
					foreach (PoseSheet.Entry e in ps0.Entries)
					{
						if (e.Ent is not E3Plane plane) continue;

						foreach (Point3f pt in plane.OuterPoints.Select(a => a * e.XfmToMC))
						{
							// The gripper must retract by the greatest Z rise of any plane point
							// outside the gauges' X, plus 5 mm.
							if (pt.X < orgXZ0.X - 0.1) dz = Math.Max(dz, pt.Y - orgXZ0.Y);
							if (pt.X > BGRight.X + 0.1) dz = Math.Max(dz, pt.Y - orgXZ1.Y);
						}
					}

					mGripperOutAfterGauging = (dz + 5).RoundN(); // Conservative retract to clear Z.
				}

				return mGripperOutAfterGauging;
			}
			set
			{
				if (MiscExtensions1.EQ(value, mGripperOutAfterGauging)) return;

				mGripperOutAfterGauging = value;
				mOps[0].Dirty(EFStatus.ZBWFrameCrash | EFStatus.ZBWGaugingCrash | EFStatus.StepList);
				mTech.CodeDirty = true;
			}
		}

		public double Heading
		{
			get => mHeading;
			set => mHeading = value;
		}

		public FoldSection.EFlags Flags
		{
			get => mFlags;
			set => mFlags = value;
		}

		public bool IsFlipped
		{
			get => (mFlags & FoldSection.EFlags.Flipped) != 0;
			set
			{
				if (value == IsFlipped) return;

				mFlags ^= FoldSection.EFlags.Flipped;

				_foldedBound = Bound3.Empty;

				foreach (FoldOp op in Ops)
				{
					op.IsDownFold = !op.IsDownFold;
					op.IsProcessCSFlipped = !op.IsProcessCSFlipped;
					op.XSpans = null;
				}

				mTech.CodeDirty = true;
			}
		}

		public bool IsSkipped => mOps[0].IsSkipped;

		public bool IsBGMIssing
		{
			get
			{
				if (mTech.Rotary && !DoRecenter) return false;
				if (Get(FoldSection.EFlags.BGMissing)) return true;

				Point3 bgl = BGLeft;
				Point3 bgr = BGRight;
				return bgl.EQ(Point3.Zero) && bgr.EQ(Point3.Zero);
			}
			set => Set(FoldSection.EFlags.BGMissing, value);
		}

		public bool IsGripperSpaceLimited
		{
			get
			{
				return Get(EFlags.GripperSpaceLimited);
			}
			set
			{
				Set(EFlags.GripperSpaceLimited, value);
			}
		}

		public float JawZCentering
		{
			get
			{
				if (float.IsNaN(mJawZCentering))
				{
					// Basically, must max out the distance between if this op uses BOTH horns
					// (both upper and lower jaws used on both sides).  Other than that it's
					// defined by the surfaces in the upper jaw.

					FoldOp o0 = Ops[0];
					double tOut = o0.FlatBoundNearMC.ZMax + 30;
					// Using either horn adds 50 mm. The result is clamped to 80 mm through the
					// machine open height.
					if (UseLeftHorn | UseRightHorn) tOut += 50;

					mJawZCentering = (float)DoubleExtensions.Clamp(tOut, 80, mTech.FMachine.OpenHeight);
				}

				return mJawZCentering;
			}
		}

		/// <summary>
		/// CRZ value to position while extracting.
		/// </summary>
		[System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
		public float JawZExtraction
		{
			get
			{
				if (float.IsNaN(mJawZExtraction))
				{
					// Compute.  Defined by folded stuff and NO other stuff.

					Bound3 b = FoldedBound;
					double thick = b.ZMax - b.ZMin;
					double tIn = thick + 30;

					// Stop lift by 10 extra mm due to gripper lift.
					if (NeedsGripperLift) tIn += 10;

					// Opposite use of horns forces both doing this class must be equal (lower jaw depth).
					if (UseLeftHorn | UseRightHorn)
					{
						b = BoundForHorns;
						// With horns, the opening is at least 40 mm more, or the horn bound's Z
						// extent plus 80, whichever is larger.
						tIn = Math.Max(tIn + 40, b.ZMax - b.ZMin + 80);
					}
					else if (GripType.NonStd())
					{
						// Moving this value means a very different setting in the FMachine!!!
						tIn += 20; // Makes it much easier to tell what class...
					}

					mJawZExtraction = (float)DoubleExtensions.Clamp(tIn, 80, mTech.FMachine.OpenHeight);
				}

				return mJawZExtraction;
			}
			set { mJawZExtraction = value; }
		}

		public MassProps MassProps
		{
			get { return _massProps ??= new(ExtrudeOutline(), mTech.Material.Density); }
		}

		public string Name
		{
			get
			{
				if (FTech != null) _ = FTech.PartSize;

				// A blank name reads as SKIP or UNK, so Name0 is never 'S' from a blank.
				if (mName.IsBlank()) return IsSkipped ? "SKIP" : "UNK";
				return mName;
			}
			set => mName = value;
		}

		public char Name0
		{
			get { return Name.IsBlank() ? 'S' : Name[0]; }
		}

		public bool NeedsManualExtract
		{
			get
			{
				// The skipped side is included because of the way section 3 could lead to
				// the skipped side 1 colliding with something -- only an issue on G8HS.

				if (!Get(EFlags.ManualExtraction) || IsSkipped) return false;

				return true;
			}
			set { if (Set(FoldSection.EFlags.ManualExtraction, value)) Ops.Final().Dirty(EFStatus.UJawCrash | EFStatus.ENWCrash | EFStatus.StepList); }
		}

		public bool NeedsMagneticGripper
		{
			get => Get(EFlags.MagneticGripper);
			set => Set(EFlags.MagneticGripper, value);
		}

		/// <summary>
		/// Used on SIMPLE TBFs to allow resetting the gripper location at each gauging.
		/// </summary>
		public bool DoRecenter
		{
			get
			{
				if (!Get(FoldSection.EFlags.NeedsRecenter)) return false;

				if (GripType.CanSlip() == false) return false;

				// On the first sequenced side, KB40-back loading or a C-type rotor disables
				// recentering.
				if (mOps.Count > 0 && mOps[0].SeqNo == 0)
				{
					if (mTech.UsingKB40Back || mTech.FMachine.HasCTypeRotor) return false;
				}

				return true;
			}
			set
			{
				if (Set(FoldSection.EFlags.NeedsRecenter, value))
				{
					Dirty(ED.NeedsRecenter);
				}
			}
		}

		public bool NeedsOverturn
		{
			get => Get(FoldSection.EFlags.OverturnAtStart);
			set => Set(FoldSection.EFlags.OverturnAtStart, value);
		}

		public bool NeedsGripperLift
		{
			get { return (FoldedBound.ZMin < -1 && !NeedsManualExtract) && !Ops.Final().IsHem; }
		}


		public bool NeedsTwoRotations
		{
			get
			{
				if (_needsTwoRotations == -1)
				{
					FoldOp prev = mOps[0].PrevOp;

					if (mCentering == null || mTech.Centering == null)
					{
						_needsTwoRotations = 0;
					}
					else if (prev == null)
					{
						// The first part gaug is a sharp rotation and works best if the gauging rotation angle is done IMMEDIATELY after gauging the first part.
						// Basically, it's understood that the gauging rotation is at the moment that BGR file is created.

						double tG = mTech.Centering.GaugingTheta;
						double t0 = Centering.Theta;
						Point2 ro = mTech.Centering.ROffset;
						Vector2 center = CenterShift.Rotated(tG - t0);

						// Two rotations are needed when the rotated center shift does not match
						// the rotation offset in X, to within 0.01 mm.
						_needsTwoRotations = !MiscExtensions1.EQ(ro.X, center.X, 0.01) ? 1 : 0;

						if (mTech.Centering.SkipInitialRotate)
						{
							_needsTwoRotations = 0;
						}
					}
					else
					{
						// For later sides the result is cached as 1 or 0. -1 means not yet
						// computed, and the setter always resets it to -1 whatever value is
						// assigned.
						_needsTwoRotations = UseInterCenter || NeedsTwoRotationsImp(prev.Section, this) ? 1 : 0;
					}
				}

				return _needsTwoRotations == 1;
			}
			set => _needsTwoRotations = -1;
		}

		public static bool NeedsTwoRotationsImp(FoldSection s0, FoldSection s1)
		{
			if (s0 == null || s1 == null) return false;

			double t0 = s0.Centering.Theta;
			double t1 = s1.Centering.Theta;

			Vector2 c0 = s0.CenterShift;
			Vector2 c1 = s1.CenterShift.Rotated(t0 - t1);
			// Only X is compared here. RotCenterDifferent also compares Y.
			return !MiscExtensions1.EQ(c0.X, c1.X, 0.01);
		}

		public FoldSection NextSide
		{
			get
			{
				List<FoldSection> sects = FTech.UnskippedSections;
				int indNext = sects.IndexOf(this) + 1;
				return indNext < sects.Count ? sects[indNext] : null;
			}
		}

		public IList<FoldOp> Ops
		{
			get => mOps;
			set
			{
				List<FoldSection> ss0 = mTech.Sections.ToList();

				mOps = value.ToList();

				for (int i = 0; i < mOps.Count; i++)
				{
					if (mOps[i].Section == null) mOps[i].Section = this;
					mOps[i].IsSectionStart = i == 0;
					mOps[i].IsSectionEnd = i == mOps.Count - 1;
				}

				mTech.SetSequence(ss0, true, false);
			}
		}

		/// <summary>
		/// Any material outside bounds of middle 50% of part Y which is outside of -5mm flat min plane.
		///
		/// Used for:  safety space adjustments.
		/// </summary>
		public bool Overhanging
		{
			get
			{
				return Get(EFlags.Overhanging) || Overhanging2;
			}
			set => Set(FoldSection.EFlags.Overhanging, value);
		}

		private bool Overhanging2
		{
			get
			{
				if (_overhanging2 == null)
				{
					_overhanging2 = false;

					// Only needed for slide and z-bends.
					if (!mTech.IsNonSimple) return false;

					FoldOp op = Ops.Final();
					PoseSheet ps = op.OnePoseSheet;
					HashSet<E3Thick> parallel = op.Flexes.SelectMany(a => a.ParallelEnts).ToHashSet();

					foreach (PoseSheet.Entry entry in ps.Entries)
					{
						if (entry.Ent is E3Flex) continue;
						if (parallel.Contains(entry.Ent)) continue;

						Bound3 b = entry.Bound;

						// Exclude really thin entities.
						if (b.ZMin > -3 && b.ZMax < op.Thickness + 3) continue;
						if (b.YMax < -25 || b.YMin > -3 || b.YMin < -80) continue;

						_overhanging2 = true;
						break;
					}
				}

				return _overhanging2.Value;
			}
		}

		public float PushInAtEnd
		{
			get => mPushInAtEnd;
			set => mPushInAtEnd = value;
		}

		public FoldSection PrevSide
		{
			get
			{
				List<FoldSection> sects = FTech.UnskippedSections;
				int indPrev = sects.IndexOf(this) - 1;
				return indPrev >= 0 ? sects[indPrev] : null;
			}
		}

		public bool RotCenterDifferent
		{
			get
			{
				if (mCentering == null || mTech.Centering == null || mOps.Count == 0) return false;
				FoldOp prev = mOps[0].PrevOp;
				if (prev == null) return false;

				FoldSection sectPrev = prev.Section;
				double t0 = sectPrev.Centering.Theta;
				double t1 = Centering.Theta;
				Vector2 c0 = sectPrev.CenterShift;
				Vector2 c1 = CenterShift.Rotated(t0 - t1);

				return !MiscExtensions1.EQ(c0.X, c1.X, 0.01) || !MiscExtensions1.EQ(c0.Y, c1.Y, 0.01);
			}
		}

		public float StartYDepth => mOps[0].FlatBoundNearMC.YMax;

		public float SuctionGripperFrontEnd => 201.5f;

		/// <summary>
		/// This side has a short output edge and doesn't need manual extract for 1 horn/2 horn.
		///
		/// Used by: horn setups.
		/// </summary>
		public bool SuitableForPusher
		{
			get
			{
				// This is the first op frame.  This doesn't make sense.  We need to compute it at the fold (last op)...
				if (Ops.Count == 0) return false;

				PoseSheet ps = Ops[0].ZeroPoseSheet;
				double ymd = mTech.Thickness;
				double ymx = 0;

				// Find the lowest point.
				foreach (var e in ps.Entries)
				{
					Bound3 b = e.Bound;
					// Only entities within 25 mm of the X centre, reaching below Y -100 and
					// starting under Z 35 are considered.
					if (b.XMax < -25 || b.XMin > 25 || b.YMin > -100 || b.ZMin >= 35) continue;
					ymx = Math.Min(ymx, b.YMin);
				}

				// Find anything parallel to it close to Z=0, and anything flexed with non-zero bend angles still.
				foreach (var e in ps.Entries)
				{
					Bound3 b = e.Bound;
					if (b.XMax < -25 || b.XMin > 25 || b.YMin > -100 || b.ZMax < ymd * 1.5 || b.ZMin > 35) continue;
					var flex = e.Ent as E3Flex;
					if (flex != null && !e.FlexLie.IsZero() && flex.Radius > 12) return false;
					var plane = e.Ent as E3Plane;
					if (plane != null && b.YMin < ymx + 1)
					{
						if (b.ZMin > ymd * 3) return false;
						Vector3 t = plane.ThickVector * e.XfmToMC;
						if (!t.X.IsZero(0.01) || !t.Z.IsZero(0.01)) return false;
					}
				}

				foreach (var e in ps.Entries)
				{
					if (e.Ent is E3Plane plane)
					{
						Bound3 b = e.Bound;
						if (b.XMax < -25 || b.XMin > 25) continue;
						if (!MiscExtensions1.EQ(b.YMin, (float)ymx, 0.001)) continue;
						Pline pl0 = plane.TrueShape[0] * plane.Xfm * e.XfmToMC;
						// These are the edges crossing X = 0, with the lowest at X = 0 first. It
						// must be level and cover all of -15..15.
						var lsegs = pl0.Segs.Where(s => s.A.X * s.B.X < 0).OrderBy(YAtXZero).ToList();
						if (lsegs.Count == 0) return false;
						Segment lowestSeg = lsegs[0];
						if (!MiscExtensions1.EQ(lowestSeg.A.Y, lowestSeg.B.Y, 0.01)) return false;
						DRange inter = new DRange(lowestSeg.A.X, lowestSeg.B.X) * new DRange(-15, 15);
						if (inter.IsEmpty || !MiscExtensions1.EQ(inter.Length, 30f, 0.01)) return false;
					}
				}

				Bound3 ffb = ps.Bound;

				FoldStep fs0 = Ops[0][EFPhase.Recenter] ?? Ops[0].Steps.FirstOrDefault(s => s.Phase == EFPhase.GripInToFolding);
				if (fs0 != null)
				{
					ffb += fs0.PartShiftEx().TranslateComponent;
				}

				if (mTech.FMachine is FoldMachine7K fm)
				{
					DRange xspan;
					if (fm.HasCTypeRotor)
					{
						if (HoldWithRotor && fs0 != null)
						{
							xspan = new DRange(60.15f, 1081);
							// The rotor grip must be 60.15 to 1081 mm from the part's lowest Y
							// plus 20.
							if (!xspan.Contains(Math.Abs(fs0.Rotor().Y - ffb.YMin - 20.0))) return false;
						}

						xspan = new DRange(mTech.RotorYStroke.Min - 1081 + 20, mTech.RotorYStroke.Max - 60.15f - 20);
					}
					else
					{
						float extra = 40;
						xspan = new DRange(mTech.RotorYStroke.Min + 257 + extra, mTech.RotorYStroke.Max + 585 - extra);
					}

					if (!xspan.Contains(ffb.YMin)) return false;
				}

				return true;
			}
		}

		public bool StartsWithSplit
		{
			get
			{
				foreach (FoldStep step in mOps[0].Steps)
				{
					if (step is FSSplitPack) return true;
					if (step is FSFold) return false;
				}

				return false;
			}
		}

		/// <summary>
		/// Getter replaces setting JawComposition.
		/// Setter replaces Y UPPER = 0 setting.
		/// </summary>
		public bool UseLeftHorn
		{
			get
			{
				bool value = (mFlags & FoldSection.EFlags.UseLeftHorn) != 0;
				if (value)
				{
					int[] jawcomposition = mOps[0].JawComposition;
					// Horn flags are cleared here if the jaw composition no longer ends in -199 on
					// the left or 199 on the right.
					if (jawcomposition[0] != -199)
					{
						value = false;
						mFlags &= ~FoldSection.EFlags.UseLeftHorn;
					}
				}

				return value;
			}
			set
			{
				if (value == UseLeftHorn) return;

				Set(FoldSection.EFlags.UseLeftHorn, value);

				// Horn use changes both jaw openings and the horn tools of neighbouring ops.
				mJawZCentering = mJawZExtraction = float.NaN;

				mOps[0].Dirty(EFDirty.UseHornTools);
				mOps.Final().Dirty(EFDirty.UseHornTools);
				mOps[0].PrevOp?.Dirty(EFDirty.UseHornTools);
				mOps.Final().NextOp?.Dirty(EFDirty.UseHornTools);
			}
		}

		public bool UseRightHorn
		{
			get
			{
				bool rhorn = (mFlags & FoldSection.EFlags.UseRightHorn) != 0;
				if (rhorn)
				{
					int[] comp = mOps[0].JawComposition;
					if (comp.Last() != 199)
					{
						rhorn = false;
						mFlags &= ~FoldSection.EFlags.UseRightHorn;
					}
				}

				return rhorn;
			}
			set
			{
				if (value == UseRightHorn) return;

				Set(FoldSection.EFlags.UseRightHorn, value);

				mJawZCentering = mJawZExtraction = float.NaN;

				mOps[0].Dirty(EFDirty.UseHornTools);
				mOps.Final().Dirty(EFDirty.UseHornTools);
				mOps[0].PrevOp?.Dirty(EFDirty.UseHornTools);
				mOps.Final().NextOp?.Dirty(EFDirty.UseHornTools);
			}
		}

		public bool UseInterCenter
		{
			get => Get(FoldSection.EFlags.UseInterCenter) && PrevSide != null;
			set
			{
				if (Set(FoldSection.EFlags.UseInterCenter, value))
				{
					Dirty(ED.RotateCenter);
				}
			}
		}

		public bool UsePusher
		{
			get
			{
				if (!Get(EFlags.UsePusherChecked))
				{
					Set(EFlags.UsePusher, mTech.Settings.TBCPusher && SuitableForPusher);
					Set(EFlags.UsePusherChecked, true);
				}

				return Get(EFlags.UsePusher);
			}
			set => Set(FoldSection.EFlags.UsePusher, value);
		}

		public bool BGReverseRetract
		{
			get => mBGReverseRetract;
			set => mBGReverseRetract = value;
		}

		#endregion


		#region "Methods"

		public double ComputeRotorY(out Bound2 rotorBound)
		{
			// Compute bottom edge of a possible bounding rectangle around rotator jaws (whichever end).
			// We want a rotation that keeps the part's hem clear of the outside edge of the UBeam jaws (3260mm wide + some clearance margin).
			// We add it minus the smallest jaw Y position.

			FPartCentering centering = mTech.Centering;
			E3Plane part = mTech.Model.Baseplane;
			PoseSheet psrc = Ops[0].ZeroPoseSheet;

			Point2 rcenter = (Point2)(centering.Center.Org * psrc[part].XfmToMC);
			Point2 center = rcenter + CenterShift;

			// Collect the outer points of all planes.
			var pts = new List<Point2>();
			foreach (PoseSheet.Entry e in psrc.Entries)
			{
				if (e.Ent is not E3Plane) continue;

				Matrix3 xfm = e.XfmToMC;
				foreach (Point3f p3 in e.Ent.OuterPoints) pts.Add((Point2)(p3 * xfm));
			}

			double t0 = Centering.Theta;

			double ys;

			var fm = (FoldMachine7K)mTech.FMachine;
			DRange yspan;

			rotorBound = Bound2.Empty;
			yspan = mTech.RotorYStroke;

			// Cycle through all rotation stages and:
			//	- check for the smallest Y value only.
			//	- adjust yspan parameter if we need a second rotation.

			FoldSection prev = PrevSide;
			if (prev == null)
			{
				Bound2 bound = RecomputeRotofor(center, centering.GaugingTheta, t0, t0, ref rotorBound);
				ys = -(fm.RotateMargin + bound.YMax);

				// When the first side needs two rotations, the stroke is reduced by the extra
				// travel on the side it goes, so the final Y still leaves room for that move.
				if (NeedsTwoRotations)
				{
					Centering.Compute2StageRotation(out var dadt, out _);
					if (dadt < 0)
						yspan.Min -= (float)dadt;
					else
						yspan.Max -= (float)dadt;
				}
			}
			else
			{
				double tP = prev.Centering.Theta;

				if (UseInterCenter)
				{
					Centering.Compute3StageRotation(out var da1, out var da2, out var da3, out var da4);
					DRange dr = new DRange(da1, da1 + da2);
					if (dr.Min < 0f) yspan.Min -= dr.Min;
					if (dr.Max > 0f) yspan.Max -= dr.Max;

					double t1 = tP + da3;
					double t2 = tP + da3 + da4;

					Bound2 bound = RecomputeRotofor(center, t2, t0, t0, ref rotorBound);
					// The stages are checked in reverse order, from the final angle back to the
					// previous side. Each earlier pivot is moved back by the Y travel da2 or da1
					// that happens after it.
					ys = -(fm.RotateMargin + bound.YMax + da1 + da2);

					Point2 gu = center + Geo.V2(0, -da2).Rotated(t0 - t2);
					bound = RecomputeRotofor(gu, t1, t2, t0, ref rotorBound);
					double y1 = -(fm.RotateMargin + bound.YMax + da1);
					if (y1 < ys) ys = y1;

					Point2 glif = gu + Geo.V2(0, -da1).Rotated(t0 - t1);
					bound = RecomputeRotofor(glif, tP, t1, t0, ref rotorBound);
					var y2 = -(fm.RotateMargin + bound.YMax);
					if (y2 < ys) ys = y2;
				}
				else if (NeedsTwoRotations)
				{
					Centering.Compute2StageRotation(out var dae, out var daGauge);
					if (dae < 0)
						yspan.Min -= (float)dae;
					else
						yspan.Max -= (float)dae;
					double t1 = tP + daGauge;
					double tdif = Geo.NormalizeAngle(t0 - t1);
					Bound2 bound;

					bound = RecomputeRotofor(center, t1, t0, t0, ref rotorBound);
					ys = -(fm.RotateMargin + bound.YMax + dae);

					Point2 gu = center + Geo.V2(0, -dae).Rotated(tdif);
					bound = RecomputeRotofor(gu, tP, t1, t0, ref rotorBound);
					var y2 = -(fm.RotateMargin + bound.YMax);
					if (y2 < ys) ys = y2;
				}
				else
				{
					Bound2 bound = RecomputeRotofor(center, tP, t0, t0, ref rotorBound);
					ys = -(fm.RotateMargin + bound.YMax);
				}
			}

			// Machine max.
			if (prev == null && centering.UseRearPliers && mTech.Centering.KB40LoadMode != FPartCentering.ELoadMode.KB40Back)
			{
				double max = -mTech.Centering.GaugingOutline.Bound.YMax;
				max -= 1000;
				if (mTech.Centering.ROffset.Y.IsZero())
				{
					if (BA.AngleEQ(centering.GaugingTheta, Centering.Theta)) max += CenterShift.Y;
				}
				else
				{
					max += mTech.Centering.ROffset.Y;
				}

				// The result is limited by the rear-pliers maximum: 1000 mm beyond the gauging
				// outline's Y extent, adjusted by ROffset or CenterShift.
				ys = Math.Min(ys, max);
			}

			// Clamped to machine range and rounded.
			return ys.Clamp(yspan).Round(0);

			// Bound swept by the part points rotating from ang0 to ang1 around pivot, relative to pivot.
			Bound2 RecomputeRotofor(Point2 pivot, double ang0, double ang1, double refAng, ref Bound2 outBound)
			{
				// Angles are made relative to refAng so the swept bound is expressed in the
				// current side's frame.
				ang0 -= refAng;
				ang1 -= refAng;

				double da = Geo.NormalizeAngle(ang1 - ang0);
				bool noRotation = da.IsZero(0.001);
				// A sweep of exactly -PI is treated as +PI so a half turn always runs
				// counter-clockwise.
				if (MiscExtensions1.EQ(da, -Math.PI, 0.001)) da = Math.PI;

				var bound = Bound2.Empty;
				bool clockwise = da < 0;
				foreach (Point2 p in pts)
				{
					Point2 p0 = p.Rotate(pivot, ang0);
					Point2 p1 = p.Rotate(pivot, ang1);
					if (noRotation)
					{
						bound.Union(p1);
					}
					else
					{
						var arc = new Segment(p1, pivot, p0, clockwise);
						bound.Union(arc.Bound);
					}
				}

				// The returned bound is relative to the pivot. The same bound is also accumulated
				// into outBound.
				bound = bound.Translated(-pivot.X, -pivot.Y);
				outBound = outBound + bound;
				return bound;
			}
		}

		public void Dirty(ED dirty)
		{
			if ((dirty & ED.RotateCenter) != 0)
			{
				_needsTwoRotations = -1;
				Centering.RotorY = double.NaN;

				FoldSection prev = PrevSide;
				FoldSection next = NextSide;

				if (prev != null)
				{
					prev.Dirty(ED.NextRotateCenter);
				}
				else
				{
					FTech.Dirty2(FoldTech.ED.FirstRotateCenter);
				}

				if (next != null)
				{
					next.Dirty(ED.PrevRotateCenter);
				}

				mTech.Rotations.FirstOrDefault(a => a.Prev == prev && a.Next == this)?.Dirty();
				mTech.Rotations.FirstOrDefault(a => a.Prev == this && a.Next == next)?.Dirty();

				Ops[0].Dirty(EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.RotorCrash | EFStatus.GripperOverrun | EFStatus.StepList);
				Ops.Final().Dirty(EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.RotorCrash | EFStatus.GripperOverrun | EFStatus.StepList);
				if (next != null) next.Ops[0].Dirty(EFStatus.RotorWeak | EFStatus.RotorSlip | EFStatus.RotateOverflow | EFStatus.GripperOverrun);

				if (prev == null) mTech.Loading?.Dirty();
				if (next == null) mTech.Unloading?.Dirty(FUnloadInfo.EDirty.SideRotateCenter);
			}

			if ((dirty & ED.NextRotateCenter) != 0)
			{
				FoldOp op = Ops.Final();
				op.Dirty(EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.GripperOverrun | EFStatus.StepList);
				op.PFire(EProp.G_RelStartIsDirty);
			}

			if ((dirty & (ED.PrevRotateCenter | ED.GaugingCenter)) != 0)
			{
				_needsTwoRotations = -1;
				Centering.RotorY = double.NaN;
			}

			if ((dirty & ED.NeedsRecenter) != 0)
			{
				Ops[0].Dirty(EFStatus.UJawCrash | EFStatus.BGCrash | EFStatus.ZBWGaugingCrash | EFStatus.BGMissing | EFStatus.BGDisengaged | EFStatus.BGStroke | EFStatus.StepList);
				Ops[0].PFire(EProp.G_OverrideGaugingIsDirty);
			}

			if ((dirty & ED.Sequence) != 0)
			{
				_needsTwoRotations = -1;
				mJawZCentering = mJawZExtraction = float.NaN;
				mTech.CodeDirty = true;

				// All of these depend upon sequencing (not actually because of the gauging postion).
				if (mTech.Rotary)
				{
					Centering.RotorY = double.NaN;

					if (this == mTech.LastSection) mTech.Unloading.Dirty(FUnloadInfo.EDirty.Sequence);
					mOps.ForEach(a => a.Dirty(EFStatus.RFrameCrash));
				}
			}
		}

		/// <summary>
		/// Gets useful information passed to FZ38.  G8 only.
		/// Modulated is for shifting "front" BG by the initial center correction.
		/// Stops that will use the modulation:
		///		BGRealignX, BGBegin (between sides per op), BGEnd and BGReset (between sides if tracking a corner).
		/// </summary>
		public void GetFZ38Params(
			out Point2 p1,
			out Point2 p2,
			out int scant,
			out double dxBGRef,
			out int keepRAxisHigh,
			out int lowerBH)
		{
			(Point3 left, Point3 right) = BGPosNC;

			float bgXSlack = Ops.Count > 0 ? Ops[0].Settings.BGXSlack : 0f;

			dxBGRef = 0;
			// A reference offset is used only when a gauge X lies on or across the centre line,
			// meaning left.X > -1 or right.X < 1. It is set to the mid of the two gauge X values.
			if (left.X > -1 || right.X < 1)
			{
				dxBGRef = (left.X + right.X) / 2; // Maybe the MID of the two points shift...
			}

			double dCenterX = CenterShift.X;

			// BGRight NC x (Point3 -> float).
			p1 = Geo.P2(
				-left.X + bgXSlack - dCenterX, // dCenterX <> 0 => updated.
				left.Y);

			// BGLeft NC x.
			p2 = Geo.P2(
				right.X + bgXSlack + dCenterX, // dCenterX <> 0 => updated.
				right.Y);

			// Scant is 1 for a side edge, 0 for a corner and 2 for a finger. The finger check
			// comes last, so it takes precedence over the corner.
			scant = !BGCorner ? 1 : 0;
			if (BGFinger) scant = 2;

			keepRAxisHigh = mTech.FMachine.Settings.KeepRAxisHighFZ38 != false ? 1 : 0;
			lowerBH = mTech.FMachine.Settings.LowerJawFZ38 != false ? 1 : 0;
		}

		/// <summary>
		/// Computes all three parts of the gauging information in mm.
		/// </summary>
		public void GetGaugingData(out double partShift, out double bg0y, out double bg1y)
		{
			FoldMachine fm = mTech.FMachine;

			FoldOp op = Ops[0];

			double fnMax = op.FlatBoundNearMC.YMax;
			double flatWidth = op.FlatWidth;
			if (op.IsRadiusBend) fnMax -= flatWidth;

			FoldMachine.BGConfig bg = fm.BGData;
			double a = mTech.StdAirGap + fm.BGBladeDist;

			// Initialize.
			bg0y = (fnMax - mBGLeft.Y) +
				(BGCorner ? -fm.BGNotchDepthY : bg.YNotch) - a + 0.4; // 0.4 extra gap for rounding.

			bg1y = (fnMax - mBGRight.Y) +
				(BGCorner ? -fm.BGNotchDepthY : bg.YNotch) - a + 0.4; // 0.4 extra gap for rounding.

			// Shift to positive.
			partShift = 0;

			// Both gauge Y values are shifted together so the smaller one is not negative. Then
			// both are shifted back so the larger does not exceed BGMaxOffsetY. partShift collects
			// the net shift. For example, bg0y = -3 and bg1y = 10 give d = 3, so the values become
			// 0 and 13 with partShift = 3.
			double d = 0 - Math.Min(bg0y, bg1y);
			if (d > 0)
			{
				bg0y += d;
				bg1y += d;
				partShift += d;
			}

			// Shift to negative.
			d = fm.BGMaxOffsetY - Math.Max(bg0y, bg1y);
			if (d < 0)
			{
				bg0y += d;
				bg1y += d;
				partShift += d;
			}

			// If radius-bent, put back the flat width of the bend.
			if (op.IsRadiusBend) partShift -= flatWidth;
		}

		bool Get(FoldSection.EFlags flag)
		{
			return (mFlags & flag) != 0;
		}

		/// <summary>
		/// Sets or clears the given flag bits and reports whether mFlags actually changed; only a
		/// real change marks the generated code dirty, so callers can tie extra dirtying to the
		/// return value.
		/// </summary>
		bool Set(FoldSection.EFlags flags, bool value)
		{
			FoldSection.EFlags old = mFlags;

			if (value) mFlags |= flags;
			else mFlags &= ~flags;

			if (mFlags == old) return false;

			mTech.CodeDirty = true;
			return true;
		}

		public Figure GetCenteringImage()
		{
			FoldSideVM vm = new FoldSideVM(this);
			var scene = new Scene(vm, vm.Bound);
			scene.Viewpoint = new(0, 0);
			scene.BgrdColor = Color32.Transparent;
			scene.Antialias = false;
			return scene.RenderToFigure(Geo.P2N(1280, 960), true);
		}

		public bool Opposing(FoldSection other)
		{
			if (mCardinalDir == -1 || other.mCardinalDir == -1) return false;
			return Math.Abs(mCardinalDir - other.mCardinalDir) == 2;
		}

		public bool RotOptimize(bool justCheck)
		{
			FoldTech tech = FTech;
			Model3 model = tech.Model;
			E3Plane part = model.Baseplane;
			PoseSheet psrc = new(model, PoseSheet.ETech.Model, true);
			Point3 center = ((Point3)(tech.Centering.Center.Org * psrc[part].XfmToMC));
			if (UseInterCenter) return false;

			FSideCentering cur = Centering;
			Point2 gu = ((Point2)cur.CenterShift.Rotated(-cur.Theta)).Move(center.X,
				center.Y); // Boat rotation by current angle, add center at 0,0.
			Point2 gu2 = gu.RadialMove(500,
				Constants.PIOver2 - cur.Theta); // Another point on the ray going where the boat is pointed.

			if (PrevSide == null) return false;

			FSideCentering old = PrevSide.Centering;
			Point2 glif = ((Point2)old.CenterShift.Rotated(-old.Theta)).Move(center.X,
				center.Y); // Center correction with part heading zeroed out.
			Point2 glif2 = glif.RadialMove(500, Constants.PIOver2 - old.Theta);

			Point2 x = default;
			if (!Geo.LineXLine(glif, glif2, gu, gu2, out x)) return false;

			x = x.Move(-center.X, -center.Y).Rotate(cur.Theta);

			double ros = cur.GetRotorFraction(x.Rotate(-cur.Theta), false);
			// The intersection is applied only when it keeps at least 60% of the rotor fraction.
			if (ros < 0.6) return false;

			if (!justCheck)
			{
				Vector2 revert = CenterShift;
				// RotorWeak is masked out so that only errors which are new after the move trigger
				// the revert.
				long curBefore = Ops[0].State.Lower() & (~(long)EFStatus.RotorWeak);
				long prevBefore = (PrevSide.Ops.Final().State & EFStatus.AllErrors).Lower();
				CenterShift = (Vector2)x;
				long curAfter = Ops[0].State.Lower() & (~(long)EFStatus.RotorWeak);
				long prevAfter = (PrevSide.Ops.Final().State & EFStatus.AllErrors).Lower();
				// The centre shift is reverted if it adds any error bit to this side's first op or
				// to the previous side's last op.
				if (((curAfter & (~curBefore)) != 0) || ((prevAfter & (~prevBefore)) != 0)) CenterShift = revert;
				mTech.Redraw();
			}

			return true;
		}

		static EFPhase[] sSPIPhases =
		[
			EFPhase.Fold,
			EFPhase.GripInAtSideEnd,
			EFPhase.GripInToAllowJawUngrip,
			EFPhase.GripInToClearJaw,
			EFPhase.BGRetract,
			EFPhase.GripperOut
		];

		public void ShiftX(double dx)
		{
			if (dx.IsZero()) return;

			mOps.ForEach(a => a.MappingPt = a.MappingPt.Move(dx, 0, 0));
			BGLeft = BGLeft.Move(dx, 0, 0);
			BGRight = BGRight.Move(dx, 0, 0);

			mTech.CodeDirty = true;
		}

		public bool TryAdjustCenterX(bool onlyCheckSpan = false)
		{
			// Nothing is changed when there are no span or jaw errors. If the part is at least 15
			// mm wider than the jaw span, no shift can help.
			if (ErrCount() == 0) return true;

			double cx = CenterX;
			var bound = new DRange(Ops.Select(a => a.XSpanMC));
			var jawSpan = new DRange(Ops.Select(a => a.JawSpan));

			int ErrCount()
			{
				return onlyCheckSpan
					? Ops.Count(b => b.ErrSpanTooShort)
					: Ops.Count(b => b.ErrSpanTooShort || b.ErrJawCrash);
			}

			if (bound.Length >= jawSpan.Length + 15) return false; 

			// Five positions are tried in order: centred, right-aligned, left-aligned, then each
			// edge with 7.5 mm extra. The first one that clears all errors is kept, otherwise the
			// original CenterX is restored.
			for (int i = 0; i < 5; i++)
			{
				switch (i)
				{
					case 0:
						CenterX = cx + jawSpan.Mid - bound.Mid;
						break;

					case 1:
						CenterX = cx + jawSpan.Max - bound.Max;
						break;

					case 2:
						CenterX = cx + jawSpan.Min - bound.Min;
						break;

					case 3:
						CenterX = cx + jawSpan.Max - bound.Max + 7.5;
						break;

					case 4:
						CenterX = cx + jawSpan.Min - bound.Min - 7.5;
						break;
				}

				if (ErrCount() == 0) return true;
			}

			CenterX = cx;
			return false;
		}

		public override string ToString()
		{
			return
				$"FSection#{mTech.Sections.ToList().IndexOf(this) + 1} Name:{Name} Ops:{mOps.Count} Flip:{IsFlipped}";
		}

		public void ComputeRestrictions()
		{
			DRange bendSpan = DRange.Empty;
			FoldOp op = mOps.Final();
			PoseSheet ps = op.ZeroPoseSheet;

			// X span of the flexes bent by this side.
			foreach (PoseSheet.Entry entry in ps.Entries)
			{
				if (entry.Ent is E3Flex flex && mOps.Any(a => a.Flexes.Contains(flex)))
				{
					bendSpan += entry.Bound.XSpan;
				}
			}

			// The tight-squeeze result is recomputed from scratch and then marked valid.
			mFlags = (mFlags | EFlags.SideTightSqueezeValid) & ~EFlags.SideTightSqueeze;

			// Already bent flexes next to the grip plane restrict the span.
			foreach (PoseSheet.Entry entry in ps.Entries)
			{
				if (entry.Ent is not E3Flex flex) continue;
				if (entry.FlexLie.IsZero() || mOps.Any(a => a.Flexes.Contains(flex))) continue;
				if (flex.Leeward != GripPlane && !flex.Windward.Contains(GripPlane)) continue;

				Vector3 dir;
				if (flex.Leeward == GripPlane)
					dir = flex.Socket.VecY * ps[flex.Leeward].XfmToMC;
				else
					dir = -(flex.GetTailCS(entry.FlexLie).VecY * ps[flex].XfmToMC);

				Bound3 fb = flex.GetBound(ps[flex].XfmToMC);
				// Flexes whose direction is mostly along Y do not limit the X span.
				if (Math.Abs(dir.Y) > Math.Abs(dir.X)) continue;

				if (fb.Midpoint.X > bendSpan.Mid)
				{
					// A bent flex over 100 degrees within 10 mm of the bend span marks a tight
					// squeeze. The span is then clipped to that flex.
					if (fb.XMin < bendSpan.Max + 10f && flex.Spine.Angle.R2D() > 100) mFlags |= EFlags.SideTightSqueeze;
					bendSpan.Max = Math.Min(bendSpan.Max, fb.XMin);
				}
				else
				{
					if (fb.XMax > bendSpan.Min - 10f && flex.Spine.Angle.R2D() > 100) mFlags |= EFlags.SideTightSqueeze;
					bendSpan.Min = Math.Max(bendSpan.Min, fb.XMax);
				}
			}
		}

		internal static double YAtXZero(Segment seg)
		{
			Point2 x = default;
			if (Geo.LineXLine(seg.A, seg.B, Point2.Zero, new Point2(0, 1), out x)) return x.Y;
			return 0;
		}

		class GripData
		{
			public E3Thick Ent;
			public Bound2 Bound;
			public bool Vertical;

			public GripData(E3Thick ent, Bound2 bound, bool vertical)
			{
				Ent = ent;
				Bound = bound;
				Vertical = vertical;
			}
		}

		IEnumerable<Point3f> ExtrudeOutline()
		{
			E3Plane baseplane = mTech.Model.Baseplane;
			FoldOp op = Ops.Count > 0 ? Ops[0] : mTech.Ops[0];
			PoseSheet ps = op.ZeroPoseSheet;
			Point3 center = mTech.Centering.Center.Org * ps[baseplane].XfmToMC;

			foreach (PoseSheet.Entry entry in ps.Entries)
			{
				Matrix3 mtx = entry.XfmToMC * Matrix3.Translation(-center.X, -center.Y, 0);
				foreach (var entity in entry.Mesh.GetTriangles())
				{
					yield return entity.Item1 * mtx; // P1
					yield return entity.Item2 * mtx; // P2
					yield return entity.Item3 * mtx; // P3
				}
			}
		}
		#endregion


		#region "Atomic Properties"
		public bool ErrNoGrip
		{
			get
			{
				if (GripType == FZCode.EGrip.Rotor) return false;
				CheckSuction();
				return Get(EFlags.NoGripper);
			}
			set => Set(FoldSection.EFlags.NoGripper, value);
		}

		public E3Plane GripPlane
		{
			get
			{
				// The plane is resolved lazily from the stored UID, so it is found again after
				// loading.
				_gripPlane ??= mTech.Owner.Model.GetByUID(mGripPlaneId) as E3Plane;

				return _gripPlane;
			}
			set
			{
				_gripPlane = value;
				mGripPlaneId = _gripPlane.UID;
				mFlags &= ~EFlags.SuctionChecked;
			}
		}

		public bool[] GripperPartCrash
		{
			get
			{
				if (_gripperPartCrash == null)
				{
					FoldStep fStep = mOps[0][EFPhase.Fold];
					if (fStep != null)
					{
						Point3 p = fStep.GripperPos();
						PoseSheet ps = mOps[0].OnePoseSheet;

						_gripperPartCrash = new bool[ps.Entries.Count];

						Collider gCollider = mTech.GripperCollider.Xformed(p);

						Matrix3 mtx = ps.XfmToMC * fStep.PartShiftEx();
						for (int i = 0; i < ps.Entries.Count; i++)
						{
							PoseSheet.Entry entry = ps.Entries[i];
							if (entry.Ent is E3Flex) continue;
							if (Collider.Crash(gCollider, entry.GetCollider(mtx), false))
								_gripperPartCrash[i] = true;
						}
					}
					else
						_gripperPartCrash = new bool[mTech.Ents.Length];
				}

				return _gripperPartCrash;
			}
		}

		/// <summary>
		/// Component of fold gripper motion which drives the part past the edge of the jaw.
		///
		/// This is a Z position, but normally only Y ever equals anything.  No reason why Z means anything now.
		/// </summary>
		public Point3 GripPosition
		{
			// Note:  This refers to the TAIL of the part being gripped.
			get => mGripPosition;
			set
			{
				if (mGripPosition.EQ(value)) return;
				mGripPosition = value;
				_gripperPartCrash = null;

				// Suction check no longer valid.
				mFlags &= ~EFlags.SuctionChecked;

				// This is null at init.
				if (mTech?.Ops == null) return;

				mOps.ForEach(a =>
					a.Dirty(EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash | EFStatus.GripENWCrash |
					        EFStatus.NoGripper | EFStatus.WeakGripper | EFStatus.GripperOverrun | EFStatus.StepList));

				FoldSection prev = PrevSide;
				prev?.Ops.Final().Dirty(EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash |
				                        EFStatus.GripENWCrash | EFStatus.NoGripper | EFStatus.WeakGripper |
				                        EFStatus.GripperOverrun | EFStatus.StepList);
				mTech.Rotations.Where(a => a.Prev == this || a.Next == this)
				     .ForEach(a => a.Dirty(FRotateStage.EDirty.GripPos));

				// Must above going to another part if this is the first.
				if (prev == null && mTech.Rotary) mTech.Loading.Dirty();
			}
		}

		public Point3 DefaultGripPosition
		{
			get => mDefaultGripPosition;
			set => mDefaultGripPosition = value;
		}

		/// <summary>
		/// This is only true if the rotor is available and no mega-manual-extract is required.
		///
		/// This IGNORES HoldWithRotor.
		/// </summary>
		public bool HandlingSwitchable
		{
			get
			{
				// Must have rotor.  This is the first thing we need to check, since the result would
				// depend upon the gripper height, etc...and would go stale if gripper position edits
				// weren't going to matter.
				if (!mTech.FMachine.HasCTypeRotor) return false;

				// But these settings/machine capability criteria are also a factor.
				return !CantUseRotorHandling;
			}
		}

		/// <summary>
		/// Tells how many Y units up/down the gripper was modulated from default to resolve
		/// a gripper collision.
		/// </summary>
		public float GripperModulate
		{
			get
			{
				if (mOps.Count == 0 || mDefaultGripPosition.IsNil) return 0;
				Matrix3 xfm = mOps[0].ZeroPoseSheet[GripPlane].XfmToMC;
				double dy1 = (mDefaultGripPosition * xfm).Y;
				double dy0 = (mGripPosition * xfm).Y;
				return (float)(dy1 - dy0);
			}
		}

		public float GripRetractBeforeLift
		{
			get
			{
				GetGaugingData(out double partShift, out _, out _);
				double dm = mOps[0].GripperPos.Y;
				double uy = mTech.LowerJawYMin;
				return (float)Math.Max(mGripRetractBeforeLift, (dm - uy + partShift + 10).Round(0));
			}
			set => mGripRetractBeforeLift = value;
		}

		public FZCode.EGrip GripType
		{
			get => mGripType;
			set
			{
				if (mGripType == value) return;

				// It has a meaning above and beyond the state of the "Rotor" setting.
				bool doDirty = (mGripType == FZCode.EGrip.Rotor) != (value == FZCode.EGrip.Rotor);

				mGripType = value;
				_gripperPartCrash = null;

				// Suction check no longer valid.
				mFlags &= ~EFlags.SuctionChecked;

				mOps.ForEach(a => a.Dirty(EFStatus.GripperCrash | EFStatus.GripLJCrash | EFStatus.GripUJCrash |
				                          EFStatus.GripENWCrash | EFStatus.NoGripper | EFStatus.WeakGripper |
				                          EFStatus.GripperOverrun | EFStatus.StepList));

				if (mTech.Ops != null)
				{
					if (doDirty)
					{
						// If degrading to non-rotor, delete a bunch of Y values.
						if (value != FZCode.EGrip.Rotor)
						{
							ResetGripPosition(Point3.Nil, false);
							if (DoRecenter) ResetGripForRecenter();
						}

						// Reset pre-bends.
						bool exists = mOps.Any(a => a.IsPreBend);
						if (exists)
						{
							IEnumerable<FoldOp> ops = mOps.Where(a => a.IsPostBend);

							ops.ForEach(a => a.ResetManualSteps());

							FX.Out(EOut.Error, 8004, ops.Select(a => a.SeqNo + 1).ToCSV(",", "'")
							                            .Replace(",", ", "));
						}

						mTech.Ops.ForEach(a => a.Dirty(EFStatus.PartPartCrash | EFStatus.UJawCrash |
						                               EFStatus.LJawCrash | EFStatus.BladeCrash | EFStatus.BGCrash |
						                               EFStatus.FGCrash | EFStatus.ENWCrash | EFStatus.ENWPlateCrash |
						                               EFStatus.ZBWBladeCrash | EFStatus.TableCrash |
						                               EFStatus.CFrameCrash | EFStatus.ZBWFrameCrash |
						                               EFStatus.ZBWGaugingCrash | EFStatus.HornCrash |
						                               EFStatus.ENWCrashOverbend | EFStatus.ENWPlateCrashOverbend |
						                               EFStatus.UJawCrashOverbend | EFStatus.LJawCrashOverbend |
						                               EFStatus.GripperCrash | EFStatus.GripLJCrash |
						                               EFStatus.GripUJCrash | EFStatus.GripENWCrash |
						                               EFStatus.RotorCrash | EFStatus.RFrameCrash | EFStatus.NoGripper |
						                               EFStatus.WeakGripper | EFStatus.GripperOverrun |
						                               EFStatus.StepList));
					}

					if (this == mTech.LastSection)
						mTech.Unloading?.Dirty(FUnloadInfo.EDirty.GripType);

					foreach (FRotateStage rotation in mTech.Rotations.Where(a => a.Prev == this || a.Next == this))
					{
						rotation.Dirty(FRotateStage.EDirty.GripType);
					}

					if (mTech.Sections.First() == this) mTech.DirtyPartLoad();
				}
			}
		}

		public Pline[] GripFloor
		{
			get
			{
				if (_gripFloor != null) return _gripFloor;

				PoseSheet ps = mOps.Final().OnePoseSheet;
				var horizontal = new List<Pline>();
				var vertical = new List<Pline>();
				DRange T_AXIS = new(-0.1, mTech.Thickness + 0.1);
				foreach (PoseSheet.Entry e in ps.Entries)
				{
					if (e.Ent is E3Plane plane)
					{
						Vector3 v = plane.ThickVector * e.XfmToMC;
						if (!v.AlignedTo(Vector3.ZAxis)) continue;
						if (!T_AXIS.Contains(e.Bound.ZSpan)) continue;
						Matrix3 xfm = plane.Xfm * e.XfmToMC;
						horizontal.Add((plane.TrueShape[0].DiscretizeP(1) * xfm).Close().EnsureCCW());
						vertical.AddRange(plane.TrueShape.Skip(1).Select(a => (a.DiscretizeP(1) * xfm).EnsureCCW()));
					}
					else if (e.Ent is E3Flex fe)
					{
						if (!e.FlexLie.IsZero()) continue;
						CoordSystem cs = fe.Socket * e.XfmToMC;
						if (!cs.VecZ.AlignedTo(Vector3.ZAxis)) continue;
						Matrix3 xfm = Matrix3.To(ref cs);
						horizontal.AddRange(
							fe.OuterTrims.Select(a => (a.DiscretizeP(1) * xfm).Close().EnsureCCW().QuickOffset(0.1)));
						continue;
					}
				}

				horizontal = Boolean.Union(horizontal); // Allow merging to take place.
				vertical = [.. horizontal, .. vertical];

				_gripFloor = vertical.Select(a => a.Freeze()).ToArray();

				return _gripFloor;
			}
		}

		public bool HoldWithRotor => mGripType == FZCode.EGrip.Rotor;

		public bool IsGrippable(Point2 pt, bool magnetic)
		{
			// The rendered floor depends on the pen width, 2 when magnetic and 25 otherwise, so a
			// change of mode forces a re-render.
			if (_gripFloorMagnetic != magnetic)
			{
				_gripFloorBMP = null; // Invalidate.
			}

			if (_gripFloorBMP == null)
			{
				Pline[] plines = GripFloor;
				Bound2 bound = plines.GetBound();

				// Bitmap width is rounded up to a multiple of 32 pixels so each mono row is whole
				// bytes. For example, 100.3 becomes 100, which rounds to 128 px and a stride of 16
				// bytes.
				int w = (((int)(bound.Width + 0.5) + 0x1F) / 32) * 32;
				int h = (int)(bound.Height + 0.5);

				_gripFloorOffset = new(-bound.XMin, -bound.YMin);

				var drawingVisual = new DrawingVisual();

				var pen = new System.Windows.Media.Pen { Brush = Brushes.White, Thickness = magnetic ? 2 : 25 };

				Geometry geo = plines.Select(a => a.Clone().Move(_gripFloorOffset)).ToList()
				                     .ToGeometry(FillRule.EvenOdd);
				using (DrawingContext dc = drawingVisual.RenderOpen())
				{
					// The floor is drawn as a white field with black filled geometry and a white
					// outline. The outline is the pen stroke, which shrinks the usable area by
					// half the pen width.
					dc.DrawRectangle(Brushes.White, null, new(0, 0, w, h));
					dc.DrawGeometry(Brushes.Black, null, geo);
					dc.DrawGeometry(null, pen, geo);
				}

				byte[] bmpBytes = drawingVisual.ToMonoBitmap(w, h, false);

				_gripFloorBMP = new Figure(Figure.EFmt.gray, bmpBytes, w, h, w / 8);

				_gripFloorMagnetic = magnetic;
			}

			// Points are shifted into bitmap space by the same offset used for drawing, then
			// rounded to the nearest pixel.
			int x = (int)(pt.X + _gripFloorOffset.X + 0.5);
			int y = (int)(pt.Y + _gripFloorOffset.Y + 0.5);
			return _gripFloorBMP.IsOnMono(x, y);
		}

		public EFGripper GripperKind
		{
			get
			{
				if (mGripperKind == EFGripper.None) mGripperKind = mTech.ComputeGripperKind();
				return mGripperKind;
			}
			set
			{
				if (mGripperKind == value) return;
				mGripperKind = value;
				_gripper = null;
				_gripperPartCrash = null;

				// Suction check no longer valid.
				mFlags &= ~EFlags.SuctionChecked;

				mOps.ForEach(a => a.Dirty(EFStatus.AllGrippers));

				if (mTech.Rotary) mTech.Loading.Dirty();
			}
		}

		public FGripper Gripper
		{
			get
			{
				_gripper ??= mTech.FMachine.Grippers.FirstOrDefault(a => a.Kind == GripperKind)
				             ?? mTech.FMachine.Grippers.FirstOrDefault()
				             ?? FGripper.ByKind(EFGripper.LongTBF);

				return _gripper;
			}
		}

		public double SectionPushIn
		{
			get
			{
				if (!double.IsNaN(_sectionPushIn)) return _sectionPushIn;

				FoldOp lastOp = Ops.Last();
				FoldStep foldStep = lastOp[EFPhase.Fold];

				// Can't do anything.
				if (foldStep == null)
				{
					_sectionPushIn = 0;
					return _sectionPushIn;
				}

				// Computed by difference.
				double dy0 = foldStep.GripperPos(1).Y;
				double dy1 = Ops.Cartesian(sSPIPhases, (o, p) => o[p]).NonNull().MaxOrDefault(s => s.GripperPos(1).Y);
				foreach (FoldOp op in Ops)
				{
					//Compute towards full required push in.
					FoldStep bladeAvoid = op[EFPhase.PartBladeAvoid];
					if (bladeAvoid != null)
					{
						dy1 = Math.Max(dy1, bladeAvoid.GripperPos(0.5).Y);
					}
				}

				//Compute towards full required push in.
				FoldStep grip = lastOp[EFPhase.GripperGrip];
				if (grip != null)
				{
					dy1 = Math.Max(dy1, grip.GripperPos(0).Y);
				}

				_sectionPushIn = dy1 - dy0;
				return _sectionPushIn;
			}
		}

		public bool WarnWeakGrip
		{
			get
			{
				if (GripType == FZCode.EGrip.Rotor) return false;
				CheckSuction();
				return Get(EFlags.WeakGrip);
			}
			set => Set(FoldSection.EFlags.WeakGrip, value);
		}

		#endregion


		#region "Derived Properties"

		public void CheckSuction()
		{
			// The check runs once until something clears SuctionChecked. Grip position, grip type,
			// gripper kind, grip plane and CenterX changes all clear it.
			if ((mFlags & EFlags.SuctionChecked) != 0) return;
			mFlags |= EFlags.SuctionChecked;

			if (GripType != FZCode.EGrip.Bottom) return;

			// Only bottom grips are judged here. For other grip types the earlier NoGripper and
			// WeakGrip bits stay as they are.
			mFlags &= ~(EFlags.NoGripper | EFlags.WeakGrip);

			// Determine if the gripper has suction.  We're going to divide the suction
			// cups up into 3 sections: left, middle, and right...
			Pline[] sucPlines = Gripper.SuctionT;
			if (sucPlines.IsBlank()) return;

			// Get a list of reference points from each cup.
			List<Point2> sucRefs = sucPlines.Select(a => (Point2)a.Bound.Midpoint).ToList();

			var ps = mOps.Final().OnePoseSheet;
			var gLoc = GripPosition * ps[GripPlane].XfmToMC;

			float tableShift = FTech.TableShift;

			Pline[] plates = GripFloor;
			var plateBound = plates.GetBound();

			var magnetic = Gripper.IsMagnet;

			// Test each reference point over all possible plate
			// positions to determine whether or not there is coverage.
			int numPartial = 0, numFull = 0;
			// Samples six table offsets on each side of the grip: dy = (yy - 1) * 187 + 86, so 86,
			// 273, 460, 647, 834, 1021 mm, plus 20 on rotary machines. Together with ss that makes
			// twelve plate positions.
			for (int yy = 1; yy <= 6; yy++)
			{
				for (int ss = -1; ss <= 1; ss += 2)
				{
					// For Y axis only, we want ROTARY to assume a bigger part is loaded.
					// This isn't any sort of bug fix -- this is primarily for UI purposes as
					// it's pretty obvious some blanks would be grabbed when doing the shortest
					// of positive rotorY positions.
					double dy = (yy - 1) * 187 + 86;
					if (FTech.Rotary) dy += 20;

					Vector2 shift = Geo.V2(ss * dy + tableShift, gLoc.Y - Gripper.FrontY);
					int count = sucRefs.Count(a => IsGrippable(a + shift, magnetic));

					int numFullCount, numPartialCount;
					if (!magnetic)
					{
						numFullCount = 3;
						numPartialCount = 1;
					}
					else
					{
						numFullCount = 6;
						numPartialCount = 3;
					}

					// Non-magnetic grippers count as full with 3 covered cups and partial with 1.
					// Magnetic grippers need 6 and 3.
					if (count >= numFullCount) numFull++;
					else if (count >= numPartialCount) numPartial++;
				}
			}

			// Wide grip floors (over 300 mm) need two good positions before the grip counts as not
			// weak.
			int centerReq = 1;
			if (plateBound.Width > 300) centerReq = 2;

			// NoGripper is set when no position has full coverage and too few have partial
			// coverage. WeakGrip is set when full coverage exists but at fewer positions than
			// required.
			if (numFull == 0 && numPartial < centerReq)
			{
				mFlags |= EFlags.NoGripper;
			}
			else if (numFull < centerReq)
			{
				mFlags |= EFlags.WeakGrip;
			}

			// This should really be based upon some kind of normal load alignment?
			if (GripType != FZCode.EGrip.Front && Gripper.IsVacuum)
			{
				// How far we raised the gripper vs the plates.
				float yPlates = GripFloor.Bound().YMin;
				double yGrip = Math.Abs(yPlates - gLoc.Y);

				// Vacuum grips closer than 32 mm to the lowest plate edge are errors, and those
				// under 37 mm are warnings.
				if (yGrip < 32)
				{
					mFlags |= EFlags.NoGripper;
				}
				else if (yGrip < 37)
				{
					mFlags |= EFlags.WeakGrip;
				}
			}
		}

		public void ResetGripPosition() => ResetGripPosition(Point3.Nil);

		public void ResetGripPosition(Point3 force, bool dontAdjust = false)
		{
			FoldOp fnOp = mOps.Last();

			var data = new List<GripData>();
			var accum = Bound2.Empty;

			// We must only consider parts with at least one flange end coincident with the lowest flange end...
			// Presumably we must also only consider vertical and horizontal flange end parts...
			var parallelPlanes = mOps.SelectMany(a => a.Flexes).SelectMany(a => a.ParallelEnts).OfType<E3Plane>()
			                         .ToHashSet();

			PoseSheet ps = fnOp.OnePoseSheet;
			foreach (PoseSheet.Entry e in ps.Entries)
			{
				if (e.Ent is E3Plane plane && parallelPlanes.Contains(plane))
				{
					Bound3 bound = e.Bound;

					// Only planes reaching below Y -35 are considered grip candidates.
					if (bound.YMin > -35) continue;

					Vector3 norm = (plane.ThickVector * e.XfmToMC).Normalized();
					var b = new Bound2(bound.YMin, bound.ZMin, bound.YMax, bound.ZMax);
					accum.Union(b);

					if (MiscExtensions1.EQ(Math.Abs(norm.Z), 1)) // Horizontal.
						data.Add(new GripData(plane, b, false));
					else if (MiscExtensions1.EQ(Math.Abs(norm.Y), 1)) // Vertical.
						data.Add(new GripData(plane, b, true));
				}

				if (e.Ent is E3Flex flex)
				{
					Bound3 bound = e.Bound;
					var b = new Bound2(bound.YMin, bound.ZMin, bound.YMax, bound.ZMax);

					if (!e.FlexLie.IsZero())
					{
						accum.Union(b);
					}
					else
					{
						bound = e.Mesh.GetBound(e.XfmToMC);
						b = new Bound2(bound.YMin, bound.ZMin, bound.YMax, bound.ZMax);
						accum.Union(b);

						double z = bound.ZMax - bound.ZMin;
						// Unbent flexes exactly one thickness deep count as flat grip areas.
						if (MiscExtensions1.EQ(z, mTech.Thickness, 0.01)) data.Add(new GripData(flex, b, false));
					}
				}
			}

			// Merges adjacent bounds of the same orientation until a full pass removes nothing.
			// Each merge nulls the absorbed entry, and RemoveIf returning false ends the loop.
			while (true)
			{
				for (int i = data.Count - 1; i >= 0; i--)
				{
					for (int j = i - 1; j >= 0; j--)
					{
						if (data[i] != null && data[j] != null && data[i].Vertical == data[j].Vertical)
						{
							Bound2 bound = data[i].Bound.MergeAdjacent(data[j].Bound, 0.1);
							if (!bound.IsEmpty)
							{
								data[i].Bound = bound;
								data[j] = null;
							}
						}
					}
				}

				if (!data.RemoveIf(a => a == null)) break;
			}

			Point3 p3 = Point3.Nil;
			Point2 pt = force.IsNil ? Point2.Nil : Geo.P2(force.Y, force.Z);

			// Default overturn gripping setting.
			float rlift = 40;

			// Will receive a good estimate of how much the gripper overlaps the part (+Z pulloff) for this setup.
			double lip = 10;

			FoldMachine fm = mTech.FMachine;
			FoldMachine.FMCGripData gd = fm.Grip;

			switch (GripType)
			{
				case FZCode.EGrip.Horizontal:
					p3 = ResetGripHorizontal(accum, data);
					rlift = 20;
					break;

				case FZCode.EGrip.Vertical:
					p3 = ResetGripVertical(accum, data);
					rlift = 20;
					break;

				case FZCode.EGrip.Rotor:
				case FZCode.EGrip.Std:
					(p3, lip) = ResetGripTop(data, pt);
					break;

				case FZCode.EGrip.Front:
					(p3, lip) = ResetGripFront(data, pt);

					double xmn = data.Count > 0 ? data.Min(a => a.Bound.XMin) : 0;
					rlift = (float)(p3.Y - xmn + 6).Round(0);
					if (p3.Y > gd.YMaxNoLift)
					{
						p3.Z = Math.Max(p3.Z, gd.Height + 1);
						rlift = Math.Max(rlift, (float)(p3.Y - gd.YMaxNoLift + 10));
					}

					if (float.IsNaN(rlift)) rlift = 40;
					break;

				case FZCode.EGrip.Bottom:
					(p3, lip) = ResetGripBottom(data, pt);

					rlift = (float)(p3.Y - (data.Count > 0 ? data.Min(a => a.Bound.XMin) : 0) + 10).Round(0);
					if (float.IsNaN(rlift)) rlift = 40;

					if (dontAdjust && !force.IsNil)
					{
						// Preserves the default gripping coordinate... 
						// Used for checking whether gauging is affected.
						p3 = force;
					}

					break;
			}

			// Not possible to grip such a part for this rotor setup (can't override, even by mods, etc...)
			if (p3.IsNil || lip < Gripper.MinOverlap)
			{
				ErrNoGrip = true;
				WarnWeakGrip = false;
			}
			else if (lip < Gripper.IdealOverlap)
			{
				ErrNoGrip = false;
				WarnWeakGrip = true;
			}
			else
			{
				// Typical state which yields consistent performance.
				// No need for any additional warning or manual descriptor.
				ErrNoGrip = WarnWeakGrip = false;
			}

			if (p3.IsNil) // We will take the grip plane bottom...
			{
				// Without a grip point, the gripper is placed 10 mm below the lowest part Y.
				p3 = Geo.P3(0, accum.XMin - 10, 0);
			}

			GripRetractBeforeLift = rlift;

			// The first forced grip records the previous position as the default, and
			// GripperModulate is measured from it.
			if (!force.IsNil && mDefaultGripPosition.IsNil) mDefaultGripPosition = GripPosition;
			GripPosition = p3 * fnOp.ZeroPoseSheet[GripPlane].XfmToMC.GetInverse();
		}

		public void ResetGripForRecenter()
		{
			FoldOp firstOp = Ops.First();
			if (firstOp.GripperPos.Y + mTech.FMachine.BGCenteringYShift > mTech.LowerJawYMin)
			{
				Matrix3 mtx = firstOp.OnePoseSheet[GripPlane].XfmToMC;
				Point3 backNew = GripPosition * mtx;
				backNew.Y -= mTech.FMachine.BGCenteringYShift;
				GripPosition = backNew * mtx.GetInverse();
			}
		}

		double GetGripperYMax(DRange zspan, double ymaxSeed)
		{
			FoldMachine fm = mTech.FMachine;

			double ymax = Math.Min(ymaxSeed, fm.Grip.YStroke.Max + Gripper.FrontY);

			if (zspan.Min < -0.01)
			{
				ymax = Math.Min(ymax, mTech.LowerJawYMin);
			}

			if (zspan.Max > mTech.Thickness + 0.01)
			{
				if (mOps.Any(a => a.UsesENWTool)) ymax = Math.Min(ymax, -mTech.ENWTool.YFootprint - 2);
				if (mOps.Any(a => !a.UsesENWTool)) ymax = Math.Min(ymax, -fm.JawYDepth - 2);
			}

			return ymax;
		}

		void RemoveColliding(List<Tuple<Point2, double>> tuples, List<GripData> data)
		{
			FoldMachine fm = mTech.FMachine;

			// We don't need per-op checks?  Just the following ASSUMPTIONS?
			//	1)	The gripper doesn't poke past the edge of the part,
			//	2)	so it refuses to crash into anything (e.g., ENW Tool or wedge) as it withdraws?
			for (int ti = tuples.Count - 1; ti >= 0; ti--)
			{
				Point2 tval = tuples[ti].Item1;
				// The rectangle behind each candidate, one gripper high and 300 mm back, must be
				// free of part.
				var tbound = new Bound2(
					tval.X - 0.1,
					tval.Y - fm.Grip.Height + 0.1,
					tval.X - 300,
					tval.Y - 0.1);

				if (data.Any(a => a.Bound.Intersects(tbound))) tuples.RemoveAt(ti);
			}
		}

		Tuple<Point3, double> ResetGripFront(List<GripData> data, Point2 force)
		{
			FoldMachine.FMCGripData gd = mTech.FMachine.Grip;

			// e.g., values [-618,725], [-618,730], [-618,735]
			var tuples = new List<Tuple<Point2, double>>();
			foreach (GripData data0 in data)
			{
				if (!data0.Vertical) continue;

				for (var i = 0; i <= 2; i++)
				{
					Point2 t0 = Geo.P2(data0.Bound.XMin, data0.Bound.YMax);

					switch (i)
					{
						case 1:
							t0 = t0.WithY(data0.Bound.Midpoint.Y + gd.Height / 2);
							break;

						case 2:
							t0 = t0.WithY(data0.Bound.YMin + gd.Height);
							break;
					}

					if (!force.IsNil)
					{
						if (!MiscExtensions1.EQ(t0.X, force.X, 0.01)) continue;
						t0 = t0.WithY(force.Y);
					}

					var fspan = new DRange(data0.Bound.YMin, data0.Bound.YMax) *
					            new DRange(t0.Y - gd.Height,
						            t0.Y); // Intersection (min len is 0).

					double emin = fspan.IsEmpty ? 0 : fspan.Length;

					tuples.Add(Tuple.Create(t0, emin.Round(0)));
				}
			}

			if (force.IsNil)
			{
				RemoveColliding(tuples, data);
			}

			if (tuples.Count == 0)
			{
				return Tuple.Create(Point3.Nil, 0.0);
			}

			Tuple<Point2, double> data1 =
				tuples.OrderBy(a => -a.Item2)
				      .ThenBy(a => a.Item1.Y)
				      .First();

			// Port Construction assumes 5mm lip for smallest setup applications.
			return Tuple.Create(Geo.P3(0, data1.Item1.X, data1.Item1.Y), data1.Item2 + 5.0);
		}

		Tuple<Point3, double> ResetGripBottom(List<GripData> data, Point2 force)
		{
			FoldMachine.FMCGripData gd = mTech.FMachine.Grip;

			// e.g., values [-618,725], [-618,730], [-618,735]
			var tuples = new List<Tuple<Point2, double>>();
			foreach (GripData data0 in data)
			{
				if (data0.Vertical) continue;


				double y = GetGripperYMax(new(data0.Bound.YMax, data0.Bound.YMax + gd.Height), data0.Bound.XMax);

				// Sanity.
				y = Math.Min(y, data0.Bound.XMin + 35);

				Point2 t0 = Geo.P2(y, data0.Bound.YMax + gd.Height);

				if (!force.IsNil)
				{
					if (!MiscExtensions1.EQ(t0.Y, force.Y, 0.01)) continue;
					t0 = t0.WithX(force.X);
				}

				tuples.Add(Tuple.Create(t0, t0.X - data0.Bound.XMin));
			}

			if (force.IsNil)
			{
				RemoveColliding(tuples, data);
			}

			if (tuples.Count == 0)
			{
				return Tuple.Create(Point3.Nil, 0.0);
			}

			Tuple<Point2, double> data1 = tuples.MaxBy(a => a.Item2);
			double sips = force.IsNil ? SectionPushIn : 0;
			return Tuple.Create(Geo.P3(0, data1.Item1.X - sips, data1.Item1.Y), data1.Item2 - sips);
		}

		Tuple<Point3, double> ResetGripTop(List<GripData> data, Point2 force)
		{
			FoldMachine.FMCGripData gd = mTech.FMachine.Grip;

			// e.g., values [-618,725], [-618,730], [-618,735]
			var tuples = new List<Tuple<Point2, double>>();
			foreach (GripData data0 in data)
			{
				if (data0.Vertical) continue;

				double yMax = GetGripperYMax(new(data0.Bound.YMin - gd.Height, data0.Bound.YMin), data0.Bound.XMax);

				Point2 t0 = Geo.P2(yMax, data0.Bound.YMin);

				if (!force.IsNil)
				{
					if (!MiscExtensions1.EQ(t0.Y, force.Y, 0.01)) continue;
					t0 = t0.WithX(force.X);
				}

				tuples.Add(Tuple.Create(t0, t0.X - data0.Bound.XMin));
			}

			if (force.IsNil)
			{
				RemoveColliding(tuples, data);
			}

			if (tuples.Count == 0)
			{
				return Tuple.Create(Point3.Nil, 0.0);
			}

			Tuple<Point2, double> data1 = tuples.MaxBy(a => a.Item2);
			double sips = force.IsNil ? SectionPushIn : 0;
			double x = data1.Item1.X - sips;
			double y = data1.Item1.Y;

			// This is WAY TOO CAREFUL and will move any top indexed setup lower to the minimal speed GS2 pickup location...
			// We'll use 10mm below the lowest jaw opening in the first op (the first op is good to use because it disregards stopping position optimization from GS2)
			if (y.IsZero() && mTech.FMachine.HasCTypeRotor)
			{
				double yes = 0;
				if (mOps.Count > 1)
				{
					Point3 ls0 = GripPlane.HandleCS.Org * mOps[0].ZeroPoseSheet[GripPlane].XfmToMC;

					Point3 lsN = GripPlane.HandleCS.Org;
					IList<FoldOp> ops = mOps;
					yes = (lsN * ops[ops.Count - 1].ZeroPoseSheet[GripPlane].XfmToMC).Y - ls0.Y;
				}

				x = Math.Min(x, mTech.LowerJawYMin - DYPushIn + yes);
			}

			return Tuple.Create(Geo.P3(0, x, y), data1.Item2);
		}

		Point3 ResetGripHorizontal(Bound2 bound, List<GripData> data)
		{
			foreach (GripData data0 in data)
			{
				if (data0.Vertical) continue;
				if (!MiscExtensions1.EQ(data0.Bound.XMin, bound.XMin, 0.1)) continue;
				FGripper g = Gripper;
				return Geo.P3(
					0,
					data0.Bound.XMin + g.FrontY - g.GripPoint.X,
					data0.Bound.YMin - g.GripPoint.Y);
			}

			return Point3.Nil;
		}

		Point3 ResetGripVertical(Bound2 bound, List<GripData> data)
		{
			foreach (GripData data0 in data)
			{
				if (!data0.Vertical) continue;
				if (!MiscExtensions1.EQ(data0.Bound.XMin, bound.XMin, 0.1)) continue;
				FGripper g = Gripper;
				return Geo.P3(
					0,
					data0.Bound.XMin + g.FrontY - g.GripPoint.X,
					data0.Bound.YMax - g.GripPoint.Y);
			}

			return Point3.Nil;
		}

		#endregion

		#region "Backwards compatibility"
		[PostLoad]
		void PostLoader()
		{
			var ver = mTech.FXBuildNo;
			// Older files rebuild cached rotation values that are stored in a different way.
			if (ver < 216) _needsTwoRotations = -1;

			if (mCentering != null)
			{
				mCentering.Owner = this;
				if (ver < 296) mCentering.RotorY = double.NaN;
				if (mTech.FMachine != null)
				{
					// This could have been broken by DoRecenter getting true...
					if (IsBGMIssing) DoRecenter = false;
				}

				if (ver < 335) mCentering.Theta = double.NaN;
			}

			if (ver < 416) mFlags &= ~EFlags.UsePusherChecked;
		}
		#endregion


		#region "INotifyPropChanged"

		public void PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
		{
			BA.PWatch(ref mPCHandler, handler, file, line);
		}

		public void PUnwatch(PropChangedHandler handler)
		{
			BA.PUnwatch(ref mPCHandler, handler);
		}

		public void PFire(EProp prop)
		{
			mPCHandler.Fire(this, prop);
		}

		#endregion
	}
}
