namespace Flux.OpenGL
{
    /// <summary>
    /// The batch holds on draw element drawn with the GLSlice call.
    /// </summary>
    internal class GLBatch
    {
        public GLSlice Slice;                       // The slice that defines the element.
        public int VMId;                            // VModel id.
        public uint Color;                          // Alright, so this is not really "color" in the u32 rgba sense. It is the integer id of ember vm children added to a batch in case of picking program. In many other programs it is a u32 rgba color.
        public int Xfm;                             // WorldXfms array index.
        public byte Linetype;                       // Resolved line type to use for this given slice. Resolved by layer or proto (otherwise is 0).
        public byte LineWidth;                      // Resolved line width by layer.

        /// <summary>
        /// Two batches merge into one draw call only when the second continues the first's index
        /// range in the same array with identical state.
        /// </summary>
        public bool CanGroupWith(GLBatch prev)
        {
            return true
                && Slice.ArrayId == prev.Slice.ArrayId
                && Slice.Start == prev.Slice.Start + prev.Slice.Count  // NOTE: may not scale to huge data sets. (int arithmetics).
                && Color == prev.Color
                && Xfm == prev.Xfm
                && Linetype == prev.Linetype
                && LineWidth == prev.LineWidth
                && Slice.Pass == prev.Slice.Pass;
        }
    }
}
