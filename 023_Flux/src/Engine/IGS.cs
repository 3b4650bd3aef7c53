namespace Flux.Internal;

/// <summary>
/// IGES entity types, numbered as the IGES 5.3 format numbers them.
/// </summary>
public enum IGS
{
	Unknown = 0,
	Arc = 100,
	CompositeCurve = 102,
	ConicArc = 104,
	CopiousData = 106,
	Plane = 108,
	Line = 110,
	PolynomialCurve = 112,
	Point = 116,
	RuledSurface = 118,
	SurfaceOfRevolution = 120,
	TabulatedCylinder = 122,
	Matrix = 124,
	RBSplineCurve = 126,
	RBSplineSurface = 128,
	Boundary = 141,
	CurveOnSurface = 142,
	BoundedSurface = 143,
	TrimmedSurface = 144,
	Manifold = 186,
	PlaneSurface = 190,
	Cylinder = 192,
	Toroid = 198,
	GeneralNote = 212,
	SubfigureInstance = 408,
	Loop = 508,
	Face = 510,
}
