using System.Collections.Generic;
using System.Collections.Immutable;

namespace Flux;

public sealed partial class FoldTech
{
	/// <summary>
	/// The simulation stages in run order: loading, the fold ops in sequence, then unloading.
	/// Built on first use; a new sequence drops it.
	/// </summary>
	public ImmutableArray<FSimStage> Stages
	{
		get
		{
			if (_stages.IsDefaultOrEmpty)
			{
				var list = new List<FSimStage> { Loading };
				if (mOps != null)
					list.AddRange(mOps);
				list.Add(new FUnloadStage(this));
				_stages = list.ToImmutableArray();
			}
			return _stages;
		}
	}
}
