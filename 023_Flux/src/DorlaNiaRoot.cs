using System.Collections.Immutable;

namespace Flux;

public interface DorlaNiaRoot : INotifyPropChanged
{
	/// <summary>
	/// Null means nothing is being dragged; otherwise it holds one or two indices.
	/// </summary>
	int[] DragStages { get; }       // 1 or 2 stage indices or null
	SFrame Frame { get; set; }
	ImmutableArray<DorlaNiaStage> IStages { get; }
	int[] SelStages { get; set; }       // selected stages or null
	/// <summary>
	/// justChecking defaults to true, so a call only validates the sequence unless it explicitly
	/// passes false.
	/// </summary>
	bool SetSequence(IList<DorlaNiaStage> newSeq, bool justChecking = true);
	bool Thumbnailing { get; }
}
