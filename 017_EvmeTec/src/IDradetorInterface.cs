using System.Runtime.InteropServices;

namespace EvmeTec
{
    /// <summary>Marks the add-in classes that SolidWorks reaches over COM.</summary>
    [ComVisible(true)]
    public interface IDradetorInterface
    {
    }
}
