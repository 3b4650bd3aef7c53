using System.Collections.Generic;

namespace Flux.OpenGL
{
    /// <summary>
    /// Makes sure draw order is such to minimize the number of GPU state setups.
    /// </summary>
    internal class GLBatchComparer : IComparer<GLBatch>
    {
        public static readonly GLBatchComparer It = new();
        /// <summary>
        /// Batches without a slice sort to the end.
        /// </summary>
        public int Compare(GLBatch x, GLBatch y)
        {
            if (x.Slice == null) return 1;
            if (y.Slice == null) return -1;

            // Highest priority: the layer id.
            int i = x.Slice.Pass - y.Slice.Pass;
            if (i != 0) return i;

            // Next priority: by shader program type.
            int sortX = GLArray.All[x.Slice.ArrayId].Pgm.SortId;
            int sortY = GLArray.All[y.Slice.ArrayId].Pgm.SortId;
            // A SortId of 0 counts as unset and is rejected.
            if (sortX == 0 || sortY == 0) throw new System.NotImplementedException();
            i = sortX - sortY;
            if (i != 0) return i;

            // Next priority: by array id.
            i = x.Slice.ArrayId - y.Slice.ArrayId;
            if (i != 0) return i;

            // By model world transform id.
            i = x.Xfm - y.Xfm;
            if (i != 0) return i;

            // By batch color. This theoretically means plenty of opportunities to group, since batches tend to be monochrome,
            // but VModels separated into different batches by the gpu Color variable
            // (in case per-vertex color is not used).
            i = x.Color.CompareTo(y.Color);
            if (i != 0) return i;

            // By line type.
            i = x.Linetype - y.Linetype;
            if (i != 0) return i;

            // By line width.
            i = x.LineWidth - y.LineWidth;
            if (i != 0) return i;

            // By start index within the same array, meaning append optimization. This has the least priority for draw performance.
            i = (int)(x.Slice.Start - y.Slice.Start);

            return i;
        }
    }
}
