/*
 * Holds the segment list used by the visibility sweeps. Each polyline is made counter-clockwise,
 * discretized and cut into a closed ring of segments, with ids counted from 1 across all polylines
 * and NaN segments dropped.
 */
namespace Flux
{
	class FSegStore
	{
		private readonly List<FSeg> mSegs;
		
		public FSegStore(IEnumerable<Pline> plines)
		{
			mSegs = new ();
			var id = 0;
			foreach (var pline in plines.Select( a => a.EnsureCCW() ))
			{
				var points = pline.Discretize(1, 0).Select( a => new Point2f(a.X, a.Y));
				points.ForEachPairCircular( (a, b) => mSegs.Add(new FSeg(a, b, ++id)));
			}
			var removed = 0;
			// Walking backwards keeps the indices of unvisited segments valid during removal.
			for (var i = mSegs.Count - 1; i >= 0; --i)
				if (mSegs[i].IsCorrupt)
				{
					mSegs.RemoveAt(i);
					++removed;
				}
			if (removed > 0 && BA.DeveloperMC)
				FX.Out(EOut.Warning, $"Got {removed} fsegs");
		}

		public FSegStore(IEnumerable<FSeg> segs) { mSegs = segs.ToList(); }

		public IEnumerable<FSegRange> OrientedSegs (Matrix2 xfm) => mSegs.Select( a => new FSegRange(a, xfm));

		/// <summary>
		/// Untangled segments get ids starting at 1, so each of them has its own id.
		/// </summary>
		public FSegStore Untangled() => new (UntangleSeg.Untangle(mSegs.Select( a => (a.A, a.B))).Select( (a, i) => new FSeg(a.Item1, a.Item2, i + 1)));
	}
}
