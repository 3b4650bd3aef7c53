namespace Flux;

/// <summary>
/// A sheet of text positioned in space and rendered as a billboard (always facing the camera).
/// </summary>
public class E3Billboard : Entity3 {
	readonly string mText;
	readonly Point3[] mPts;
	
	Point3f[] _OuterPoints;

	public string Text => mText;
	public IList<Point3> Pts => mPts;

	public override Point3f[] OuterPoints => _OuterPoints ??= mPts.Select(a => (Point3f)a).ToArray();

	public E3Billboard(string text, params Point3[] pts) {
		// The points are copied, so the caller's array is never transformed by Xform.
		mPts = pts.ToArray();
		mText = text;
		if (mPts.Length < 1)
			throw new ArgumentException("At least one point required for E3Bilboard");
	}

	/// <summary>
	/// The cached OuterPoints array is cleared here, so it is rebuilt from the transformed
	/// points.
	/// </summary>
	protected override void XformImp(Matrix3 xfm) { xfm.Transform(mPts); _OuterPoints = null; }

	[Used]
	E3Billboard() { }
}
