using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using f64 = System.Double;

namespace Flux;

/// <summary>
/// A 1-bit-per-pixel occupancy map in which set bits are blocked. A part map keeps 8 copies, each
/// shifted right by one more bit, so it can be placed at any x without shifting bits at test time.
/// The optional Mini maps are 1/8 scale.
/// </summary>
public class PixelMap {
	/// <summary>
	/// byte array of pixel bits
	/// </summary>
	List<byte[]> mDatas = new();
	f64 mAngle;
	Vector2 mShift;
	/// <summary>
	/// Pixel size in both X and Y directions
	/// </summary>
	NPoint2 mSize;
	PixelMap mMini;
	int mStride;
	int mCol;
	int mRow;

	/// <summary>
	/// makes a new pixel map image out of the given plines and margin/pixel size
	/// </summary>
	/// <param name="level">data density</param>
	/// <param name="isSheet">sheet or nester part</param>
	public PixelMap(IList<Pline> plines, f64 margin, f64 openPlineMargin, bool isSheet, int level, f64 angle = 0) {
		var bound = new Bound2(plines);
		// The margin is at least 0.5, so no shape touches the map edge.
		if (margin < 0.5)
			margin = 0.5;
		var shift = Geo.V2(-bound.XMin + margin, -bound.YMin + margin);
		mShift = Geo.V2(shift.X - margin, shift.Y - margin);
		mAngle = angle;
		plines = plines.Select(a => a.Clone().Move(shift)).ToList();
		bound = new Bound2(plines).InflatedL(margin);
		int xSize = (int)Math.Ceiling(bound.XMax);
		int ySize = (int)Math.Ceiling(bound.YMax);
		mSize = Geo.P2N(xSize, ySize);
		// Pads the width to a multiple of 32 bits so each row is a whole number of uints. One byte
		// of slack is kept for bit shifts, so a width of 57 becomes 96.
		xSize = (xSize + 7 + 31) / 32 * 32;
		byte[] data = plines.ToMonoBitmap(margin * 2, openPlineMargin * 2, xSize, ySize);
		mDatas.Add(data);
		mRow = ySize;
		mCol = xSize;

		// Stride is the number of 32-bit words in each row.
		mStride = mCol >> 5; // mCol >>5? = /32 of mCol
		if (!isSheet)
			for (int k = 0; k < 7; k++)
				mDatas.Add(RightShift(mDatas[k]));
		if (level > 1)
			mMini = Reduce(isSheet);
		if (level > 2 && mMini != null)
			mMini.mMini = mMini.Reduce(isSheet);
	}
	PixelMap() { }

	public PixelMap Clone() {
		PixelMap dup = new PixelMap();
		dup.mAngle = mAngle;
		dup.mShift = mShift;
		dup.mSize = mSize;
		dup.mCol = mCol;
		dup.mRow = mRow;
		dup.mDatas = mDatas.Select(a => a.ToArray()).ToList();
		dup.mMini = mMini?.Clone();
		dup.mStride = mStride;
		return dup;
	}

	public f64 Angle => mAngle;
	public Vector2 Shift => mShift;
	public NPoint2 Size => mSize;
	public PixelMap Mini => mMini;
	public int Stride => mStride;

	/// <summary>
	/// Does a check to see if part intersects this map.
	/// </summary>
	/// <param name="part"></param>
	/// <param name="x">Position of merging in this map, with parts's position at 0,0</param>
	/// <param name="y">Position of merging in this, with parts's position at 0,0</param>
	/// <returns></returns>
	public unsafe bool IsClear(PixelMap part, int x, int y) {
		if (part == null) return true;  // without a part there is nothing to intersect
		// Rejects a placement that would extend past this map, so the pointer walk below stays
		// inside the buffer.
		if (x + part.Size.X > Size.X || y + part.Size.Y > Size.Y)
			return false;

		byte[] bindata = mDatas[0];
		// Picks the copy pre-shifted by x mod 8. Together with the x / 8 byte offset, this aligns
		// the part to the exact bit.
		byte[] inPartdata = part.mDatas[x & 7];

		int pRows = part.mRow;
		int partStride = part.mStride;
		int bytesPerrow = mCol / 8;
		// The number of words to skip from the end of one part row to the start of the next row of
		// this map.
		int adjustment = this.mStride - partStride;
		fixed (byte* ptrPart = &inPartdata[0]) {
			fixed (byte* ptrBin = &bindata[y * bytesPerrow + x / 8]) {
				uint* pPart = (uint*)ptrPart;
				uint* pBin = (uint*)ptrBin;
				switch (partStride) {
					case 1:
						for (int k = 0; k < pRows; k++) {
							if ((*pBin++ & *pPart++) != 0)
								return false;
							pBin += adjustment;
						}
						break;
					case 2:
						for (int k = 0; k < pRows; k++) {
							if ((*pBin++ & *pPart++) != 0)
								return false;
							if ((*pBin++ & *pPart++) != 0)
								return false;
							pBin += adjustment;
						}
						break;
					case 3:
						for (int k = 0; k < pRows; k++) {
							if ((*pBin++ & *pPart++) != 0)
								return false;
							if ((*pBin++ & *pPart++) != 0)
								return false;
							if ((*pBin++ & *pPart++) != 0)
								return false;
							pBin += adjustment;
						}
						break;
					default:
						// Wide parts are checked in row-interleaved passes. The pointers advance
						// by interleave rows each time, so every row is visited exactly once.
						int ptrStep = part.mStride;
						bytesPerrow /= 4; //get # of uint's for each scanline
						int interleave = Math.Max(1, Math.Min(8, pRows / 8));
						for (int i = 0; i < interleave; i++) { //interleave pixel rows for better cache hit rates
							var pb = pBin + i * bytesPerrow;
							var pp = pPart + i * ptrStep;
							for (int k = i; k < pRows; k += interleave) {
								for (int p = 0; p < partStride; p++) {
									if ((*pb++ & *pp++) != 0)
										return false;
								}
								pb += (adjustment + (interleave - 1) * bytesPerrow);
								pp += (interleave - 1) * ptrStep;
							}
						}
						break;
				}
			}
		}
		return true;  //no intersection found
	}

	/// <summary>
	/// Merge a part into this pixel map.
	/// </summary>
	/// <param name="part">part to merge</param>
	/// <param name="x">x location in 8 bit coordinates</param>
	/// <param name="y"></param>
	public unsafe void Merge(PixelMap part, int x, int y) {
		if (part == null)
			return;
		byte[] bindata = mDatas[0];
		byte[] inPartdata = part.mDatas[x & 7];
		int partRows = part.mRow;
		int partStride = part.mStride;
		int bytesPerRow = mCol / 8;
		int partBytesPerRow = part.mCol / 8;
		fixed (byte* ptrPart = &inPartdata[0]) {
			fixed (byte* ptrBin = &bindata[y * bytesPerRow + x / 8]) {
				for (int k = 0; k < partRows; k++) {
					// Rows are addressed from their byte widths, not by a running pointer, so the
					// result does not depend on any difference in stride.
					uint* pBin = (uint*)(ptrBin + bytesPerRow * k);
					uint* pPart = (uint*)(ptrPart + partBytesPerRow * k);
					for (int j = 0; j < partStride; j++) {
						*pBin++ |= *pPart++;
					}
				}
			}
		}
		if (Mini != null)
			Mini.Merge(part.Mini, x / 8, y / 8);
	}

	/// <summary>
	/// Reduce this and make a reduced bitmap, or return null if not posible.
	/// </summary>
	/// <param name="sheet"></param>
	/// <returns></returns>
	PixelMap Reduce(bool sheet) {
		PixelMap dest = new PixelMap();
		int biCols = mCol / 8;
		int biRows = mRow / 8;
		if (biCols == 0 || biRows == 0)
			return null;
		dest.mSize = Geo.P2N(biCols, biRows);
		int destCols = (biCols + 7 + 31) / 32 * 32; //for some reason has to be a multiple of 4 bytes?
		int destBytesPerRow = destCols / 8;
		int workBytesPerRow = mCol / 8;
		byte[] workdata = mDatas[0];
		byte[] destData = new byte[destBytesPerRow * biRows];

		for (int i = 0; i < biRows; i++) {
			// spin left and right
			for (int j = 0; j < biCols; j++) {
				bool isBlocked = true;
				int whOffset = (i * 8) * workBytesPerRow + j;
				for (int k = 0; k < 8; k++) { //8 rows in square
					if (workdata[k * workBytesPerRow + whOffset] != 0xFF) {
						isBlocked = false;
						break;
					}
				}
				if (isBlocked) { // set a one bit
					destData[destBytesPerRow * i + (j / 8)] |= (byte)(128 >> (j & 7));
				}
			}
		}

		dest.mRow = biRows;
		dest.mCol = destCols;
		dest.mStride = destCols / 32;
		dest.mDatas.Add(destData);
		if (!sheet)
			for (int k = 0; k < 7; k++)
				dest.mDatas.Add(dest.RightShift(dest.mDatas[k]));
		return dest;
	}

	public void Dump(string pngFile, int xShift = 0) {
		// Encodes a BitmapSource into a byte array of PNG data.  
		var fig = new Figure(Figure.EFmt.MONO, mDatas[xShift], mCol, mRow, mRow >> 3);
		var pngData = fig.Bitmap.ToPNG();
		File.WriteAllBytes(pngFile, pngData);
	}

	/// <summary>
	/// Shifts every row right by one bit and carries the low bit of each byte into the high bit of
	/// the next byte. Bits carried past the end of a row are dropped, which relies on the padding
	/// byte.
	/// </summary>
	byte[] RightShift(byte[] bin) {
		var dest = new byte[bin.Length];
		int to = 0;
		int bytesPerRow = mCol / 8;
		for (int k = 0; k < mRow; k++) {
			int prvCarry = 0;
			for (int j = 0; j < bytesPerRow; j++) {
				int bold = bin[to];
				dest[to++] = (byte)(prvCarry | (bold >> 1)); // lift carry from left over and combin it into new
				prvCarry = (bold & 1) << 7;                  // put bit 0 as carry into new carry
			}
		}
		return dest;
	}
}
