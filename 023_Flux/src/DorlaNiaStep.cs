namespace Flux;

/// <summary>
/// A timed segment whose description and motion depend on lie.
/// </summary>
public interface DorlaNiaStep
{
	float Duration { get; }      // in seconds
	string Describe(double lie);

	/// <summary>
	/// Returns the transfer function category for this step.
	/// </summary>
	EXferFn XferFn { get; }
}
