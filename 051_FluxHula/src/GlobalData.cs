namespace Flux.Hula;
/// <summary>
///   GlobalData container object holding the global appearance data.
/// </summary>
/// <seealso cref="Hoops.GetGraphicsData" />
public class GlobalData
{
    /// <summary>
    /// Parallel arrays: ColorIndex and IsMaterial are read together at the same index.
    /// </summary>
    public uint[] ColorIndex;
    public bool[] IsMaterial;
    public byte[] ColorData;
}
