/*
 * Places a block's entities under a transform matrix without copying them. Meshes and outer points
 * are produced on demand with that matrix applied, and transforming the insert only composes the
 * matrix and drops the cached points.
 */
namespace Flux;

/// <summary>
/// Logic for a single block insertion in a model3
/// </summary>
public class E3Insert : Entity3 {
	readonly Block3 mBlock;
	Matrix3 mXfm;

	public Block3 Block => mBlock;

	public Matrix3 Xfm {
		get => mXfm;
		set => mXfm = value;
	}

	private Point3f[] _OuterPoints;

	public E3Insert(Block3 block, Matrix3 mat) {
		mBlock = block;
		mXfm = mat;
	}

	public IEnumerable<Mesh3> GetMeshes() {
		foreach (var e in mBlock.Ents) {
			if (e is E3Surface ds) {
				var mesh = ds.Surface.Mesh3;
				if (mesh == null) continue;
				// The mesh is cloned before it is transformed, so the block's shared mesh stays
				// unchanged; with an identity matrix the original mesh is returned.
				if (!Xfm.IsIdentity) {
					mesh = BA.Clone(mesh);
					mesh.Xform(Xfm);
				}
				yield return mesh;
				continue;
			}

			if (e is E3Insert di)
				foreach (var raw in di.GetMeshes()) {
					var mesh2 = raw;
					if (!Xfm.IsIdentity) {
						mesh2 = BA.Clone(mesh2);
						mesh2.Xform(Xfm);
					}
					yield return mesh2;
				}
		}
	}

	public override Point3f[] OuterPoints {
		get {
			if (_OuterPoints == null) {
				var pts = new List<Point3f>();
				mBlock.Ents.ForEach(a => pts.AddRange(a.OuterPoints));
				mXfm.Transform(pts);
				_OuterPoints = pts.ToArray();
			}
			return _OuterPoints;
		}
	}

	protected override void XformImp(Matrix3 mat) { mXfm *= mat; _OuterPoints = null; }

	[Used]
		E3Insert() { }
}
