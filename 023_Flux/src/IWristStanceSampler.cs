/*
 * Samples a stance at an offset along a length.
 */
namespace Flux;

internal interface IWristStanceSampler
{
    double Length { get; }
    Stance GetOffsetStance(double offset);
}
