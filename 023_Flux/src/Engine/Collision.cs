namespace Flux;

/// <summary>
/// Collision tests between collider sets.
/// </summary>
public class Collision
{
}
