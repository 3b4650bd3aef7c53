using System.Collections.Generic;
using System.Collections.Immutable;

namespace Flux;

public sealed partial class FoldTech
{
	/// <summary>
	/// The simulation stages in run order: loading, the fold ops in sequence, then unloading.
	/// Only rotary machines load and unload with the rotor; on the others the ops insert and
	/// release the part themselves. Built on first use; a new sequence drops it.
	/// </summary>
	public ImmutableArray<FSimStage> Stages
	{
		get
		{
			if (_stages.IsDefaultOrEmpty)
			{
				var list = new List<FSimStage>();
				if (Rotary)
					list.Add(Loading);
				if (mOps != null)
					list.AddRange(mOps);
				if (Rotary)
					list.Add(new FUnloadStage(this));
				_stages = list.ToImmutableArray();
			}
			return _stages;
		}
	}
}
