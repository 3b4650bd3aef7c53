/*
 * Read-only pallet data: name, floor bounds and height, size, and pickup.
 */
namespace Flux;

public interface IBPallet
{
    string Name { get; }

    Bound2 Floor { get; }

    float FloorHeight { get; }

    bool CouldPickup { get; }

    Size3 Size { get; }
}
