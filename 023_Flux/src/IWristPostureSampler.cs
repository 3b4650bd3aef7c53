/*
 * Samples a wrist posture at an offset along a length.
 */
namespace Flux;

internal interface IWristPostureSampler
{
    double Length { get; }
    WristPosture GetOffsetPosture(double offset);
}
