/*
 * Lays out copies of one rectangular part on a rectangular sheet as grid blocks, some with the
 * part turned 90 degrees. The constructor works out how many columns and rows fit in each
 * orientation. DoNesting runs four packing strategies over one shared output list, keeps the
 * result that places the most parts, and clears the list between runs. After a mixed strategy
 * finds a layout, it calls Consolidate to slide the rotated strips left and then down against the
 * unrotated blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using f64 = System.Double;

namespace Flux;

public class OnePartNester {
	private f64 mxSheet;
	private f64 mySheet;
	private f64 mxBound;
	private f64 myBound;
	/// <summary>
	/// Spacing between neighbouring parts along each axis; the Bound fields hold the part's own
	/// extent.
	/// </summary>
	private f64 mxButt;
	private f64 myButt;
	private int mACols;
	private int mARows;
	private int mBCols;
	private int mBRows;
	private f64 mxAdjust;
	private f64 myAdjust;

	/// <summary>
	/// A grid of Cols by Rows parts with its lower-left corner at Pt. Rotated blocks step by myButt
	/// in x and by mxButt in y.
	/// </summary>
	public class Block {
		public Point2 Pt;
		public int Rows;
		public int Cols;
		public bool Rotate;
		public Block(f64 x, f64 y, int cols, int rows, bool rotate) {
			Pt = new Point2(x, y);
			Rows = rows;
			Cols = cols;
			Rotate = rotate;
		}
	}

	public OnePartNester(f64 cxSheet, f64 cySheet, f64 xBound, f64 yBound, f64 xButt, f64 yButt) {
		mxSheet = cxSheet;
		mySheet = cySheet;
		mxBound = xBound;
		myBound = yBound;
		mxButt = xButt;
		myButt = yButt;
		// The slack lets the last part use only its extent, not a full pitch. With sheet 100,
		// extent 10 and pitch 12, (100 + 2.001) / 12 truncates to 8, because 7*12 + 10 = 94 fits
		// and a ninth part would end at 106.
		mxAdjust = mxButt - mxBound + 0.001;
		myAdjust = myButt - myBound + 0.001;
		mACols = (int)((mxSheet + mxAdjust) / mxButt);
		mARows = (int)((mySheet + myAdjust) / myButt);
		// The B counts are for the rotated part, which steps by myButt across and mxButt up.
		mBCols = (int)((mxSheet + mxAdjust) / myButt);
		mBRows = (int)((mySheet + myAdjust) / mxButt);
	}

	public Block DoOneArray(bool rotated) {
		return !rotated ? new Block(0, 0, mACols, mARows, false) : new Block(0, 0, mBCols, mBRows, true);
	}

	public List<Block> DoNesting() {
		int max = 0;
		int count = 0;
		var best = new List<Block>();
		var output = new List<Block>();
		// A later strategy replaces the best only when its count is strictly larger, so ties go to
		// the earlier one; if every count is 0 the returned list is empty.
		for (int k = 0; k < 4; k++) {
			switch (k) {
			case 0:
				count = Pack1(output);
				break;
			case 1:
				count = Pack2(output);
				break;
			case 2:
				count = Pack2b(output);
				break;
			default:
				count = Pack3(output);
				break;
			}
			if (count > max) {
				best.Clear();
				best.AddRange(output);
				max = count;
			}
			output.Clear();
		}
		return best;
	}

	void Consolidate(List<Block> output) {
		var vblocks = output.Where(a => !a.Rotate).ToList();
		var rblocks = output.Where(a => a.Rotate).ToList();

		// combine two vertical rotate blocks into a vertical blck
		for (int i = rblocks.Count - 1; i >= 1; i--) {
			var blk = rblocks[i];
			var lst = rblocks[i - 1];
			if (blk.Cols != lst.Cols)
				continue;
			// Rotated blocks arrive one row each, ordered top to bottom. The lower block absorbs
			// its upper neighbour and keeps its own lower corner, and walking backward keeps
			// indices valid after RemoveAt.
			blk.Rows++;
			rblocks.RemoveAt(i - 1);
		}

		// For each rotated block, find the furthest right edge among unrotated blocks that overlap
		// it vertically; the 1-unit margin ignores blocks that only touch. The smallest gap over
		// all rotated blocks becomes the shared shift.
		f64 shift = f64.MaxValue;
		foreach (var blk in rblocks) {
			double yMin = blk.Pt.Y;
			double yMax = blk.Pt.Y + blk.Rows * mxButt;
			double xMax = 0;
			foreach (var lst in vblocks) {
				double aMin = lst.Pt.Y;
				double aMax = lst.Pt.Y + lst.Rows * myButt;
				if (aMin > yMax - 1)
					continue;
				if (aMax < yMin + 1)
					continue;
				xMax = Math.Max(xMax, lst.Pt.X + lst.Cols * mxButt);
			}
			shift = Math.Min(shift, blk.Pt.X - xMax);
		}
		// move blocks left
		if (shift > 0 && shift < 99999) {
			// The shift stays at MaxValue when there are no rotated blocks. A gap of zero or less
			// means a block already touches, so nothing moves.
			rblocks.ForEach(a => a.Pt = a.Pt.MoveX(-shift));
		}

		shift = f64.MaxValue;
		foreach (var blk in rblocks) {
			double xMin = blk.Pt.X;
			double xMax = blk.Pt.X + blk.Cols * myButt;
			double yMax = 0;
			foreach (var lst in vblocks) {
				double aMin = lst.Pt.X;
				double aMax = lst.Pt.X + lst.Cols * mxButt;
				if (aMin > xMax - 1)
					continue;
				if (aMax < xMin + 1)
					continue;
				yMax = Math.Max(yMax, lst.Pt.Y + lst.Rows * myButt);
			}
			shift = Math.Min(shift, blk.Pt.Y - yMax);
		}
		// move blocks bottom
		if (shift > 0 && shift < 99999)
			rblocks.ForEach(a => a.Pt = a.Pt.MoveY(-shift));

		// Writes the result back in place, unrotated blocks first.
		output.Clear();
		output.AddRange(vblocks);
		output.AddRange(rblocks);
	}

	int Pack1(List<Block> output) {
		// Ties pick the rotated grid.
		if (mACols * mARows > mBCols * mBRows) {
			output.Add(new Block(0, 0, mACols, mARows, false));
			return mACols * mARows;
		}
		output.Add(new Block(0, 0, mBCols, mBRows, true));
		return mBCols * mBRows;
	}

	int Pack2b(List<Block> output) {
		int max = 0;
		int bestRows = 0;
		int b, cols = 0;
		for (int maxy = 1; maxy <= mARows; maxy++) {
			var yn1 = maxy * myButt - 0.001;
			// Fills the height left above maxy full-width rows with rotated rows. For example,
			// sheet 100, y pitch 12 with 3 rows (top 35.999), x pitch 12 and extent 10 give (100 -
			// 35.999 + 2) / 12, which truncates to 5.
			var anx = (int)((mySheet - yn1 + mxButt - mxBound) / mxButt);
			b = maxy * mACols + anx * mBCols;
			if (b > max) {
				bestRows = maxy;
				max = b;
				cols = anx;
			}
		}

		output.Add(new Block(0, 0, mACols, bestRows, false));
		output.Add(new Block(0, bestRows * myButt, mBCols, cols, true));
		return max;
	}

	int Pack2(List<Block> output) {
		int max=0;	
		int kq, j, ji, b;
		var tcount = new int[mBRows];
		var best = new int[mBRows];
		int
			kfill = 0,
			lrows = 0;

		for (kq = 2; kq <= mACols; kq++) {
			for (j = 1; j <= kq - 1; j++) {
				double jn = j * mxButt - 0.001;
				for (ji = 2; ji <= mARows; ji++) {
					var yn = ji * myButt - 0.001;
					b = j * ji;
					int totalq = 0;
					for (int ml = 0; ml < mBRows; ml++) {
						// xn is the bottom of strip ml. A strip below the block's top yn must
						// start right of its edge jn; otherwise it spans the full width.
						var xn = mySheet + mxAdjust - (ml + 1) * mxButt;
						double jnx = 0;
						if (xn < yn)
							jnx = jn;
						var ytemp = (int)((mxSheet + myAdjust - jnx) / myButt);
						tcount[ml] = ytemp;
						totalq = totalq + ytemp;
					}
					var total = b + totalq;
					if (total > max) {
						Array.Copy(tcount, best, tcount.Length);
						kfill = j;
						lrows = ji; /* lrows is number of rows after side pieces are rotated */
						max = total;
					}
				}
			}
		}
		if (max > 0) {
			output.Add(new Block(0, 0, kfill, lrows, false)); /* add main group of pieces */
			for (var n = 0; n < mBRows; n++) {
				int bc = best[n];
				if (bc == 0)
					continue;
				// x right-aligns the strip at the sheet edge, and y matches the xn used in the
				// search.
				output.Add(new Block(mxSheet + myAdjust - bc * myButt, mySheet + mxAdjust - (n + 1) * mxButt, bc, 1, true));
			}
			Consolidate(output);
		}
		return max;
	}

	/// <summary>
	/// Like Pack2, with a second, shorter unrotated block of kt - j columns by jj rows placed right
	/// of the first.
	/// </summary>
	int Pack3(List<Block> output) {
		int max = 0;
		int j, ji, b, cols;
		var temp = new int[mBRows];
		var best = new int[mBRows];

		int kfill = 0, lrows = 0, kfill2 = 0, lrows2 = 0;
		output.Clear();
		for (int kq = 2; kq <= mACols; kq++) {
			for (j = 1; j <= kq - 1; j++) {
				double jn = j * mxButt - 0.001;
				for (ji = 2; ji <= mARows; ji++) {
					var yn = ji * myButt - 0.001;
					b = j * ji;
					for (int kt = j + 1; kt <= kq; kt++) {
						var tn = kt * mxButt - 0.001;		/* right edge of eventual piece. */
						for (int jj = 1; jj < ji; jj++) { /*if height is same on both it is handled in the pack1()*/
							var tn1 = jj * myButt - 0.001;
							cols = (kt - j) * jj;
							int totalq = 0;
							for (int ml = 0; ml < mBRows; ml++) {
								var xn = mySheet + mxAdjust - (ml + 1) * mxButt;
								double jnx = 0;
								if (xn < yn)
									jnx = jn;
								// Tested second, since tn1 lies below yn and tn lies right of jn,
								// so a strip below both tops clears the wider edge.
								if (xn < tn1)
									jnx = tn;
								var ytemp = (int)((mxSheet + myAdjust - jnx) / myButt);
								temp[ml] = ytemp;
								totalq = totalq + ytemp;
							}
							var total = b + cols + totalq;
							if (total > max) {
								Array.Copy(temp, best, temp.Length);
								kfill = j; kfill2 = kt;
								lrows = ji; lrows2 = jj;
								/* lrows is number of rows after side pieces are rotated */
								max = total;
							}
						}
					}
				}
			}
		}
		if (max > 0) {
			output.Add(new Block(0, 0, kfill, lrows, false)); 
			// Starts at the first block's right edge.
			output.Add(new Block(mxButt * kfill, 0, kfill2 - kfill, lrows2, false)); 
			for (var n = 0; n < mBRows; n++) {
				var bc = best[n];
				if (bc == 0) continue;
				output.Add(new Block(mxSheet + myAdjust - bc * myButt, mySheet + mxAdjust - (n + 1) * mxButt, bc, 1, true));
			}
			Consolidate(output);
		}
		return max;
	}
}
