namespace Flux;

/// <summary>One option shown for a selection (a glob): its name.</summary>
public class GElement
{
	public GElement(string name) => Name = name;

	public readonly string Name;
}

/// <summary>
/// The options of one selected bend: bumping, pre-bending, setup/station and ungrouping.
/// </summary>
public class BendOpGlob
{
	public BendOpGlob(BendOp op) => mOp = op;

	readonly BendOp mOp;

	/// <summary>The option list last filled by <see cref="GetUI"/>.</summary>
	public List<GElement> TempSet;

	/// <summary>Adds one element per option that applies to the bend.</summary>
	public void GetUI(List<GElement> set)
	{
		set.Add(new GElement(nameof(IsBumping)));
		if (IsBumping) set.Add(new GElement(nameof(BumpSteps)));
		set.Add(new GElement(nameof(PreBending)));
		if (PreBending) set.Add(new GElement(nameof(PrebendAngle)));
		if (mOp.Flexes.Length > 1) set.Add(new GElement(nameof(UngroupBend)));
	}

	public double BumpSteps
	{
		get => mOp.BumpSteps;
		set => mOp.BumpSteps = (int)Math.Round(value);
	}

	public bool IsBumping
	{
		get => mOp.IsBumping;
		set => mOp.IsBumping = value;
	}

	/// <summary>Pre-bend angle in degrees.</summary>
	public double PrebendAngle
	{
		get => mOp.PrebendAngle.R2D();
		set => mOp.PrebendAngle = value.D2R();
	}

	/// <summary>True when the bend is made in two phases (a pre-bend, then the bend).</summary>
	public bool PreBending
	{
		get => mOp.Flexes[0].PhaseCount > 1;
		set
		{
			if (value == PreBending) return;
			if (value)
				mOp.PrebendFraction = 0.5;
			else
			{
				mOp.Flexes.ForEach(a => a.PhaseSplits = null);
				mOp.Dirty(EBStatus.PrebendChanged, EBDirty.PrebendChanged);
			}
			mOp.Owner.CodeDirty = true;
		}
	}

	/// <summary>Assigns the bend to setup <paramref name="setupNo"/> (0-based), at a station when one is given.</summary>
	public void AssignSetup(int setupNo, int stationNo = -1) => mOp.DoAssignSetup(mOp.Owner.Setups[setupNo], stationNo, true);

	/// <summary>Splits a grouped bend into its single bends.</summary>
	public void UngroupBend() => mOp.Owner.Ungroup(mOp);
}

/// <summary>The options of several selected bends: grouping them into one.</summary>
public class BendOpsGlob
{
	public BendOpsGlob(BendOp[] ops) => mOps = ops;

	readonly BendOp[] mOps;

	/// <summary>The option list last filled by <see cref="GetUI"/>.</summary>
	public List<GElement> TempSet;

	public void GetUI(List<GElement> set)
	{
		if (mOps.Length > 1 && mOps[0].Owner.CanGroup(mOps)) set.Add(new GElement(nameof(GroupBends)));
	}

	/// <summary>Groups the bends into one; with <paramref name="zbend"/> the grouped bend is made a Z-bend.</summary>
	public void GroupBends(bool zbend)
	{
		var op = mOps[0].Owner.Group(mOps);
		if (op != null && zbend) op.IsZBendTagged = true;
	}
}
