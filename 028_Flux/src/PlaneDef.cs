namespace Flux {
	/// <summary>
	/// Infinite plane A*x + B*y + C*z + D = 0 with (A,B,C) the unit normal.
	/// </summary>
	public readonly struct PlaneDef {
		public readonly double A, B, C, D;

		/// <summary>Plane through three points, its normal by the right-hand rule.</summary>
		public PlaneDef(Point3 p0, Point3 p1, Point3 p2) : this(p0, (p1 - p0) * (p2 - p0)) { }

		/// <summary>Plane through a point with the given normal.</summary>
		public PlaneDef(Point3 pt, Vector3 normal) {
			double len = normal.Length;
			if (len < 1e-12) { A = B = C = D = 0; return; }
			A = normal.X / len; B = normal.Y / len; C = normal.Z / len;
			D = -(A * pt.X + B * pt.Y + C * pt.Z);
		}

		/// <summary>False when the defining points were collinear or the normal was zero.</summary>
		public bool Valid => A != 0 || B != 0 || C != 0;

		public Vector3 Normal => Geo.V3(A, B, C);

		/// <summary>Distance of pt from the plane, positive on the side the normal points to.</summary>
		public double SignedDist(Point3 pt) => A * pt.X + B * pt.Y + C * pt.Z + D;

		public double Dist(Point3 pt) => Math.Abs(SignedDist(pt));

		/// <summary>Where the line through a and b meets the plane; Point3.Nil when parallel.</summary>
		public Point3 Intersect(Point3 a, Point3 b) {
			double da = SignedDist(a), db = SignedDist(b);
			if ((da - db).IsZero()) return Point3.Nil;
			return a + (b - a) * (da / (da - db));
		}

		/// <summary>Foot of the perpendicular from pt.</summary>
		public Point3 Snap(Point3 pt) => pt - Normal * SignedDist(pt);

		/// <summary>The part of v lying in the plane.</summary>
		public Vector3 Snap(Vector3 v) => v - Normal * v.Dot(Normal);

		public override string ToString() => $"{A},{B},{C},{D}";
	}
}
