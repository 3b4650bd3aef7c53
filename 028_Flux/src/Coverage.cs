using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace Flux;

/// <summary>Tracks which parts of a polyline are covered by tools</summary>
public class Coverage {

	public Coverage(Pline p) { Poly = p; }

	// We always compact at the end.  In an earlier version we then forced an "IsComplete" flag
	// if we managed to record enough good stuff.  But I then removed the IsComplete flag, still
	// there if needed for optimization in the future, but simply compacting did seem to work.
	/// <summary>If start if this coverage's comvert's start or end is the covert's end, compress</summary>
	bool miKnownComplete;
	public bool IsComplete {
		get {
			if (miKnownComplete) return true;
			if (mDirty) Compact();
			// Full coverage means one fragment spanning 0 to Poly.Count once fragments are merged.
			return mFrags.Count == 1 && mFrags[0].Start.IsZero() && mFrags[0].End.EQ(Poly.Count);
		}
		set { miKnownComplete = value; }
	}
	/// <summary>
	/// Fragments are not compacted here, so emptiness is judged on the raw list.
	/// </summary>
	public bool IsEmpty => mFrags.Count == 0 && !miKnownComplete;
	public Coverage Inverse {
		get {
			Coverage inv = new Coverage(Poly);
			if (IsComplete) return inv;
			// The inverse of an empty coverage is the whole polyline, set by flag instead of by a
			// fragment.
			if (IsEmpty) { inv.IsComplete = true; return inv; }
			double last = 0;
			foreach (Frag f in mFrags) {
				if (!last.EQ(f.Start)) inv.AddFrag(last, f.Start);
				last = f.End;
			}
			if (!last.EQ(Poly.Count)) inv.AddFrag(last, Poly.Count);
			return inv;
		}
	}

	public List<Pline> GetCoveredShape() {
		List<Pline> result = new List<Pline>();
		if (IsComplete) result.Add(Poly.Clone());
		else result.AddRange(mFrags.Select(f => Poly.Slice(f.Start, f.End, iNeverClose: true)));

		// If result is closed in a loop, join the last piece with the first.
		// The loop will likely be in two parts, since start is at the "seam" of the Pline.
		// This is the only place where we roll up len-1 end of the list to the front, so just look here...
		if (result.Count > 1)
			if (result[0].P1.EQ(result.Final().P2)) {
				result.Final().Append(result[0]);
				result.RemoveAt(0);
			}
		return result;
	}

	public override string ToString() {
		if (mDirty) Compact();
		StringBuilder sb = new StringBuilder();
		foreach (Frag f in mFrags) {
			if (sb.Length > 0) sb.Append(' ');
			sb.AppendFormat("{0}:{1}", f.Start.ToS(), f.End.ToS());
		}
		return sb.ToString();
	}

	struct Frag : System.IComparable<Frag> {
		public double Start, End;

		public int CompareTo(Frag other) {
			if (Start < other.Start) return -1;
			if (Start > other.Start) return 1;
			return 0;
		}
	}
	bool mDirty;
	readonly List<Frag> mFrags = new List<Frag>();
	public void AddFrag(double start, double end) {
		// Zero-length fragments are dropped. Bounds allow 1e-6 of slack on either side of
		// 0..Poly.Count.
		if (start.EQ(end)) return;
		if (start < -1e-6 || end > Poly.Count + 1e-6 || end < start)
			throw new ArgumentException("0 <= start <= end <= poly.count");
		mFrags.Add(new Frag() { Start = start, End = end });
		mDirty = true;
	}

	void Compact() {
		// Sorting by Start lets each fragment be merged only with the one before it.
		mFrags.Sort();
		// Walking forwards, a merged entry is compared again with the next one after RemoveAt
		// shrinks the list.
		for (int i = 1; i < mFrags.Count; i++) {
			// Merge two frags?
			Frag end = mFrags[i], last = mFrags[i - 1];
			// Fragments that overlap or come within 1e-6 are joined. For 0:1.5 and 1.5:2, the
			// result is 0:2.
			if (last.End > end.Start - 1e-6) {
				last.End = Math.Max(last.End, end.End);
				mFrags[i - 1] = last;
				mFrags.RemoveAt(i);
				i--;
			}
		}
		mDirty = false;
	}

	Pline Poly { get; set; }
	/// <summary>Update coverage piece with tool</summary>
	public void Cover(Pline tool) => CoverageComputer.Accumulate(this, Poly, new Pline[] { tool });
	/// <summary>Update coverage with multiple tools</summary>
	public void Cover(IEnumerable<Pline> tools) => CoverageComputer.Accumulate(this, Poly, tools);
}
