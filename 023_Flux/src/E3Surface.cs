namespace Flux;

/// <summary>
/// Create a Surface into a "stamped entity" that can appear inside a Model3.
/// </summary>
public class E3Surface : Entity3 {
	Point3f[] _outerPoints;
	Surface mSurf;

	protected E3Surface() { }

	public E3Surface(Surface surf) {
		if (surf == null)
			throw new ArgumentNullException(nameof(surf));

		// A trim curve already owned by another surface is cloned so that every curve here is
		// marked used by this surface alone.
		if (surf.Trims != null) {
			foreach (var contour in surf.Trims)
				for (int i = 0; i < contour.Curves.Count; i++) {
					var curve = contour.Curves[i];
					if (curve.IsUsed)
						contour.Curves[i] = curve = BA.Clone(curve);

					curve.IsUsed = true;
				}
		}

		mSurf = surf;
	}

	/// <summary>
	/// Breadth-first walk over shared-edge neighbours; the result always contains this surface
	/// itself.
	/// </summary>
	public HashSet<E3Surface> GetConnectedEnts() {
		var connected = new HashSet<E3Surface> { this };
		var work = new Queue<E3Surface> { this };

		while (work.Count > 0) {
			var dequeued = work.Dequeue();
			foreach (var es in dequeued.GetNeighbors()) {
				if (connected.Add(es))
					work.Add(es);
			}
		}
		return connected;
	}

	/// <summary>Return the surfaces sharing an edge pair with this one</summary>
	public HashSet<E3Surface> GetNeighbors() {
		var set = new HashSet<E3Surface>();

		// connection map only exists in the model
		if (Model == null)
			return set;

		var dict = Model.EdgeIdToEntity;

		if (Model == null)
			return set;

		// Two surfaces are neighbours when a curve's EdgeId and PairId map to them; pairs where
		// either id is unmapped are skipped.
		foreach (var curve in Model.EnumCurves()) {
			if (dict.TryGetValue(curve.EdgeId, out var ent0) && dict.TryGetValue(curve.PairId, out var ent1)) {
				if (ent0 == this)
					set.Add(ent1);
				else if (ent1 == this)
					set.Add(ent0);
			}
		}

		return set;
	}

	/// <summary>
	/// The cached outer points and bound are dropped, so they are rebuilt from the new surface.
	/// </summary>
	public void ReplaceSurface(Surface surf) {
		mSurf = surf;
		_outerPoints = null;
		mFlags &= ~E3Flags.BoundValid;
	}

	protected override void XformImp(Matrix3 xfm) {
		mSurf.Xform(xfm);
		_outerPoints = null;
	}

	public override Point3f[] OuterPoints {
		get {
			if (_outerPoints == null) {
				var pts = new List<Point3f>();
				mSurf.GetOuterPoints(pts);
				_outerPoints = pts.ToArray();
			}
			return _outerPoints;
		}
	}

	public Surface Surface => mSurf;
}
