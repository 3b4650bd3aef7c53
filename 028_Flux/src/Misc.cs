using System;

namespace Flux {
    /// <summary>
    /// Scoped shading override: the previous shading comes back on Dispose.
    /// </summary>
    public class LuxShading : IDisposable {
        EShading mShading;
        public LuxShading(EShading shading) {
            mShading = Lux.Shading;
            Lux.Shading = shading;
        }
        public void Dispose() {
            Lux.Shading = mShading;
        }
    }

    public class LuxNoHLR : IDisposable {
        /// <summary>
        /// _Final_ marks that no layer was replaced, so Dispose leaves the layer alone.
        /// </summary>
        ELayer mLayer = ELayer._Final_;
        bool mNoHLR;
        public LuxNoHLR() {
            mNoHLR = Lux.NoHLR;
            Lux.NoHLR = true;
        }
        public LuxNoHLR(ELayer layer) {
            mNoHLR = Lux.NoHLR;
            Lux.NoHLR = true;
            mLayer = Lux.Layer;
            Lux.Layer = layer;
        }
        public void Dispose() {
            // Dispose restores the prior NoHLR value, so nested scopes leave hidden-line
            // suppression as the outer scope set it.
            Lux.NoHLR = mNoHLR;
            if (mLayer != ELayer._Final_)
                Lux.Layer = mLayer;
        }
    }
}
