/*
 * Lays out how parts are placed in a cell's deposits: the count per axis, the spacing between
 * placements, the offset of the stack, the weave rows and the order parts are visited in. Most
 * derived values (pitch, quantity, touching pitch, stack shift, weave count, XY gap, stability)
 * are computed on first read and cached, with a zero or Nil field meaning "recompute". Setters
 * clear the caches that depend on them and then call Update, which marks deposits dirty and fires
 * a Qty change unless _pauseUpdates is set. Enum walks the resulting grid and yields one Item per
 * placement. BuildDeposits turns each part into a deposit, and InitFrom rebuilds the plan from a
 * lattice and the cell's existing deposits.
 */
using System.Collections;
using System.Linq;
namespace Flux;

// ReSharper disable once CheckNamespace
public partial class BDepositPlan
{
	readonly BCellTech mCell;
	/// <summary>
	/// _oldPattern holds the pattern from before the last Pattern assignment, and PostLoad syncs
	/// it.
	/// </summary>
	EBDeposit mPattern; EBDeposit _oldPattern;

	/// <summary>
	/// Parts in placement order: index 0 is the first part and index 1 the second for two-part
	/// patterns.
	/// </summary>
	readonly List<Part> mParts = [ ];
	/// <summary>
	/// Zero means unset; the Qty getter then fills it from ComputeQty.
	/// </summary>
	NPoint3 mQty;
	/// <summary>
	/// Zero makes WeaveN recompute from the first part's bound.
	/// </summary>
	int mWeaveN;
	/// <summary>
	/// The plan uses ByPile, Stable and StableChecked. Part uses the same enum in its own field for
	/// its other bits.
	/// </summary>
	[Flags]
	enum EFlags
	{
		Separator = 1 << 0,
		Trajectory = 1 << 1,
		ByPile = 1 << 2,
		YFirst = 1 << 3,
		UseRegrip = 1 << 4,
		Stable = 1 << 5,
		StableChecked = 1 << 6,
		FreezeRest = 1 << 7,
	}
	EFlags mFlags;

	/// <summary>
	/// Zero, Nil or zero values in these fields make the matching getter recompute them.
	/// </summary>
	Vector3 mPitch = Vector3.Zero;
	Vector2 mStackShift = Vector2.Nil;
	Vector3 mVTouch = Vector3.Zero;
	double mWeaveGap = 50;
	Vector2 mXYGap = Vector2.Nil;
	/// <summary>
	/// When set, Update does nothing and ResetDropAndRest leaves part caches alone. Part.AutoPitch
	/// sets it while it searches.
	/// </summary>
	bool _pauseUpdates;

	// Constructors
	[Used]
	private BDepositPlan() { } // Required by XML deserializer
	public BDepositPlan(BCellTech cell)
	{
		mCell = cell;
		if (IsCell7000)
			mPattern = EBDeposit.Basket;
	}

	/// <summary>
	/// Objects saved before version 4 that use a separator get a zeroed pitch, so the getter
	/// rebuilds it with the separator drop height.
	/// </summary>
	[PostLoad] void PostLoad()
	{
		_oldPattern = mPattern;
		if (AuType.ObjVersion < 4 && UsesSeparator)
			mPitch = Vector3.Zero; // Force new logic of deposit pitch when using separator.
	}

	// Properties
	public bool ByPile
	{
		get => Get(EFlags.ByPile);
		set { if(Set(EFlags.ByPile, value)) Update(); }
	}
	bool ByLayer => !ByPile;

	/// <summary>
	/// For example, Qty 3×2×4 with WeaveN 1 and Batch 1 gives 24 parts for the deposit.
	/// </summary>
	public int CParts(int deposit) => Qty.X * Qty.Y * Qty.Z * WeaveN * Parts[deposit].Batch;

	public int CPartsPerLayer(int deposit) => Qty.X * Qty.Y * WeaveN * Parts[deposit].Batch;

	/// <summary>
	/// Two-part patterns double the count, and alternating batch uses the sum of batches. For
	/// example, Qty 2×2×3 with batches 2 and 3 gives 12·5 = 60.
	/// </summary>
	public int CTotalParts =>
		Qty.X * Qty.Y * Qty.Z * WeaveN *
		(TwoParts ?
			IsAlternatingBatch ?
				Parts.Sum(a => a.Batch) :
				2
			: 1);

	public Part? FirstPart => Parts.SafeGet(0);

	public Polyhedron Hull => mCell.Tech.Model.ConvexHull;

	public bool IsAlternating => mPattern == EBDeposit.Alternating;
	public bool IsBasket => Pattern == EBDeposit.Basket;
	public bool IsConveyor => Pattern == EBDeposit.Conveyor;
	public bool IsInclined => Pattern is EBDeposit.Inclined or EBDeposit.InclinedPair;
	public bool IsInclinedPair => Pattern == EBDeposit.InclinedPair;
	public bool IsManual => Pattern == EBDeposit.Manual;
	public bool IsSimple => Pattern == EBDeposit.Simple;
	public bool IsWeave => Pattern == EBDeposit.Weave;
	public bool IsAlternatingBatch => mPattern == EBDeposit.AlternatingBatch;
	public bool IsCell7000 => mCell.Tech.BMachine.IsCell7000;
	public bool NeedsRegrips => Parts.Exists(a => a.UseRegrip);
	public List<Part> Parts => mParts;

	/// <summary>
	/// Changing the pattern clears the stack shift for some patterns and reinitialises the deposit
	/// expert.
	/// </summary>
	public EBDeposit Pattern
	{
		get => mPattern;
		set
		{
			// This is assigned before the comparison, so setting the same value makes OldPattern
			// equal the current pattern.
			_oldPattern = mPattern;
			// Nothing further happens if the value is unchanged or the cell has no deposits yet.
			if (!BA.Set(ref mPattern, value) || !mCell.Deposits.Any()) return;
			// Leaving Conveyor also clears the shift, because the conveyor shift is pattern
			// specific.
			if (IsBasket || IsConveyor || IsInclined || _oldPattern == EBDeposit.Conveyor)
				mStackShift = Vector2.Nil;

			mCell.DepositExpert.Initialize(false);
		}
	}

	public EBDeposit OldPattern => _oldPattern;

	public Vector3 Pitch
	{
		get
		{
			// For a basket, the fixed 1160×760 area is split into Qty+1 intervals. For example,
			// Qty.X 2 gives 1160/3 before RoundN.
			if (mPitch.IsZero)
			{
				if (IsBasket)
				{
					var fsz = new Size2(1160, 760);
					var x = (fsz.X / (Qty.X + 1)).RoundN();
					var y = (fsz.Y / (Qty.Y + 1)).RoundN();
					mPitch = new(x, y, VTouch.Z);
				}
				else
				{
					// Otherwise each axis is the touching pitch plus the gap, rounded to 0.1. For
					// example, touch 300 and gap 50 give 350.
					var v = VTouch;
					mPitch = new(Math.Round(v.X + XYGap.X, 1), Math.Round(v.Y + XYGap.Y, 1), v.Z);
					if (UsesSeparator)
						mPitch.Z = mCell.DepositExpert.DropPart2OnSeparator(FirstPart, mCell.Deposits.SafeGet(0));

					// Manual stacks of more than one layer get a Z pitch of at least the Z span of
					// all parts' rest bounds combined.
					if (IsManual&& Qty.Z > 1) // Be gentle and don't let other parts hit us
					{
						var bFootprint = Bound3.Empty;
						foreach (var a in Parts)
							bFootprint.Union(new Collider(mCell.Tech.Model.FoldedMeshCollider,
								Matrix3.To(a.RestCS)).GetBound());

						mPitch.Z = Math.Max(mPitch.Z, bFootprint.ZSpan.Length);
					}
				}
			}

			return mPitch;
		}
	}

	public NPoint3 Qty
	{
		get
		{
			if (mQty.IsZero)
			{
				// With no parts the default 1×1×1 is not cached, so a later read after parts are
				// added computes it.
				if (mParts.None()) return new(1, 1, 1);
				mQty = ComputeQty();
			}

			return mQty;
		}
		set
		{
			// The pitch depends on the count for manual Z and for baskets, so it is cleared before
			// the new value is stored.
			if (mQty.EQ(value)) return;
			// Setting Z is a special case for manual deposits, otherwise we want a surface deposit so we shove gap between the parts
			if (IsManual && value.Z != mQty.Z) mPitch = Vector3.Zero;

			if (IsBasket) mPitch = Vector3.Zero; // Could be larger for bigger pallets

			mQty = value;
			Update();
		}
	}

	public Part? SecondPart
	{
		get => Parts.SafeGet(1);
		set
		{
			// A part is added only when exactly one exists and removed only when exactly two
			// exist. The pattern and caches are reset either way.
			if (value != null && mParts.Count == 1) mParts.Add(value);
			if (value == null && mParts.Count == 2) mParts.RemoveAt(1);
			mPattern = value == null ? mPattern = EBDeposit.Simple : mPattern = EBDeposit.Alternating;
			StableChecked = false;
			mVTouch = Vector3.Zero;
		}
	}

	public Vector2 StackShift
	{
		get
		{
			if (mStackShift.IsNil) mStackShift = ComputeStackShift();
			return mStackShift;
		}
		set
		{
			if (mStackShift.EQ(value)) return;
			mStackShift = value;
			// A frozen first part rests at a position that depends on the stack shift, so its drop
			// and rest poses must be rebuilt.
			if (FirstPart.FreezeRest) ResetDropAndRest();
			else Update();
		}
	}

	public bool Stable
	{
		get
		{
			// The result is computed once and stays until StableChecked is cleared. The setter
			// always marks the value as checked.
			if (!StableChecked) Stable = ComputeStability();
			return Get(EFlags.Stable);
		}
		set
		{
			Set(EFlags.Stable, value);
			Set(EFlags.StableChecked, true);
		}
	}

	public bool TwoParts => Pattern.TwoParts();
	public bool UsesSeparator => Parts.Any(a => a.Separator);

	public Vector3 VTouch
	{
		get
		{
			if (mVTouch.IsZero) mVTouch = mCell.DepositExpert.ComputeTouchingPitch();
			return mVTouch;
		}
	}

	public int WeaveN
	{
		get
		{
			// Only the Weave pattern has more than one row.
			if (!IsWeave) return 1;
			if (mWeaveN == 0)
			{
				if (FirstPart == null) return 1;

				(float x, float y, _) = FirstPart.UnitBound.Size;
				// For example, x=200, y=900 and gap 50 give 950/250 = 3.8, which truncates to 3.
				// The result is clamped to 2..9.
				BA.Sort(ref x, ref y);
				var nWeaveN = (int)((y + WeaveGap) / (x + WeaveGap));
				mWeaveN = nWeaveN.Clamp(2, 9);
			}

			return mWeaveN;
		}
		set => BA.Set(ref mWeaveN, value, WeaveChanged);
	}

	public double WeaveGap
	{
		get => mWeaveGap;
		set => BA.Set(ref mWeaveGap, value, WeaveChanged);
	}
	/// <summary>
	/// The weave count and gap move every placement, so pitch, touching pitch and all part poses
	/// are invalidated.
	/// </summary>
	void WeaveChanged()
	{
		mPitch = mVTouch = Vector3.Zero;
		mParts.ForEach(a => a.ResetDropAndRest(false));
		Update();
	}
	public void ResetPitch()
	{
		mPitch = Vector3.Zero;
		Update();
	}

	public Vector2 XYGap
	{
		get
		{
			// The default gap is 50 on both axes, except that inclined deposits get 0 in Y.
			if (mXYGap.IsNil) mXYGap = new(50, IsInclined ? 0 : 50);
			return mXYGap;
		}
		set
		{
			if (mXYGap.EQ(value)) return;
			mXYGap = value;
			mPitch = Vector3.Zero; // Because it is strongly correlated
			Update();
		}
	}

	/// <summary>
	/// Replaces the cell's deposits with one per part. MakeDeposit offsets each by GetShift0 for
	/// its start corner.
	/// </summary>
	internal void BuildDeposits()
	{
		var bc = Shelf;
		mCell.Deposits.Clear();
		mCell.Deposits.AddRange(Parts.Select(a => a.MakeDeposit()));
	}

	/// <summary>
	/// One placement yielded by Enum: running index, part index, ordinal within that part, grid
	/// cell, weave index, world offset, and corner and end-of-layer flags.
	/// </summary>
	public class Item(
		int overall,
		int deposit,
		int specific,
		NPoint3 matrix,
		NPoint2 weave,
		Vector3 shift,
		bool corner,
		bool lastInLayer)
	{
		public readonly Vector3 Shift = shift;
		public readonly NPoint3 Matrix = matrix;
		public readonly NPoint2 NWeave = weave;
		public readonly short NOverall = (short)overall;
		public readonly short NDeposit = (short)deposit;
		public readonly short NSpecific = (short)specific;
		public readonly bool Corner = corner;
		public readonly bool LastInLayer = lastInLayer;

		public override string ToString()
		{
			var st = $"D{NDeposit}.{NSpecific} ~ {NOverall} | {Matrix}";
			if (Corner) st += " | Corner";
			return st;
		}
	}

	/// <summary>
	/// Works like an odometer. Weave and batch steps come first. By pile, slices advance before XY;
	/// by layer, XY advances before slices.
	/// </summary>
	public IEnumerable<Item> Enum()
	{
		if (Parts.Count == 0) yield break;

		// This holds the last index per axis. For example, Qty 3×2×4 with two parts gives (2,1,7),
		// which is 8 slices alternating between the parts.
		var qty = new NPoint3(Qty.X - 1, Qty.Y - 1, (IsManual ? Parts.Count * Qty.Z : Qty.Z * (TwoParts ? 2 : 1)) - 1);
		int x = 0, y = 0;

		int slice = 0, w = 0;
		var W = WeaveN - 1;
		// B1 and B2 are the last batch index of each part; b1 and b2 count items within the
		// current batch.
		var B1 = 0; var B2 = 0; var b1 = 0; var b2 = 0;
		if (IsAlternatingBatch)
		{
			var B1s = Parts[0].Batch - 1;
			var B2s = Parts[1].Batch - 1;
			B2 = B2s;
			B1 = B1s;
		}

		// One weave step is the part's Y size plus the gap.
		var wsz = FirstPart.UnitBound.Size.Y + WeaveGap;

		int nOverall = 0; var ords = new int[Parts.Count];

		while (true)
		{
			// With two parts, even slices hold part 0 and odd slices hold part 1, and both share
			// layer slice/2.
			var iSlice = TwoParts ? slice / 2 : slice;
			var iPart = TwoParts ? slice & 1 : 0;
			// The combined stagger is multiplied by the layer index below, so each layer drifts by
			// it.
			var vPartMeta = Parts[0].Stagger;
			if (IsAlternating || IsAlternatingBatch) vPartMeta += Parts[1].Stagger;

			// Manual patterns cycle through every part within a layer.
			if (IsManual) {
				int nSlice = slice / Parts.Count;
				iPart = slice % Parts.Count;
				iSlice = nSlice;
			}
			// Part 0 weaves along Y and the other parts weave along X.
			var vWeave = new Vector3(iPart == 0 ? 0 : w * wsz, iPart == 0 ? w * wsz : 0, 0);
			Vector3 vIntra = default;

			// odd counts part 0 items below this one and even counts part 1 items. For example,
			// batches 2 and 3 (B1=1, B2=2) at layer 1 with part 0 and b1=1 give odd=2 and even=2.
			if (IsAlternatingBatch)
			{
				var firstPart = iPart == 0;
				var odd = iSlice * B1;
				var even = iSlice * B2;
				if (firstPart) { odd += b1; } else { odd += B1; even += b2; }
				var st = Parts[0].IntraStagger * odd + Parts[1].IntraStagger * even;
				vIntra = st.ToVector3();
				vIntra = new(vIntra.X, vIntra.Y, Parts[0].IntraPitch * odd + Parts[1].IntraPitch * even);
			}
			var vW = new NPoint2(iPart == 0 ? 0 : w, iPart == 0 ? w : 0);
			if (FlipWeaveX()) vWeave.X = -vWeave.X;
			if (FlipWeaveY()) vWeave.Y = -vWeave.Y;

			// On a tilted inclined pallet the offset is rotated about X by the floor tilt, with
			// the sign set by the shelf side.
			var v = new Vector3(x * Pitch.X, y * Pitch.Y, iSlice * Pitch.Z);
			if (IsInclined && mCell.Deposits.Count > 0
					&& mCell.Deposits[0].Shelf.Item is BPallet pallet && pallet.FloorTilt > 0.001)
				v *= Matrix3.Rotation(EAxis.X, FloatExtensions.D2R(pallet.FloorTilt)
						* (mCell.Deposits[0].Shelf.IsSouth ? 1 : -1));
			if (FlipX()) v.X = -v.X;
			if (FlipY()) v.Y = -v.Y;

			v = v + vWeave + vIntra + new Vector3(vPartMeta.X * iSlice, vPartMeta.Y * iSlice, 0);
			var ordSpec = ords[iPart]++;

			// A corner is at an extreme of x, y and layer.
			var isCorner = (x == 0 || x == qty.X) && (y == 0 || y == qty.Y) && (iSlice == 0 || iSlice == Qty.Z - 1);
			// Marks every CPartsPerLayer-th placement of the same part.
			var lastInLayer = (ordSpec + 1) % mCell.DPlan.CPartsPerLayer(iPart) == 0;
			yield return new(nOverall++, iPart, ordSpec, new(x, y, iSlice), vW, v, isCorner, lastInLayer);

			// AdvanceWeave goes first, so every weave row is emitted before the batch counter
			// moves.
			if (AdvanceWeave() || AdvanceBatch()) continue;
			if (ByPile || Pattern == EBDeposit.InclinedPair)
			{
				// By pile, the whole column is stacked before moving to the next XY cell.
				if (!AdvanceSlice() && !AdvanceXY()) yield break;
			}
			else if (!AdvanceXY())
			{
				// By layer, the layer is filled across XY and then the next slice starts from the
				// origin cell.
				x = y = 0;
				if (!AdvanceSlice()) yield break;
			}
			// Resets the batch counter of the part whose slice parity is now current.
			ResetBatch();
		}

		// The post-increment lets a batch of n emit n items in the same cell. With B1=1 the first
		// call returns true and the second returns false.
		bool AdvanceBatch()
			=> IsAlternatingBatch && (
				(slice & 1) == 0 && b1++ < B1 ||
				(slice & 1) == 1 && b2++ < B2);

		// Returns false and wraps to 0 after row W, which hands over to the batch step.
		bool AdvanceWeave()
		{
			if (w >= W)
			{
				w = 0;
				return false;
			}
			w++;
			return true;
		}

		void ResetBatch()
		{
			if (!IsAlternatingBatch) return;
			if (((slice & 1) == 0))
				b1 = 0;
			else
				b2 = 0;
		} // reset batching after switching layers

		// Wraps at the last column and returns false so that AdvanceXY carries into Y.
		bool AdvanceX()
		{
			if (x == qty.X)
			{
				x = 0;
				return false;
			}
			x++;
			return true;
		}

		bool AdvanceY()
		{
			if (y == qty.Y)
			{
				y = 0;
				return false;
			}
			y++;
			return true;
		}

		bool AdvanceSlice()
		{
			if (slice == qty.Z)
			{
				slice = 0;
				return false;
			}
			slice++;
			return true;
		}

		// YFirst on the layer's part makes Y the faster axis. This returns false only when both
		// axes have wrapped.
		bool AdvanceXY()
		{
			if (LayerPart().YFirst) return AdvanceY() || AdvanceX();
			return AdvanceX() || AdvanceY();
		}

		// By pile, part 0 alone governs XY order and flips. The weave flips below always follow
		// slice parity.
		Part LayerPart() => Parts[TwoParts && ByLayer ? slice & 1 : 0];

		bool FlipX() => LayerPart().StartCorner is ECorner.SE or ECorner.NE;

		bool FlipY() => LayerPart().StartCorner is ECorner.NE or ECorner.NW;

		Part SlicePart() => Parts[TwoParts ? slice & 1 : 0];

		bool FlipWeaveX() => SlicePart().StartCorner is ECorner.SE or ECorner.NE;

		bool FlipWeaveY() => SlicePart().StartCorner is ECorner.NE or ECorner.NW;
	}

	/// <summary>
	/// Clears parts and every derived cache so the next reads recompute from scratch.
	/// </summary>
	internal void FlushParts()
	{
		Parts.Clear();
		mVTouch = mPitch = Vector3.Zero;
		mQty = new(0, 0, 0);
		mWeaveN = 0;
		mWeaveN = 0;
		mXYGap = Vector2.Nil;
		StableChecked = false;
	}

	/// <summary>
	/// Offset from the floor centre to the start corner's placement. For example, Pitch.X 350 and
	/// Qty.X 3 give x=700, which becomes -350 for a west corner, plus the stack shift.
	/// </summary>
	internal Vector3 GetShift0(ECorner start, int nDeposit)
	{
		double x = Pitch.X * (Qty.X - 1), y = Pitch.Y * (Qty.Y - 1);
		var south = start.IsIn(ECorner.SW, ECorner.SE);
		var west = start.IsIn(ECorner.SW, ECorner.NW);

		if (west) x = -x;
		// Inclined deposits are offset along X only.
		if (IsInclined && mParts.Count > 0) return new Vector3(x / 2 + StackShift.X, 0, 0);
		if (south) y = -y;
		var v = new Vector3(x / 2 + StackShift.X, y / 2 + StackShift.Y, 0);
		if (IsWeave)
		{
			if (FirstPart == null)
				return v; // If we're initializing populate run, we don't have even the first part yet. Safely abort.

			// Centres the weave rows. Deposit 0 shifts along Y and the other deposits shift along
			// X.
			var shift = (WeaveGap + FirstPart.UnitBound.Size.Y) * ((WeaveN - 1) / 2d);
			if (nDeposit == 0)
				return v + Geo.V3(0, shift * (south ? -1 : 1), 0);

			return v + Geo.V3(shift * (west ? -1 : 1), 0, 0);
		}

		return v;
	}

	/// <summary>
	/// Rebuilds the plan from a lattice and the cell's current deposits. Part poses subtract
	/// GetShift0, which MakeDeposit adds back later.
	/// </summary>
	internal void InitFrom(BCLattice? G)
	{
		if (G == null) return;
		mCell.Tech.Cell = mCell;

		mPattern = G.Kind;
		mPitch = G.Pitch;
		mQty = G.Qty;
		Stable = G.Stable;
		if (Shelf.IsTurned90)
		{
			mQty = new(mQty.Y, mQty.X, mQty.Z);
			mPitch = new(mPitch.Y, mPitch.X, mPitch.Z);
		}
		mStackShift = new Vector2(G.StackShift.X, G.StackShift.Y) * Matrix2.Rotation(Shelf.NHeading.D2R());
		// The lattice's larger count becomes the weave row count, and the grid collapses to a 1×1
		// column.
		if (IsWeave)
		{
			mWeaveN = Math.Max(mQty.X, mQty.Y);
			mWeaveGap = G.Gap;
			mQty = new(1, 1, mQty.Z);
		}
		var d1 = mCell.Deposits[0];
		var dropCS = d1.PartDropXfm.ToCS();
		Vector3 shift = -GetShift0(ECorner.SW, 0); // Because we map to DPlan first, where the complement shift is relevant
		var dropShift1 = d1.PartDropXfm.ToCS() + shift;
		var restShift1 = d1.PartRestXfm.ToCS() + shift;
		var stagger1 = (Vector2)G.Part1Shift * Matrix2.Rotation((G.Part1Yaw + Shelf.NHeading).D2R());
		var height = IsBasket ? G.DropHeight : G.DropHeightPallet;
		mParts.Add(new(this, dropShift1, restShift1, height, stagger1, d1.PartFlipped, G.Separator));

		// The conveyor stack shift is the deposit midpoint relative to the floor centre, keeping
		// only the axis along the shelf. Part 0 is then rebuilt with the new GetShift0.
		if (IsConveyor)
		{
			Point3f orgD = d1.DepositBound.Midpoint;
			Point3 org = Point3.Zero * d1.Shelf.FloorCenterXfm;
			mStackShift = new(
				(orgD.X - org.X).RoundN(),
				(orgD.Y - org.Y).RoundN());
			if (d1.Shelf.IsTurned90) mStackShift.Y = 0;
			else mStackShift.X = 0;

			shift = -GetShift0(ECorner.SW, 0);
			mParts.Clear();
			dropShift1 = d1.PartDropXfm.ToCS() + shift;
			restShift1 = d1.PartRestXfm.ToCS() + shift;
			mParts.Add(new(this, dropShift1, restShift1, height, stagger1, d1.PartFlipped, G.Separator));
		}

		if (mCell.Deposits.Count > 1)
		{
			var d2 = mCell.Deposits[1];
			shift = -GetShift0(ECorner.SW, 1);
			var dropShift2 = d2.PartDropXfm.ToCS() + shift;
			var restShift2 = d2.PartRestXfm.ToCS() + shift;
			var stagger2 = (Vector2)G.Part2Shift * Matrix2.Rotation((G.Part2Yaw + Shelf.NHeading).D2R());
			mParts.Add(new(this, dropShift2, restShift2, height, stagger2, d2.PartFlipped, false));
		}

		// For example, pitch 350 and touching pitch 300 give a gap of 50.
		mXYGap = new(Pitch.X - VTouch.X, Pitch.Y - VTouch.Y);
		// A single placement has no meaningful pitch, so the defaults are used instead.
		if (mQty.X == 1 && mQty.Y == 1) {
			mPitch = Vector3.Zero;
			mXYGap = new Vector2(50, 50);
		}
		if (mXYGap.X > 10 && mXYGap.Y > 10) // Clean up legacy data precision noise
			mXYGap = new Vector2(mXYGap.X.RoundN(), mXYGap.Y.RoundN());
		if (IsWeave) ResetDropAndRest();
		if (IsConveyor && mCell.UsingJawGripper)
			mParts[0].CanonicalDropCS = CoordSystem.Nil;
		if (IsWeave || IsConveyor)
			mCell.Deposits.ForEach(a => a.WaypointsReset = true);
		if (IsInclined)
			mParts.ForEach(a => a.ResetDropAndRest(false)); // This restacking problem is quite messy. There's issues with pattern A B A B A B deposits in succession, with carousel crunching. Minor.
		if (Shelf.NHeading != 0)
		{
			// Add support for existing JSON fluxes in 180 deg shelves
			ResetDropAndRest(true);
			mCell.Deposits.ForEach(a => a.WaypointsReset = true);
		}
	}

	/// <summary>
	/// Passing true also drops the canonical drop poses and the stack shift.
	/// </summary>
	void ResetDropAndRest(bool resetCanonicalToo = false)
	{
		if (!_pauseUpdates)
			foreach (var a in mParts) a.ResetDropAndRest(resetCanonicalToo);

		mVTouch = mPitch = Vector3.Zero;
		if (resetCanonicalToo) mStackShift = Vector2.Nil;
		mCell.Deposits.ForEach(a => a.Dirty(EBCStatus.DepositUnstable));
		StableChecked = false;
		Update();
	}

	// Private methods
	NPoint3 ComputeQty()
	{
		if (IsBasket)
			return IsCell7000 ? new(1, 1, 1) : new(2, 2, 1);

		var xyg = XYGap;
		Size3 fp = UnitFootprint;
		Size2 floor = FloorSize;
		int
			nx = (int)((floor.X + xyg.X) / (fp.X + xyg.X)).Clamp(1, mCell.UsingJawGripper ? 8 : 4),
			ny = (int)((floor.Y + xyg.Y) / (fp.Y + xyg.Y)).Clamp(1, 4),
			nz = (int)(1000 / Pitch.Z).Clamp(1, TwoParts ? 3 : 5);
		// A conveyor uses a single row along the shelf direction.
		if (IsConveyor)
		{
			nz = 1;
			if (ShelfTurned90) nx = 1;
			else ny = 1;
		}
		if (IsInclined)
		{
			// Pile on as high as needed
			nz = 1;
			ny = TwoParts ? 3 : 5;
		}
		if (IsWeave) nx = ny = 1;
		if (IsManual) nx = ny = nz = 1;
		if (mCell.UsingJawGripper && IsSimple) nz = 1;
		return new(nx, ny, nz);
	}

	/// <summary>
	/// Inclined, weave, separator and single-part single-layer plans count as stable. Otherwise
	/// each part is checked resting on the other, or on itself, shifted by stagger.
	/// </summary>
	bool ComputeStability()
	{
		if (IsInclined || IsWeave || UsesSeparator) return true;
		if (!TwoParts && Qty.Z == 1) return true;
		var csa = Parts[0].RestCS;
		var vStagger_a = (Vector3)Parts[0].Stagger;
		var bd = mCell.DepositExpert;
		if (TwoParts)
		{
			var csb = Parts[1].RestCS;
			var vStagger_b = (Vector3)Parts[1].Stagger;
			if (!bd.CheckStability(csa, csb + vStagger_b))
				return false;
			if (!bd.CheckStability(csb, csa + (vStagger_a - vStagger_b)))
				return false;
			return true;
		}

		return bd.CheckStability(csa, csa + vStagger_a);
	}

	/// <summary>
	/// Conveyor plans are pushed to the floor edge less 50. (heading+45)/90 picks the side; for
	/// example, heading 90 gives 1, which is (-x, 0).
	/// </summary>
	Vector2 ComputeStackShift()
	{
		mStackShift = Vector2.Zero;
		if (IsConveyor)
		{
			var fsz = FloorSize;
			Size3 fp = UnitFootprint;
			var c = Shelf;
			var x = ((fsz.X - fp.X) / 2f - 50).RoundN(); var y = ((fsz.Y - fp.Y) / 2f - 50).RoundN();
			return ((c.NHeading + 45) / 90) switch
			{
				0 => new(0, y),
				1 => new(-x, 0),
				2 => new(0, -y),
				3 => new(x, 0),
				_ => Vector2.Zero,
			};
		}

		return Vector2.Zero;
	}

	Size2 FloorSize
	{
		get
		{
			var c = Shelf;
			// A shelf without a pallet uses a fixed 1200×800 floor.
			if (c.Item is not BPallet pallet) return new(1200, 800);

			var sz = pallet.Floor.Size;
			if (c.IsTurned90) BA.Swap(ref sz.X, ref sz.Y);
			return sz;
		}
	}

	BCComponent Shelf => mCell.DepositExpert.Shelf;
	bool ShelfTurned90 => Shelf?.IsTurned90 ?? false;

	bool StableChecked
	{
		get => Get(EFlags.StableChecked);
		set => Set(EFlags.StableChecked, value);
	}

	/// <summary>
	/// Per-axis maximum of both parts' hull bounds at rest.
	/// </summary>
	Size3 UnitFootprint
	{
		get
		{
			Polyhedron ch = Hull;
			var a = ch.GetBound(Parts[0].RestCS).Size;
			if (TwoParts)
			{
				var b = Hull.GetBound(Parts[1].RestCS).Size;
				a = new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
			}

			return a;
		}
	}

	// Private helpers

	void Update()
	{
		// Callers that pause updates skip the dirtying and notification.
		if (_pauseUpdates) return;
		mCell.Deposits.ForEach(a => a.Dirty(EBDirty.DepositReset));
		mCell.Tech.PFire(EProp.Qty);
		mCell.CodeDirty();
	}

	bool Get(EFlags bit) => (mFlags & bit) != 0;

	/// <summary> Returns true if the contents of "flags" changes. </summary>
	bool Set(EFlags bit, bool value)
	{
		// Setters use the returned value to skip Update when nothing changed.
		var was = mFlags;
		if (value) mFlags |= bit;
		else mFlags &= ~bit;
		return was != mFlags;
	}
}
