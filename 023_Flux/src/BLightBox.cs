using System.Collections.Immutable;
using System.Collections.Concurrent;
#nullable enable

namespace Flux
{
    /// <summary> Lightbox with a protruding aperture. </summary>
    public class BLightBox : BCellItem
    {
        public Bound2 Aperture; // XY relative to table

        /// <summary>
        /// The lightbox is the single item with id 8501; returns null if that id is not a lightbox.
        /// </summary>
        public static BLightBox? Get() => (BLightBox?)GetImp(8501);
    }
}
