namespace Flux;

public partial class Mesh3
{
    /// <summary>Bit OR'ed into a triangle corner index when the edge from that corner is a boundary edge.</summary>
    public const int EdgeFlag = Tesselator.EdgeBit;
}
