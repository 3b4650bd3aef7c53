using System.Collections;
using System.IO;
using System.IO.Compression;

namespace Flux {
    /// <summary>An extension package to the C# array data type.</summary>
    public static class ArrayExtensions {

        /// <returns>Compressed version of original data</returns>
        public static byte[] Compressed(this byte[] data) {
            // The stream starts with the original length, which Decompressed reads back to size
            // its buffer. Disposing the DeflateStream flushes the last block, so ToArray must come
            // after the using block.
            MemoryStream ms = new MemoryStream();
            using (DeflateStream zs = new DeflateStream(ms, CompressionMode.Compress)) {
                zs.Write(data.Length);
                zs.Write(data, 0, data.Length);
            }
            return ms.ToArray();
        }

        /// <returns>Original version of compressed data</returns>
        public static byte[] Decompressed(this byte[] data) {
            // Expects the layout written by Compressed: a length prefix, then the payload, all
            // inside one deflate stream.
            using (MemoryStream ms = new MemoryStream(data)) {
                using (DeflateStream zs = new DeflateStream(ms, CompressionMode.Decompress)) {
                    return zs.ReadBytes(zs.ReadInt32());
                }
            }
        }

        /// <summary>
        /// Null and empty both count as blank, so callers need no separate null check.
        /// </summary>
        public static bool IsBlank(this IList array) => array == null || array.Count == 0;
        public static bool IsBlank(this IDictionary dict) => dict == null || dict.Count == 0;

        /// <summary>Replicate 2-D array constructor (that fills with default values).</summary>
        public static void Fill<T>(this T[,] array, T value) {
            int crow = array.GetLength(0);
            int ccol = array.GetLength(1);
            for (int irow = 0; irow < crow; irow++) {
                for (int icol = 0; icol < ccol; icol++) {
                    array[irow, icol] = value;
                }
            }
        }

        /// <returns> Resized version of <paramref name="aOld"/>, with <paramref name="rows"/> rows and <paramref name="cols"/> columns</returns>
        /// <param name="aOld">Old array to resize</param>
        public static T[,] Resize<T>(this T[,] aOld, int rows, int cols) {
            // Cells outside the old bounds keep default(T); shrinking drops the excess rows and
            // columns. Resizing 2x3 to 4x2 copies a 2x2 block.
            T[,] a = new T[rows, cols];
            int rowMin = Math.Min(rows, aOld.GetLength(0));
            int colMin = Math.Min(cols, aOld.GetLength(1));
            for (int iRow = 0; iRow < rowMin; iRow++)
                for (int iCol = 0; iCol < colMin; iCol++)
                    a[iRow, iCol] = aOld[iRow, iCol];
            return a;
        }

        /// <summary>
        /// Returns default(T) for a null list or an out-of-range index instead of throwing.
        /// </summary>
        public static T? SafeGet<T>(this IList<T> list, int index) => list == null || index < 0 || index >= list.Count ? default(T) : list[index];
    }
}
