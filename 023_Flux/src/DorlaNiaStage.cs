using System.Collections.Immutable;

namespace Flux
{
	public interface DorlaNiaStage : INotifyPropChanged
	{
		void OnClick();
		/// <summary>
		/// Implementers without icons return an empty string.
		/// </summary>
		string LeftIcon { get; }
		string RightIcon { get; }

		string Name { get; }
		string NavTag { get; }
		object Section { get; }
		ImmutableArray<DorlaNiaStep> ISteps { get; }
		DorlaNiaCell[] Cells { get; }
		object Tooltip { get; }
	}
}
