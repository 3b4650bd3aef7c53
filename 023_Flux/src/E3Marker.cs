namespace Flux;

/// <summary>
/// A Marker is a grouping of points in space that are to be interpreted visually.
/// </summary>
public class E3Marker : Entity3 {
	readonly Point3[] mPts;
	Point3f[] _outerPoints;                  // cached
	
	public IList<Point3> Pts => mPts;

	/// <summary>
	/// Cached on first use; XformImp clears the cache so it follows transformed points.
	/// </summary>
	public override Point3f[] OuterPoints => _outerPoints ??= mPts.Select(a => (Point3f)a).ToArray();

	public E3Marker(IEnumerable<Point3> pts) {
		mPts = pts.ToArray();
	}

	protected override void XformImp(Matrix3 xfm) {
		xfm.Transform(mPts);
		_outerPoints = null; 
	}

	[Used]
	E3Marker() { }
}
