namespace Flux;

/// <summary>
/// Check if the gap is too small to cut by two lines or the common line length
/// is longer than the practical length.
/// </summary>
internal class CLValidator : Scanner<CLValidator.PEdge>
{
	#region Private Fields

	private const double Delta = 1e-4;
	private readonly double mLimit;

	private readonly HashSet<Point2> mCommonlineNodes = [];
	private readonly HashSet<Point2> mArcEnds = [];
	private readonly List<Segment> mArcs = [];
	private double mCLLength;

	#endregion Private Fields

	#region Public Constructors

	public CLValidator(double kerfWidth, double partGap) : base(false, 1e-3)
	{
		IntersectionChecks = false;   // If no intersection, no need to handle it
		// The smallest allowed gap is the part gap capped below by half of it or three kerfs: kerf
		// 0.2 and gap 2 give min(2, max(0.6, 1)) = 1.
		mLimit = Math.Min(partGap, Math.Max(kerfWidth * 3, partGap / 2));
	}

	#endregion Public Constructors

	#region Public Methods

	/// <summary>
	/// If kerf for all parts are the same and lead-in/-out is none, CL or CL-free can be
	/// dependent on Arc-in-Arc arrangement. In these cases, total combined
	/// cut time remains the same but CL cut may make it a little faster
	/// if distances are close enough.
	///
	/// Returns relative common line length out of current cell (i.e., 0 if CL-free).
	/// </summary>
	public double GetCommonlineLength(NestCell cell, Outline kwOutline)
	{
		Reset();
		mCommonlineNodes.Clear();
		mArcEnds.Clear();
		mArcs.Clear();
		mCLLength = 0;
		double ss = Math.Sin(BiasAngle);
		double cc = Math.Cos(BiasAngle);
		var nestInserts = new NestInsert[cell.Units.Length];
		double arcTol = mLimit / 10;
		// Each unit is placed four times, at its own spot and shifted by XButt and YButt, so seams
		// between neighbouring cells are checked. The running count tags each copy.
		short nest = 0;
		for (int k = 0; k < nestInserts.Length; k++)
		{
			var unit = cell.Units[k];
			Point2 sp = Geo.P2(unit.Shift.X, unit.Shift.Y);
			var outline = unit.Angle.IsZero() ? kwOutline : kwOutline.Rotate(unit.Angle);
			for (int i = 0; i < 2; i++)
			{
				for (int j = 0; j < 2; j++)
				{
					Vector2 tt = new(sp.X + j * cell.XButt, sp.Y + i * cell.YButt);
					foreach (var item in outline.Plines)
					{
						foreach (var kw in item.Segs)
						{
							// Segments shorter than just under 1e-3 are skipped; this matches the
							// scanner tolerance given to the base class.
							if (kw.Length < 1e-3 * .999) continue;  // Very small segments are not considered
							var seg = kw.Translated(tt).Rotated(ss, cc);
							if (seg.IsCurved)
							{
								#region Discretizing arcs
								double r = seg.Radius;
								double span = seg.AngularSpan;
								// Arcs become chords within arcTol. Each chord keeps the index of
								// its source arc so later checks use the true arc.
								int steps = Geo.GetArcSteps(r, span, arcTol, 0, true, 3);
								double a = seg.Center.AngleTo(seg.A);
								var aIncr = span / steps * (seg.IsCCW ? 1 : -1);
								var a11 = seg.A;
								// Stops before the last step, so the final chord back to the arc
								// end is not added.
								for (int m = 1; m < steps; m++)
								{
									a += aIncr;
									var pt = seg.Center.RadialMove(r, a);
									Add(new PEdge(new(a11, pt), nest, (short)mArcs.Count));
									a11 = pt;
								}
								mArcs.Add(seg);
								#endregion Discretizing arcs
							}
							else
								Add(new PEdge(seg, nest, -1));
						}
					}
					++nest;
				}
			}
		}
		RunScan();

		if (Quit) return 0;

		// Check if all ends of arc-in-arc are included in common lines
		if (mArcEnds.Any(pt => !mCommonlineNodes.Contains(pt))) return 0;
		// Average relative CL [0 ~ 1]
		return mCLLength / (4 * nestInserts.Length);
	}

	#endregion Public Methods

	#region Protected Methods

	protected override void OnEntering(PEdge edge)
	{
		// Arc chords never take part in common lines; only straight edges can share a cut.
		if (edge.ArcIndex >= 0) return;
		// First, create common lines
		foreach (var item in Active)
		{
			if (item.ArcIndex < 0 && edge.OutlineIndex != item.OutlineIndex &&
				edge.GetOverlap(item, out Point2 a, out Point2 b))
			{
				double len = a.DistTo(b);
				// Overlaps of 13 or more count as common lines. A shorter overlap ends the scan
				// and the result is 0.
				if (len > 12.999999)
				{
					mCLLength += len;
					// Critical assumption for acceptable nesting time
					// with respect to common line for CLFree situation:
					// the segments must be long to drop in common line
					mCommonlineNodes.Add(a.Round(3));
					mCommonlineNodes.Add(b.Round(3));
				}
				else
				{
					Quit = true;
					return;
				}
			}
		}
	}

	protected override void OnLeaving(PEdge edge)
	{
		foreach (var item in Active)
		{
			if (edge.OutlineIndex != item.OutlineIndex   // actually NestInsertIndex
				&& !(edge.XMax < item.XMin - mLimit || edge.XMin > item.XMax + mLimit))
			{
				var tuple = edge.GetDistance(item);
				double d = tuple.dist;
				var pt = tuple.pt;
				// First, a lazy condition, if valid common line was found, no more check is needed
				if (!pt.IsNil && mCommonlineNodes.Contains(pt.Round(3))) continue;
				// Parts are too close
				// Making it small to avoid complications of near-Commonline situations
				// Considering -1e-6 as /too close/ is to match very small CL/gap cases
				// where CLD value in results is 6-7e-7
				if (d > mLimit - 1e-6) continue;
				#region Arc-in-arc check
				// Pairs that are too close are still allowed when arcs share an end, or when an
				// arc end lies on a line. The ends are then stored, and at the end each one must
				// lie on a common line.
				if (edge.ArcIndex >= 0 || item.ArcIndex >= 0)
				{
					var seg1 = edge.ArcIndex >= 0 ? mArcs[edge.ArcIndex] : new(edge.A, edge.B);
					var seg2 = item.ArcIndex >= 0 ? mArcs[item.ArcIndex] : new(item.A, item.B);
					// First, check if Arc-in-Arc with common ends
					if (seg1.A.EQ(seg2.A) || seg1.A.EQ(seg2.B))
					{
						mArcEnds.Add(seg1.A.Round(3));
						continue;
					}
					else if (seg1.B.EQ(seg2.A) || seg1.B.EQ(seg2.B))
					{
						mArcEnds.Add(seg1.B.Round(3));
						continue;
					}
					// Check if Arc-in-Line with common end
					if (edge.ArcIndex < 0 || item.ArcIndex < 0)
					{
						var (arc, line) = seg1.IsCurved ? (seg1, seg2) : (seg2, seg1);
						if (line.DistTo(arc.A, false) < 1e-3)
						{
							// The stored point is the arc end that lies on the line.
							mArcEnds.Add(arc.A.Round(3));
							continue;
						}
						else if (line.DistTo(arc.B, false) < 1e-3)
						{
							mArcEnds.Add(arc.B.Round(3));
							continue;
						}
					}
				}
				#endregion Arc-in-arc check
				// Any other pair closer than mLimit makes the layout fail, and GetCommonlineLength
				// returns 0.
				Quit = true;
				return;
			}
		}
	}

	#endregion Protected Methods

	#region Internal Classes

	public class PEdge : Edge
	{
		#region Public Fields

		public readonly short OutlineIndex;
		public readonly short ArcIndex;
		public readonly float Slope;

		#endregion Public Fields

		#region Public Constructors

		public PEdge(Segment sd, short outlineIndex, short arcIndex) : base(sd)
		{
			OutlineIndex = outlineIndex;
			// Slopes run from -PI to PI, so edges that are parallel but point opposite ways differ
			// by PI; both tests accept that case.
			Slope = (float)sd.A.AngleTo(sd.B);
			ArcIndex = arcIndex;
		}

		#endregion Public Constructors

		#region Public Methods

		public bool GetOverlap(PEdge other, out Point2 ptA, out Point2 ptB)
		{
			ptA = ptB = Point2.Nil;
			if (Slope.EQ(other.Slope, Delta) || (Slope - other.Slope).Abs().EQ((float)Math.PI, Delta))
			{
				var d1 = other.A.DistToLine(A, B);
				// The tolerance is scaled by length to become a fraction of the parameter u along
				// AB.
				var dl11 = Delta / A.DistTo(B);
				if (d1.IsZero(Delta))
				{
					// Colinear
					var u1 = other.A.LieOn(A, B);
					var u2 = other.B.LieOn(A, B);
					// The other edge's ends are taken in the order of u, so each stays with its parameter.
					var (oa, ob) = u1 > u2 ? (other.B, other.A) : (other.A, other.B);
					if (u1 > u2) BA.Swap(ref u1, ref u2);
					if (u1 > 1 - dl11) return false;
					if (u2 < dl11) return false;  // This can't prevent the noisy behavior
					// The overlap is clipped to this edge, and each end comes from whichever
					// segment reaches less far.
					if (u1 < -dl11) ptA = A;
					else ptA = oa;
					if (u2 > 1 + dl11) ptB = B;
					else ptB = ob;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Tests if two edges intersect and if not, returns minimum distance between them.
		/// </summary>
		public (double dist, Point2 pt) GetDistance(PEdge other)
		{
			double GetDistanceBetweenLines()
			{
				double d1 = Math.Min(A.DistToLineSeg(other.A, other.B), B.DistToLineSeg(other.A, other.B));
				double d2 = Math.Min(other.A.DistToLineSeg(A, B), other.B.DistToLineSeg(A, B));
				return Math.Min(d1, d2);
			}

			#region Coincides with LineXLine except DIM_TOL and 0.0 returns to pt2/pt2_out
			if (Slope.EQ(other.Slope, Delta) || (Slope - other.Slope).Abs().EQ((float)Math.PI, Delta))
			{
				var d1 = other.A.DistToLine(A, B);
				var dl11 = Delta / A.DistTo(B);
				if (d1.IsZero(Delta))
				{
					// Colinear
					var u1 = other.A.LieOn(A, B);
					var u2 = other.B.LieOn(A, B);
					if (u1 > u2) BA.Swap(ref u1, ref u2);
					if (u1 > 1 + dl11)
					{
						return (Math.Min(B.DistTo(other.A), B.DistTo(other.B)), Point2.Nil);
					}
					else if (u2 < -dl11)
					{
						return (Math.Min(A.DistTo(other.A), A.DistTo(other.B)), Point2.Nil);
					}
					else if (u1 < dl11)
					{
						// other.A touches B,
						// Or above overlap case is handled in slope check
						return (0, A);
					}
					else if (u2 > 1 - dl11)
					{
						// other.B touches A
						return (0, B);
					}
					else
						return (0, other.A);
				}
				else
					return (GetDistanceBetweenLines(), Point2.Nil);
			}
			Point2 pt = new();
			if (Geo.LineXLine(A, B, other.A, other.B, out pt))
			{
				var u1 = pt.LieOn(A, B);
				var dl11 = Delta / A.DistTo(B);
				var u2 = pt.LieOn(other.A, other.B);
				var dl12 = Delta / other.A.DistTo(other.B);
				if (u1.Between(-dl11, 1 + dl11) && u2.Between(-dl12, 1 + dl12))
				{
					return (0, pt);
				}
				else
				{
					return (GetDistanceBetweenLines(), Point2.Nil);
				}
			}
			// Reached only when lines are not parallel within Delta yet LineXLine fails to find a
			// crossing.
			throw new UnexpectedException("Neither parallel nor intersecting lines!");
			#endregion Coincides with LineXLine except DIM_TOL and 0.0 returns to pt2/pt2_out
		}

		#endregion Public Methods
	}

	#endregion Internal Classes
}
