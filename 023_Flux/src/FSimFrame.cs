/*
 * Immutable simulation position made of a stage, one of its fold steps and a Lie value.
 * Constructors start a stage, re-resolve a frame against its stage's steps, or wrap a given step.
 */
#region Using directives
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
#endregion
namespace Flux;

public readonly struct FSimFrame // eine Simulations-Frame, die auf einer FoldStep basiert mit Lie
{
	public readonly FSimStage Stage;
	public readonly Internal.FoldStep Step;
	public readonly double Lie;

	// a startup frame
	public FSimFrame(FSimStage stage)
	{
			Stage = stage;
			Step = stage?.Steps[0];
			Lie = 0;
	}

	/// <summary>
	/// Looks for the step in Stage.Steps with the previous step's phase; if one is found, Lie is
	/// kept, otherwise the frame falls back to the first step with Lie 0.
	/// </summary>
	public FSimFrame(FSimFrame prev)
	{
		Stage = prev.Stage;
		Step = Stage.Steps[0];
		Lie = 0;
		var step = Stage.Steps.FirstOrDefault(a => a.Phase == prev.Step.Phase);
		if (step is not null)
		{
			Step = step;
			Lie = prev.Lie;
		}
	}

	public FSimFrame(Internal.FoldStep step, double lie)
	{
		Stage = step.Stage;
		Step = step;
		Lie = lie;
	}

	public bool EQ(FSimFrame other) => Stage == other.Stage && Step == other.Step && Lie.EQ(other.Lie);

	public bool IsSkippedOp => Stage is FoldOp op && op.IsSkipped;

	public override string ToString() => $"FSimframe: {Stage.NavTag} {Step.Phase}.{Lie}";
}
