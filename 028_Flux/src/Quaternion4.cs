namespace Flux {
	/// <summary>
	/// Rotation quaternion, in memory as x,y,z,w: (x,y,z) = axis * sin(angle/2), w = cos(angle/2).
	/// </summary>
	public readonly struct Quaternion4 {
		public readonly double X, Y, Z, W;

		public static readonly Quaternion4 Identity = new Quaternion4(0, 0, 0, 1);

		public Quaternion4(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }

		/// <summary>Rotation by angle (radians) about axis.</summary>
		public Quaternion4(Vector3 axis, double angle) {
			var n = axis.Normalized();
			double s = Math.Sin(angle / 2);
			X = n.X * s; Y = n.Y * s; Z = n.Z * s; W = Math.Cos(angle / 2);
		}

		/// <summary>The rotation of a rotation matrix.</summary>
		public Quaternion4(Matrix3 rotation) => this = rotation.ToQuaternion();

		/// <summary>Rotation angle in radians.</summary>
		public double Angle => 2 * Math.Acos(Math.Max(-1, Math.Min(1, W)));

		/// <summary>Unit rotation axis (Z for no rotation).</summary>
		public Vector3 Axis {
			get {
				double len = Math.Sqrt(X * X + Y * Y + Z * Z);
				return len < 1e-12 ? Vector3.ZAxis : Geo.V3(X / len, Y / len, Z / len);
			}
		}

		public bool IsIdentity => Angle.IsZero();

		public bool EQ(Quaternion4 q) => X.EQ(q.X) && Y.EQ(q.Y) && Z.EQ(q.Z) && W.EQ(q.W);

		/// <summary>Rotation about X by x, then Y by y, then Z by z (radians), applied Z first.</summary>
		public static Quaternion4 FromAxisRotations(double x, double y, double z)
			=> new Quaternion4(Vector3.XAxis, x) * new Quaternion4(Vector3.YAxis, y) * new Quaternion4(Vector3.ZAxis, z);

		/// <summary>Composition: a * b rotates by b first, then by a.</summary>
		public static Quaternion4 operator *(Quaternion4 a, Quaternion4 b) => new Quaternion4(
			a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
			a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
			a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
			a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z);

		public override string ToString() => $"{X},{Y},{Z},{W}";
	}
}
