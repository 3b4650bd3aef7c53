namespace Flux;

/// <summary>
/// Packs entity, contour and edge indices into shorts, so each index must fit in 16 bits; Null uses
/// -1 for all three.
/// </summary>
public readonly struct EdgeId {
	public static EdgeId Null = new EdgeId(-1, -1, -1);
	/// <summary>Number of the coding-error message for a point that lies on no edge.</summary>
	static class CE { public const int Failed = 39; }

	public EdgeId(Model3 model, int ent, int contour, Point3 on) {
		mNEnt = (short)ent;
		mNContour = (short)contour;
		var plane = (E3Plane)model.Entities[ent];
		var pline = plane.GetContour(contour);

		// Picks the first edge of the contour that passes within 1e-6 of the point and has it
		// strictly inside, not at an endpoint; throws if none qualifies.
		for (int i = 0; i < pline.Count; i++) {
			mNEdge = (short)i;
			var edge = new EdgeId(mNEnt, mNContour, mNEdge);
			plane.GetEdgeEndpoints(edge, out var pt0, out var pt1);

			// must lie within 1 micron of the edge
			if (on.DistToLineSq(pt0, pt1) > 1e-12)
				continue;

			// should lie not near the corners
			double t = on.LieOn(pt0, pt1);
			// Rejects points within a millionth of the edge length of either end, where two edges
			// would both match.
			if (!(t is > 1e-6 and < 0.999999))
				continue;

			return;
		}

		throw new CodingError(CE.Failed);
	}

	public EdgeId(int ent, int contour, int edge) {
		mNEnt = (short)ent;
		mNContour = (short)contour;
		mNEdge = (short)edge;
	}

	readonly short mNEnt;
	readonly short mNContour;
	readonly short mNEdge;


	public short NEnt { get => mNEnt; }
	public short NContour { get => mNContour; }
	public short NEdge { get => mNEdge; }

	/// <summary>
	/// Useful for debugging.
	/// </summary>
	public override string ToString() {
		return $"{NEnt}:{NContour}:{NEdge}";
	}
}
