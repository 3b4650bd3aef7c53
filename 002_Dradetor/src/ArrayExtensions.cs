/*
 * Extension helpers for arrays: zeroing one-dimensional arrays, deflate-compressing byte arrays
 * behind a length prefix so the reader knows the output size up front, and filling or resizing
 * two-dimensional arrays. Compressed and Decompressed work as a pair, and Decompressed expects the
 * prefix that Compressed writes.
 */
using System;
using System.IO;
using System.IO.Compression;
namespace Dradetor;

public static class ArrayExtensions
{
	///<Summary> Clear an array of block types - use this always for arrays of structures</Summary>
	public static void Clear<T>(this T[] array)
	{
		// A null array is ignored rather than throwing.
		if (array != null) {
			Array.Clear(array, 0, array.Length);
		}
	}
	public static byte[] Compressed(this byte[] data)   // extension
	{
		MemoryStream outp = new MemoryStream();

		using (DeflateStream zip = new DeflateStream(outp, CompressionMode.Compress)) {
			// first write data length; we need to know this for decompression
			zip.Write(data.Length);
			zip.Write(data, 0, data.Length);
		}
		return outp.ToArray();
	}
	public static byte[] Decompressed(this byte[] data)   // extension
	{
		using (DeflateStream s = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress)) {
			var alloced = s.ReadInt32();
			// The buffer size comes from the prefix written by Compressed, not from the length of
			// the compressed input.
			var outp = new byte[alloced];
			s.FullRead(outp);
			return outp;
		}
	}
	public static void Fill<T>(this T[,] array, T value)
	{
		int rr = array.GetLength(0);
		int cc = array.GetLength(1);
		for (int r = 0; r < rr; r++) {
			for (int c = 0; c < cc; c++) {
				array[r, c] = value;
			}
		}
	}

	public static T[,] Resize<T>(this T[,] aOld, int rows, int cols)
	{
		T[,] aNew = new T[rows, cols];
		// Only the overlap is copied: resizing 3x4 to 2x5 copies 2 rows of 4 columns and leaves
		// column 4 at default(T).
		int cRowCopy = Math.Min(rows, aOld.GetLength(0));
		int cColCopy = Math.Min(cols, aOld.GetLength(1));
		for (int r = 0; r < cRowCopy; r++) {
			for (int c = 0; c < cColCopy; c++) {
				aNew[r, c] = aOld[r, c];
			}
		}
		return aNew;
	}
}
