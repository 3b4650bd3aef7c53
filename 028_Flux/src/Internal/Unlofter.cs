namespace Flux.Internal {
	/// <summary>
	/// Inverts a surface's evaluation: finds the (u, v) whose point lies nearest a given 3D point,
	/// by a coarse grid search over the domain refined with Gauss-Newton steps.
	/// </summary>
	internal class Unlofter {
		const int cGrid = 16;
		readonly Surface mSurf;
		readonly UVDomain mDomain;
		readonly Point3[,] mSamples = new Point3[cGrid + 1, cGrid + 1];

		public Unlofter(Surface surf) {
			mSurf = surf;
			mDomain = surf.Domain;
			for (int i = 0; i <= cGrid; i++)
				for (int j = 0; j <= cGrid; j++)
					mSamples[i, j] = surf.Evaluate(U(i), V(j));
		}

		double U(int i) => mDomain.U0 + mDomain.USpan * i / cGrid;
		double V(int j) => mDomain.V0 + mDomain.VSpan * j / cGrid;

		/// <summary>Outlines of the sampling tiles, as line pairs.</summary>
		public List<Point3f> GetTileOutlines() {
			var r = new List<Point3f>();
			for (int i = 0; i <= cGrid; i++)
				for (int j = 0; j <= cGrid; j++) {
					if (i < cGrid) { r.Add((Point3f)mSamples[i, j]); r.Add((Point3f)mSamples[i + 1, j]); }
					if (j < cGrid) { r.Add((Point3f)mSamples[i, j]); r.Add((Point3f)mSamples[i, j + 1]); }
				}
			return r;
		}

		public Point2 GetUV(Point3 pt) {
			int bi = 0, bj = 0;
			double best = double.MaxValue;
			for (int i = 0; i <= cGrid; i++)
				for (int j = 0; j <= cGrid; j++) {
					double d = (mSamples[i, j] - pt).LengthSquared;
					if (d < best) { best = d; bi = i; bj = j; }
				}
			double u = U(bi), v = V(bj);
			double hu = Math.Max(mDomain.USpan, 1e-9) * 1e-6, hv = Math.Max(mDomain.VSpan, 1e-9) * 1e-6;
			for (int iter = 0; iter < 30; iter++) {
				Point3 p = mSurf.Evaluate(u, v);
				Vector3 r = pt - p;
				Vector3 su = (mSurf.Evaluate(u + hu, v) - p) * (1 / hu);
				Vector3 sv = (mSurf.Evaluate(u, v + hv) - p) * (1 / hv);
				double a = su.Dot(su), b = su.Dot(sv), c = sv.Dot(sv);
				double ru = su.Dot(r), rv = sv.Dot(r);
				double det = a * c - b * b;
				if (Math.Abs(det) < 1e-20) break;
				double du = (c * ru - b * rv) / det, dv = (a * rv - b * ru) / det;
				u = Math.Max(mDomain.U0, Math.Min(mDomain.U1, u + du));
				v = Math.Max(mDomain.V0, Math.Min(mDomain.V1, v + dv));
				if (Math.Abs(du) < hu && Math.Abs(dv) < hv) break;
			}
			return new Point2(u, v);
		}
	}
}
