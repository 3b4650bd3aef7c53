using System.Collections.Immutable;

namespace Flux;

/// <summary>
/// The jaw heading is an explicit request that can be set alongside the grip pose.
/// </summary>
public interface IGripSource
{
    BGripConfig GripConfig { get; set; }                // gripping configuration

    Matrix3 GripperHoldXfm { get; set; }

    E3Plane GripperPlane { get; set; }
    /// <summary>
    /// There is one entry per gripper cup.
    /// </summary>
    ImmutableArray<bool> LeakyCups { get; }             // on gripper

    /// <summary> Explicit heading requested by caller. </summary>
    double JawGripHeading { get; set; }
}
