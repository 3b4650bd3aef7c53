namespace Flux;

/// <summary>
/// Inverse kinematics of a six-axis robot with a spherical wrist.
/// </summary>
public class IKSolver
{
}
