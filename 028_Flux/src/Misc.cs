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
        public LuxNoHLR() {
            Lux.NoHLR = true;
        }
        public LuxNoHLR(ELayer layer) {
            Lux.NoHLR = true;
            mLayer = Lux.Layer;
            Lux.Layer = layer;
        }
        public void Dispose() {
            // Dispose always clears NoHLR rather than restoring a prior value, so nested scopes
            // end hidden-line suppression early.
            Lux.NoHLR = false;
            if (mLayer != ELayer._Final_)
                Lux.Layer = mLayer;
        }
    }
}
