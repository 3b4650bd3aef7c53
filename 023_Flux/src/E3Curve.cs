namespace Flux;

/// <summary>
/// A 3D curve that can appear inside a Model3.
/// </summary>
public class E3Curve : Entity3 {
	readonly Curve3 mCurve;
	Point3f[] _outerPts;

	public E3Curve(Curve3 curve) {
		mCurve = curve;
		// Curves default to black rather than the layer colour.
		Color = Color32.Black;
	}

	public Curve3 Curve => mCurve;

	/// <summary>
	/// The curve is sampled with tolerance 1 once, and the result is cached until the next
	/// transform.
	/// </summary>
	public override Point3f[] OuterPoints => _outerPts ??= mCurve.Discretize(1).Select(a => (Point3f)a).ToArray();

	protected override void XformImp(Matrix3 xfm) { mCurve.Xform(xfm); _outerPts = null; }
}
