/*
 * Slices surfaces along an arbitrary plane by rotating the meshes to suit the plane and reusing
 * the aligned slicer across X. OrientedMesh holds the meshed surfaces with a lazily cached bound
 * and a centre, and makes rotated copies about that centre.
 */
using static System.Math;

namespace Flux
{
	class OrientedMesh
	{
		private Bound3 mBound = Bound3.Empty;
		private readonly List<Mesh3> mMeshes;

		public Quaternion4 Orientation { get; } = Quaternion4.Identity;

		public OrientedMesh (IEnumerable<Surface> surfs)
		{
			mMeshes = ToMesh3(surfs).ToList();
			Center = Bound.Midpoint;
		}

		/// <summary>
		/// Meshes are cloned before the transform so the source stays unchanged; the centre is
		/// carried over, not recomputed, and the orientation composes with the earlier one.
		/// </summary>
		private OrientedMesh (OrientedMesh mesh, Quaternion4 q)
		{
			var p = mesh.Center;
			var pos = new Vector3(p.X, p.Y, p.Z);
			var xfm = Matrix3.Translation(-pos)*Matrix3.Rotation(q)*Matrix3.Translation(pos);
			mMeshes = mesh.mMeshes.Select( a => a.Clone().Xform(xfm)).ToList();
			Orientation = q * mesh.Orientation;
			Center = p;
		}

		public Bound3 Bound
		{
			get
			{
				if (mBound.IsEmpty)
					mMeshes.ForEach( a => { mBound.Union(a.Bound); });
				return mBound;
			}
		}
		public Point3f Center { get; }

		public IEnumerable<Mesh3> Meshes => mMeshes;

		/// <summary>
		/// An identity rotation returns this same instance, not a copy.
		/// </summary>
		public OrientedMesh Oriented(Quaternion4 q) => !q.IsIdentity ? new OrientedMesh(this, q) : this;

		private IEnumerable<Mesh3> ToMesh3 (IEnumerable<Surface> surfaces) => surfaces.Select(TrimUtil.ToMesh);
	}

	class SimpleSlicer : IArbitraryMeshSlicer
	{
		private readonly List<Surface> mSurfaces;
		public SimpleSlicer(IEnumerable<Surface> surfs) { mSurfaces = surfs.ToList(); }

		public IEnumerable<Pline> GetSection(PlaneDef plane)
		{
			// The surfaces are meshed again on every call.
			var mesh = new OrientedMesh(mSurfaces);
			// Orient the surfs with the plane and slice along X
			var q = ComputePlaneOrientation(plane);
			mesh = mesh.Oriented(q);
			
			var slicer = new SimpleAlignedSlicer (mesh.Meshes);
			// The meshes were rotated about the centre, which stays in place; its X is used as the
			// slice ordinate.
			return slicer.GetSection(mesh.Center.X, true, null);
		}
		/// <summary>
		/// The reference is the world axis with the largest absolute normal component, Z on ties;
		/// e.g. (0, 0.6, 0.8) picks Z. The rotation is about axis*refAxis by the angle between the
		/// two, and a Y or Z reference then gets a further -90° turn about Z or Y.
		/// </summary>
		private static Quaternion4 ComputePlaneOrientation(PlaneDef plane)
		{
			var axis = plane.Normal;
			var refAxis = Vector3.ZAxis;
			var absAxis = Abs(axis.X); var absRefAxis = Abs(axis.Y); var absRef2 = Abs(axis.Z);
			if (absAxis > absRefAxis && absAxis > absRef2)
				refAxis = Vector3.XAxis;
			else if (absRefAxis > absAxis && absRefAxis > absRef2)
				refAxis = Vector3.YAxis;
			var q = new Quaternion4(axis*refAxis, Geo.Acos(axis.Dot(refAxis)));
			if (refAxis.EQ(Vector3.YAxis))
				q = new Quaternion4(Vector3.ZAxis, -90.D2R()) * q;
			if (refAxis.EQ(Vector3.ZAxis))
				q = new Quaternion4(Vector3.YAxis, -90.D2R()) * q;
			return q;
		}
	}
}
