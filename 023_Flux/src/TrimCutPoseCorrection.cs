using System.Windows;

namespace Flux
{
    /// <summary>
    /// Models a trim-pose correction specific to a trim-cut at the command level
    /// </summary>
    internal class TrimCutPoseCorrection : SelectableObjBase
    {
    }
}
