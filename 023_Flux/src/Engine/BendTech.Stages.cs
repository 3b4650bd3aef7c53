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
}
