using System.Collections.Immutable;

namespace Flux
{
	public interface DorlaNiaStage : INotifyPropChanged
	{
		void OnClick();
		/// <summary>
		/// Default implementations return an empty string, so implementers may omit these.
		/// </summary>
		string LeftIcon => "";
		string RightIcon => "";

		string Name { get; }
		string NavTag { get; }
		object Section { get; }
		ImmutableArray<DorlaNiaStep> ISteps { get; }
		DorlaNiaCell[] Cells { get; }
		object Tooltip { get; }
	}
}
