namespace Flux;

/// <summary>
/// Checks for issues at sampled offsets along a length.
/// </summary>
internal interface IContinuumIssueSensor
{
    double SamplingStride { get; }          // sampling density
    double Length { get; }                  // sampled Length
    /// <summary>
    /// The offset must lie between 0 and Length.
    /// </summary>
    bool HasIssue(double offset);           // offset must be <= Length
    double RangingTolerance { get; }
}
