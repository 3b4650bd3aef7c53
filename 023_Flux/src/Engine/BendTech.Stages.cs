using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace Flux;

public sealed partial class BendTech
{
	/// <summary>
	/// The simulation stages in run order: the robot pickup, the regrips right after it, then each
	/// bend preceded by the regrips made for it, then the regrips before the deposit, then the
	/// deposits. Without a robot cell these are the bends alone. Built on first use; ResetStages
	/// drops it.
	/// </summary>
	public ImmutableArray<IBSimStage> Stages
	{
		get
		{
			if (_stages.IsDefaultOrEmpty)
			{
				var list = new List<IBSimStage>();
				var cell = mCell;
				var regrips = cell?.Regrips.ToList() ?? new List<BCRegrip>();
				if (cell?.Pickup != null)
					list.Add(cell.Pickup);
				list.AddRange(regrips.Where(a => a.PostPickup));
				foreach (var op in mOps)
				{
					list.AddRange(regrips.Where(a => !a.PostPickup && !a.PreDeposit && a.Op == op));
					list.Add(op);
				}
				list.AddRange(regrips.Where(a => a.PreDeposit));
				if (cell != null)
					list.AddRange(cell.Deposits);
				_stages = list.ToImmutableArray();
			}
			return _stages;
		}
	}

	/// <summary>The position of a bend among the simulation stages (-1 when it is not one).</summary>
	public int GetSimIndex(BendOp op) => Stages.IndexOf(op);

	/// <summary>
	/// The ops the last resequencing moved: the run from the first to the last position where the
	/// new order differs from <see cref="OldSequence"/>; empty when nothing moved.
	/// </summary>
	public List<BendOp> GetResequenceRange()
	{
		var old = OldSequence;
		if (old.IsDefault)
			return new List<BendOp>();
		int first = -1, last = -1;
		for (int i = 0; i < mOps.Count; i++)
		{
			if (i >= old.Length || !ReferenceEquals(old[i], mOps[i]))
			{
				if (first < 0) first = i;
				last = i;
			}
		}
		return first < 0 ? new List<BendOp>() : mOps.GetRange(first, last - first + 1);
	}
}
