/*
 * Wraps either a Mesh3 or a CMesh as a model entity; the outer points come from whichever one is
 * set and are cached until the next transform.
 */
namespace Flux;

/// <summary>
/// Create a Mesh3 into a "stamped entity" that can appear inside a Model3.
/// </summary>
public class E3Mesh : Entity3 {
	readonly Mesh3 mMesh;
	CMesh mCMesh;
	Point3f[] _outerPoints;
	Vector3f[] mNormals;

	public Mesh3 Mesh => mMesh;
	public CMesh CMesh => mCMesh;

	public override Point3f[] OuterPoints => _outerPoints ??=
		mMesh != null ? mMesh.Position.ToArray() : mCMesh.Pts.ToArray();

	public E3Mesh(Mesh3 mesh) {
		mMesh = mesh;
	}

	public E3Mesh(CMesh mesh) {
		mCMesh = mesh;
	}

	protected override void XformImp(Matrix3 xfm) {
		_outerPoints = null;
		if (mCMesh != null)
			mCMesh *= xfm;
		else if (xfm.IsPureTranslation)
			mMesh.Xform(xfm);
		else {
			// The normals are converted once and kept. Each non-translation transform then updates
			// them cumulatively and passes them to XformPositions.
			mNormals ??= mMesh.Normal.Select(a => (Vector3f)a).ToArray();
			xfm.Transform(mNormals);
			mMesh.XformPositions(xfm, mNormals);
		}
	}

	[Used]
		E3Mesh() { }
}
