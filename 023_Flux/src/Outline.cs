/*
 * Outline keeps an array of polylines, each passed through Freeze, and never changes it after
 * construction. Move, Rotate, Xform, Offset and the other transforms work on Clone results or new
 * plines and return a new Outline. Bound, ExactBound and OBBSize are computed on first read and
 * cached in fields. ComputeNFP builds no-fit polygons from every pair of closed plines and unions
 * them. GetStepValues probes such an NFP with horizontal and vertical rays to get lattice step
 * widths.
 */
namespace Flux
{
	public class Outline
	{
		#region Private Fields

		private readonly Pline[] mPlines;
		/// <summary>
		/// Empty and Zero mean "not computed yet", so an outline whose real OBB size is zero
		/// recomputes it on every read.
		/// </summary>
		private Bound2 mBound = Bound2.Empty;
		private Bound2d mBound2d = Bound2d.Empty;
		private Size2 _OBBSize = Size2.Zero;

		#endregion Private Fields

		#region Public Constructors

		public Outline(IEnumerable<Pline> plines) =>
			mPlines = plines.Select(a => a.Freeze()).ToArray();

		public Outline(params Pline[] plines) : this(plines.AsEnumerable())
		{
		}

		private Outline()
		{
		}

		#endregion Public Constructors

		#region Public Properties

		public double Area => mPlines.Sum(a => a.Area);

		/// <summary>
		/// This method calculates and returns integer-based bound of the Outline.
		/// </summary>
		public Bound2 Bound
		{
			get
			{
				if (mBound.IsEmpty)
				{
					mPlines.ForEach(a => mBound.Union(a.Bound));
				}
				return mBound;
			}
		}

		/// <summary>
		/// This method calculates and returns double-based bound of the Outline.
		/// </summary>
		public Bound2d ExactBound
		{
			get
			{
				if (mBound2d.IsEmpty)
				{
					mPlines.ForEach(a => mBound2d.Union(a.ExactBound));
				}
				return mBound2d;
			}
		}

		public bool IsEmpty => mPlines.Length == 0;

		/// <summary>
		/// Gets the extent of object oriented bounding box.
		/// </summary>
		public Size2 OBBSize
		{
			get
			{
				if (_OBBSize.IsZero)
				{
					var pts = new List<Point2>();
					foreach (var item in Plines)
					{
						// Curved plines are discretized at 0.1 so arcs add points to the OBB input
						// rather than only their ends.
						pts.AddRange(item.Discretize(0.1, 0));
					}
					_OBBSize = new OBBComputer(pts).OBBSize;
				}
				return _OBBSize;
			}
		}

		public IEnumerable<Pline> Plines => mPlines;

		public IEnumerable<Point2> RawPts => mPlines.SelectMany(a => a.RawPts);

		#endregion Public Properties

		#region Public Methods

		/// <summary>
		/// Obtains the widths of stepping for searching
		/// every possible position of no fit polygon.
		/// </summary>
		public static void GetStepValues(IList<Pline> nfp, out double xStep0,
			out double yStep0, out double xStep1, out double yStep1)
		{
			List<Point2> intsPts = [];
			foreach (var item in nfp)
				item.GetFastIntersections(Point2.Zero, 0, intsPts);
			// The ray runs from the origin along +X, so xStep0 is the nearest positive crossing;
			// with no positive crossing, Min on the empty sequence throws.
			xStep0 = intsPts.Select(a => a.X).Where(a => a > 0).Min();

			intsPts.Clear();
			foreach (var item in nfp)
				item.GetFastIntersections(Point2.Zero, Geo.HalfPI, intsPts);
			yStep0 = intsPts.Select(a => a.Y).Where(a => a > 0).Min();

			xStep1 = xStep0; yStep1 = yStep0;

			// m takes -1, 0 and 1. For m = 0 the probe sits at the origin and stops after its
			// first hit. For ±1 it walks outward, e.g. with xStep0 = 10 it tries x = 10, 20, …
			// until a probe finds no crossing on the positive side.
			for (int m = -1; m <= 1; m++)
			{
				for (int n = 1; ; n++)
				{
					Point2 sp = new(xStep0 * m * n, 0);
					intsPts.Clear();
					foreach (var item in nfp)
						item.GetFastIntersections(sp, Geo.HalfPI, intsPts);
					if (intsPts.Any(a => a.Y > 0))
					{
						yStep1 = Math.Max(yStep1, intsPts.Max(a => a.Y));
						if (m == 0) break;
					}
					else break;
				}
				for (int n = 1; ; n++)
				{
					Point2 sp = new(0, yStep0 * m * n);
					intsPts.Clear();
					foreach (var item in nfp)
						item.GetFastIntersections(sp, 0, intsPts);
					if (intsPts.Any(a => a.X > 0))
					{
						xStep1 = Math.Max(xStep1, intsPts.Max(a => a.X));
						if (m == 0) break;
					}
					else break;
				}
			}
		}

		public IList<Pline> ComputeNFP(Outline other)
		{
			List<Pline> nfp = new(mPlines.Length * other.mPlines.Length);
			foreach (var firstItem in mPlines.Where(x => x.IsClosed))
			{
				foreach (var secondItem in other.mPlines.Where(x => x.IsClosed))
				{
					nfp.AddRange(NFPComputer.Compute(firstItem, secondItem));
				}
			}
			// A single NFP piece, or none, is returned as computed without the Boolean union.
			if (nfp.Count > 1)
			{
				return Boolean.Union(nfp);
			}
			else
				return nfp;
		}

		public IList<Pline> ComputeNFPWithSelf() => ComputeNFP(this);

		public Outline Move(Vector2 vec) => new(mPlines.Select(a => a.Clone().Move(vec)));

		public Outline Offset(double dist, bool accurate, bool removeCurves = true)
		{
			// Only zero or positive distances are accepted; outward growth is expressed through
			// the sign passed to Pline.Offset.
			if (dist < 0)
				Except.CodingError(32);

			List<Pline> plines = new(mPlines.Length);
			foreach (var item in mPlines)
			{
				if (item.IsClosed)
				{
					if (accurate)
					{
						// Of the pieces the offset returns, the one with the largest bounding area
						// is kept.
						var pp = item.Offset(-dist).MaxBy(a => a.Bound.Area);
						if (removeCurves && pp.HasCurves)
							pp = pp.DiscretizeP(0.5);
						plines.Add(pp);
					}
					else
						plines.Add(OffsetPline(item, dist));
				}
				else
					plines.Add(item.GetWidenedPline(Math.Max(0.1, dist * 2), 0.5));
			}
			return new(plines);
		}

		public Outline RemoveCurves() => new(mPlines.Select(a => a.HasCurves ? a.DiscretizeP(0.5) : a));

		public Outline Rotate(double radians) => new(mPlines.Select(a => a.Clone().Rotate(radians)));

		public Outline RotateAndMove(double radians, Vector2 vec) =>
			new(mPlines.Select(a => a.Clone().Rotate(radians).Move(vec)));

		public Outline Simplify() => new(mPlines.Select(a => a.IsClosed ? PlineSimplifier.Simplify(a, true) : a));

		public Outline Union() => new(Boolean.Union(mPlines));

		/// <summary>
		/// Applies transformation
		/// </summary>
		public Outline Xform(Matrix2 xfm) => new(mPlines.Select(a => a.Clone().Xform(xfm)));

		public static Pline OffsetPline(Pline closedPline, double dist)
		{
			if (dist.IsZero())
			{
				if (closedPline.HasCurves)
					return new Pline(PlineSimplifier.Discretize(closedPline)) { IsClosed = true };
				else
					return closedPline;
			}

			// A larger outline gets fewer steps: diagonal 20 gives 30, diagonal 100 gives 6, which
			// is raised to 12.
			var steps = (int)Math.Max(12, 600 / closedPline.Bound.Diagonal);
			var aStep = Math.PI / steps;

			Pline pl;
			if (closedPline.HasCurves)
			{
				pl = new(PlineSimplifier.Discretize(closedPline))
				{
					IsClosed = true
				};
			}
			else
				pl = closedPline;

			// The 2 × steps points spaced π/steps apart form a polygon around a circle of radius
			// dist. The NFP against it grows the pline by that distance, and the largest-area
			// piece is taken as the offset.
			var nfp = NFPComputer.Compute(pl, new Pline(Enumerable.Range(0, steps * 2)
				.Select(a => Point2.Zero.RadialMove(dist, a * aStep))));
			return nfp.MaxBy(a => a.Bound.Area);
		}

		#endregion Public Methods
	}
}
