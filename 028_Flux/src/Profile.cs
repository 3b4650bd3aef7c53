
/*
 * Models a bent sheet profile as a chain of PrSeg segments, together with material, thickness,
 * K-factor, default bend radius, origin and rotation. ComputeSegEnds lays the segments out in 2D,
 * starting from a base segment, and ToPline turns the resulting inner end points and bend centres
 * into a closed outline of the sheet thickness. That outline is cached, and Dirty clears the
 * cache, resets every segment and raises Redraw. Edits to geometry, such as inserting, removing,
 * scaling or changing thickness, radius, origin or rotation, call Dirty. Changes to KFactor,
 * MatlName and ExtrudeLength do not.
 */
namespace Flux;

public class Profile {
	public Profile(string matlname, double thickness) {
		mMatlName = matlname;
		mThickness = thickness;
		// New profiles start with a K-factor of 0.35 and a default bend radius equal to the
		// thickness.
		mKFactor = 0.35;
		mRadius = thickness;
	}
	private Profile() {}

	public int Base => mBase;
	public int Count => mSegments.Count;
	public double ExtrudeLength { get => mExtrudeLength; set => mExtrudeLength = value; }
	public string MatlName { get => mMatlName; set => mMatlName = value; }
	/// <summary>
	/// The value is clamped to the Min and Max constants before it is stored.
	/// </summary>
	public double Thickness { get => mThickness; set => BA.Set(ref mThickness, value.Clamp(MinThickness, MaxThickness), Dirty); }
	public double KFactor { get => mKFactor; set => mKFactor = value.Clamp(MinKFactor, MaxKFactor); }
	public double Radius { get => mRadius; set => BA.Set(ref mRadius, value.Clamp(MinRadius, MaxRadius), Dirty); }
	public List<PrSeg> Segments => mSegments;
	public Point2 Origin {
		get => mOrigin;
		set {
			if (mOrigin.EQ(value)) return;
			mOrigin = value;
			Dirty();
		}
	}
	public double Rotation { get => mRotation; set => BA.Set(ref mRotation, value, Dirty); }
	public Pline Pline => _pline ??= ToPline();
	public Dictionary<string, string> MiscData { get => mMiscData; set => mMiscData = value; }

	/// <summary>
	/// Every segment adds its flat length. Only segments that have a Next segment also add the
	/// developed length of their bend, so the last segment adds none.
	/// </summary>
	public double UnfoldLength => mSegments.Sum(a => a.FlatLength + (a.Next == null ? 0 : a.BendDevelopedLength));

	public void ComputeSegEnds() {
		// An mBase of -1 or past the end means no base is set. In that case the longest segment
		// becomes the base, and ties keep the earlier index.
		if (mBase == -1 || mBase >= mSegments.Count) {
			mBase = 0;

			for (int i = 1; i < mSegments.Count; ++i)
				if (mSegments[i].Length > mSegments[mBase].Length)
					mBase = i;
		}
		double ang = 0;
		var org = Origin;
		var radians = Rotation.D2R();
		for (int i = mBase; i < mSegments.Count; i++) {
			var seg = mSegments[i];
			var dx = 0.0;
			// Each segment's drawn length is extended by the end correction of the bend before it
			// and the bend after it. The first segment has no bend before it, and the last has
			// none after it.
			if (i > 0) dx += GetEndCorrection(mSegments[i - 1]);
			if (i < mSegments.Count - 1) dx += GetEndCorrection(seg);
			seg.A = org;
			seg.B = org = org.RadialMove(seg.Length + dx, ang);
			// The running point org stays unrotated. Only the stored copies are rotated about
			// Origin by Rotation.
			seg.A = seg.A.Rotate(Origin, radians);
			seg.B = seg.B.Rotate(Origin, radians);
			var nxt = Point2.Zero;
			if (seg.Hem) {
				// A hem steps back by thickness plus radius and then crosses over. The side it
				// crosses to depends on the sign of the angle, so the next segment starts on the
				// folded-over side.
				var t = org.RadialMove(Thickness + seg.Radius, ang + Math.PI);
				nxt = seg.Angle > 0
					? t.RadialMove(Thickness + seg.Radius, ang + Math.PI / 2)
					: t.RadialMove(seg.Radius, ang - Math.PI / 2);
			}
			ang += seg.Angle.D2R();
			if (seg.Hem) {
				org = seg.Angle > 0
					? nxt.RadialMove(Thickness + seg.Radius, ang - Math.PI / 2)
					: nxt.RadialMove(seg.Radius, ang + Math.PI / 2);
				org = org.RadialMove(Thickness + seg.Radius, ang + Math.PI);
			}
		}
		ang = 0;
		org = Origin;
		// Segments before the base are walked backwards from Origin with negated angles. Each
		// one's B end is fixed first, and its A end is found by moving back along the segment.
		for (int i = mBase - 1; i >= 0; i--) {
			var seg = mSegments[i];
			var dx = 0.0;
			if (i > 0) dx += GetEndCorrection(mSegments[i - 1]);
			if (i < mSegments.Count - 1) dx += GetEndCorrection(seg);
			var nxt = Point2.Zero;
			if (seg.Hem) {
				var t = org.RadialMove(Thickness + seg.Radius, ang);
				nxt = seg.Angle > 0
					? t.RadialMove(Thickness + seg.Radius, ang + Math.PI / 2)
					: t.RadialMove(seg.Radius, ang - Math.PI / 2);
			}
			ang += -seg.Angle.D2R();
			if (seg.Hem) {
				org = seg.Angle > 0
					? nxt.RadialMove(Thickness + seg.Radius, ang - Math.PI / 2)
					: nxt.RadialMove(seg.Radius, ang + Math.PI / 2);
				org = org.RadialMove(Thickness + seg.Radius, ang);
			}
			seg.B = org;
			seg.A = org = org.RadialMove(seg.Length + dx, ang + Math.PI);
			seg.A = seg.A.Rotate(Origin, radians);
			seg.B = seg.B.Rotate(Origin, radians);
		}

	}

	public Action? Redraw;
	public void Dirty() {
		_pline = null;
		mSegments.ForEach(a=>a.Dirty());
		Redraw?.Invoke();
	}
	public double GetEndCorrection(PrSeg s, double fRadius = double.NaN) {
		if (s == null) return 0;
		if (double.IsNaN(fRadius)) fRadius = s.Radius;
		// d is the angle between the two legs. For example, a 120° bend gives d = 60°, and with
		// thickness 1 and radius 1 the result is 2 × (cot 30° − 1) ≈ 1.464.
		var d = Math.PI - Math.Abs(s.Angle.D2R());
		if (s.Angle >= 0) {
			// Legs that are almost straight (d under 0.2°) need no correction. For positive
			// angles, bends of about 90° or less also get none.
			if (d < 0.2.D2R() || d > Math.PI/2 - 0.001) return 0;
			return (Thickness + fRadius) * (1 / Math.Tan(d / 2) - 1);
		} else {
			if (d < 0.2.D2R()) return 0;
			// For negative bends of about 90° or less, the correction is −thickness ×
			// tan(|angle|/2).
			if (d > Math.PI/2 - 0.001) return -Thickness * Math.Tan((Math.PI - d) / 2);
			return (fRadius) * (1 / Math.Tan(d / 2) - 1) - Thickness;
		}
	}
	public int GetClosestSeg(Point2 pt) {
		// Measures the distance from pt to each segment's inner line Ain–Bin and returns the index
		// whose distance is closest to zero.
		return Segments.Select(a => pt.DistToLineSeg(a.Ain, a.Bin)).ClosestIndex(0);
	}
	public void InsertSeg(int n, PrSeg seg) {
		// An index past the end appends the segment, and the old last segment takes on the new
		// segment's radius.
		if (n >= mSegments.Count) {		// Inserted beyond end?
			n = mSegments.Count;
			mSegments[n - 1].Radius = seg.Radius;
		}
		mSegments.Insert(n, seg);
		// Inserting at or before the base shifts the base to the right, so it keeps pointing at
		// the same segment.
		if (n <= mBase) mBase++;
		Dirty();
	}
	public void Normalize() {
		if (mSegments.Count > 0) {
			var dr = mSegments[0].Radius;
			if (mSegments.All(a => a.Radius.EQ(dr))) {
				Radius = dr;
				// When every segment shares one radius, that value moves up to the profile Radius,
				// and each segment's own radius is set to NaN.
				mSegments.ForEach(a => { a.Radius = double.NaN; });
			}
		}
	}

	public void RemoveSegAt(int n) {
		if (n >= mSegments.Count) n = mSegments.Count - 1;
		mSegments.RemoveAt(n);
		// Removing the base itself, or a segment before it, moves the base left. If it drops to
		// -1, ComputeSegEnds picks the longest segment again.
		if (n <= mBase) mBase--;
		Dirty();
	}

	public void Scale(double scale) {
		foreach (var seg in Segments) {
			seg.Length *= scale;
			// Only segments marked NonStdRadius have their own radius scaled.
			if (seg.NonStdRadius) seg.Radius *= scale;
		}
		Dirty();
	}

	public bool SimilarTo(Profile prf) {
		if (MatlName != prf.MatlName || !Thickness.EQ(prf.Thickness)) return false;
		if (!KFactor.EQ(prf.KFactor) || !Radius.EQ(prf.Radius)) return false;
		if (mSegments.Count != prf.Segments.Count) return false;
		for(int i=0; i<mSegments.Count; ++i) {
			var s = mSegments[i];
			var d = prf.mSegments[i];
			if (!s.Length.EQ(d.Length) || !s.Radius.EQ(d.Radius) || !s.Angle.EQ(d.Angle)) return false;
			if (s.BumpSteps != d.BumpSteps || s.DimStyle != d.DimStyle) return false;
			if (s.Hem && !s.HemGap.EQ(d.HemGap)) return false;
		}
		return true;
	}
	/// <summary>
	/// Rounds the stored values but does not call Dirty itself.
	/// </summary>
	public void RoundOff(int decimals) {
		foreach (var s in mSegments) {
			s.Length = s.Length.Round(decimals);
			s.Radius = s.Radius.Round(decimals);
			s.Angle = s.Angle.Round(decimals);
		}
	}

	Pline ToPline() {
		Pline pl = new() {
			IsClosed = true
		};
		var n = Segments.Count;
		// The first pass runs along one side of the sheet, offset by half the thickness. After
		// every non-flat segment except the last, it adds an arc around that segment's bend
		// centre.
		for (int i = 0; i < n; ++i) {
			var ps = Segments[i];
			var ang = ps.Slope.D2R() + Math.PI / 2;
			pl.Add(ps.Ain.RadialMove(mThickness / 2, ang));
			var pt1 = ps.Bin.RadialMove(mThickness / 2, ang);
			if (i != n - 1 && !ps.IsFlat)
				pl.Add(pt1, ps.Cen, ps.Angle > 0);
			else
				pl.Add(pt1);
		}
		// The return pass runs along the opposite side in reverse order. Its arcs use the previous
		// segment's centre with the direction flag inverted, which closes the loop.
		for (int i = n - 1; i >= 0; --i) {
			var ps = Segments[i];
			var ang = ps.Slope.D2R() - Math.PI / 2;
			pl.Add(ps.Bin.RadialMove(mThickness / 2, ang));
			var pt1 = ps.Ain.RadialMove(mThickness / 2, ang);
			if (i != 0 && !ps.Prev.IsFlat)
				pl.Add(pt1, ps.Prev.Cen, ps.Prev.Angle < 0);
			else
				pl.Add(pt1);
		}
		pl.IsFrozen = true;
		return pl;
	}

	public const double MinRadius = 0.01;
	public const double MaxRadius = 1000.0;
	public const double MinThickness = 0.1;
	public const double MaxThickness = 25.0;
	public const double MinKFactor = 0.01;
	public const double MaxKFactor = 0.99;

	double mExtrudeLength;
	string mMatlName;
	double mThickness;
	double mKFactor;
	double mRadius;
	private int mBase = -1;
	private List<PrSeg> mSegments = [];
	private Point2 mOrigin;
	private double mRotation;
	Pline? _pline;
	Dictionary<string, string>? mMiscData;
}
