/*
 * Divides a fixed total height of 5 into three stacked layers of 60%, 30% and 10%, and gives each
 * layer's z offset as the sum of the heights below it.
 */
using System.Linq;

namespace Flux
{
    internal static class StackedFenceInfo
    {
        private static readonly double[] mStackedHeights;

        static StackedFenceInfo()
        {
            var heightTotal = 5.0;
            mStackedHeights = new double[] { heightTotal * .6, heightTotal * .3, heightTotal * .1 };
        }

        public enum Layers
        {
            Cmd,
            ProximityStatus,
            CoplanarCmd
        }

        public static (double offsetZ, double height) GetLayerInfo(Layers layerStack) => GetLayerInfo((int)layerStack);

        /// <summary>
        /// ProximityStatus (index 1) gives offset 3 and height 1.5; CoplanarCmd (index 2) gives
        /// offset 4.5 and height 0.5.
        /// </summary>
        private static (double offsetZ, double height) GetLayerInfo(int layerIdx)
        {
            var zOffs = layerIdx == 0 ? 0 : mStackedHeights.Take(layerIdx).Sum();
            return (zOffs, mStackedHeights[layerIdx]);
        }
    }

    internal class ProximityIssueInfo
    {
        public ProximityIssueInfo()
        {
        }
    }
}
