/*
 * Exposes a conveyor belt's table extent as a 3D bound.
 */
namespace Flux;

public interface IConveyorBelt
{
    Bound3 TableSize { get; }
}
