using System;

namespace Flux.OpenGL
{
    /// <summary>
    /// Represents a slice using a color in a 3D buffer.
    /// </summary>
    internal class GLSlice
    {
        public readonly ushort ArrayId;                    // Array containing this slice.
        public readonly uint Start;                        // Array element index. 
        public uint Count;                                 // Index count.
        /// <summary>
        /// Also used as the allocation priority, where a lower id means a higher priority.
        /// </summary>
        public readonly ELayer Layer;                      // The layer ID this slice belongs too. Is also allocation priority (lower ID: higher priority), but not always z-resolution priority, which is pass based.
        public Color32 Color;                              // Slice color if color-per-vertex buffer not used.
        public readonly short Pass;                        // Z-buffer order. Lower numbered layers are drawn last.
        public readonly byte LType;                        // The LineType for this slice, resolved by layer.
        public readonly float LineWidth;                   // Resolved from layers.
        /// <summary>
        /// A slice begins at the array's current index count, so it covers indices added after
        /// construction, counted in Count.
        /// </summary>
        public GLSlice(GLArray array, VModel vm)
        {
            Layer = Lux.Layer;
            ArrayId = array.SlotId;
            Start = array.IdxCount;
            Count = 0;
            // Color, line type and width are resolved only when the program's shaders read the
            // matching uniform, otherwise neutral values are stored.
            Color = array.Pgm.UsesColor ? UILayers.GetColor(Lux.Layer, vm.Mood, Lux.Color) : Color32.Nil;
            LType = array.Pgm.UsesLineType ? UILayers.GetLinetype(Lux.Layer, (byte)Lux.Linetype) : (byte)0;
            LineWidth = array.Pgm.UsesLineWidth ? UILayers.Get(Lux.Layer).LineWidth : 0;
            Pass = UILayers.GetZLevel(Layer, Lux.ZLevelAdd);
        }
    }
}
