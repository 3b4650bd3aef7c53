/*
 * View models that draw each kind of entity. A factory picks the view model class from the
 * entity's runtime type. The base class supplies color, mood and shading, and the subclasses draw
 * points, curves, meshes and text through Lux.
 */
namespace Flux;

class Entity3VM : VModel {
	readonly Entity3 mEnt;
	EShading mShading;

	protected Entity3VM(Entity3 ent) : base(ent) => mEnt = ent;

	public override bool GetSplColor32(ref Color32 color) {
		color = mEnt.Color;
		// A Nil entity color falls back to the layer color, and to white when there is no layer.
		if (color == Color32.Nil)
			color = mEnt.Layer?.Color ?? Color32.White;
		return true;
	}

	/// <summary>
	/// When several flags are set, highlighted takes priority over colliding, and colliding over
	/// selected.
	/// </summary>
	public override EMood Mood =>
		mEnt.IsHighlighted ? EMood.Highlighted :
		mEnt.IsColliding ? EMood.Colliding :
		mEnt.IsSelected ? EMood.Selected :
		EMood.Normal;

	/// <summary>
	/// For pose-sheet entries, planes and flex entities are built from the entry itself; other
	/// types fall through to the non-editing factory.
	/// </summary>
	public static Entity3VM Make(PoseSheet.Entry pe) => pe.Ent switch {
		E3Plane sp  => new E3PlaneVM(pe),
		E3Flex qe   => new E3FlexVM(pe),
		_           => Make(pe.Ent, false)
	};

	/// <summary>
	/// Any entity type not listed here, or a null entity, throws NotSupportedException.
	/// </summary>
	static public Entity3VM Make(Entity3 ent, bool editing) => ent switch {
		E3Plane sp       => new E3PlaneVM(sp, editing),
		E3Flex qe        => new E3FlexVM(qe),
		E3Surface ds     => new E3SurfaceVM(ds),
		E3Billboard db   => new E3BillboardVM(db),
		E3Insert di      => new E3InsertVM(di),
		E3Mesh dm        => new E3MeshVM(dm),
		E3Marker ek      => new E3MarkerVM(ek),
		E3Patch dp       => new E3PatchVM(dp),
		E3Curve dl       => new E3CurveVM(dl),
		_                => throw new NotSupportedException(ent?.GetType().Name)
	};

	public virtual EShading Shading {
		get => mShading;
		set {
			if (mShading != value) {
				mShading = value;
				Redraw();
			}
		}
	}
}

class E3BillboardVM : Entity3VM {
	readonly E3Billboard mBill;

	public E3BillboardVM(E3Billboard e3b) : base(e3b) => mBill = e3b;

	public override void Draw() {
		Lux.Layer = ELayer.Text;
		Lux.Draw(EDraw.Line, mBill.Pts);
		Lux.DrawBillboardText(mBill.Text, mBill.Pts.Final(), 8);
	}
}

class E3CurveVM : Entity3VM {
	readonly E3Curve mCurve;

	public E3CurveVM(E3Curve curve) : base(curve) => mCurve = curve;

	public override void Draw() {
		Lux.Draw(EDraw.Line, mCurve.Curve.Discretize(Geo.TessErr));
	}
}

class E3InsertVM : Entity3VM {
	readonly E3Insert mIns;

	public E3InsertVM(E3Insert ins)  : base(ins) => mIns = ins;

	public override Matrix3 GetXFM() => mIns.Xfm;

	/// <summary>
	/// Only a child index of zero or below yields a group view of the block's entities, built fresh
	/// on each call; other indices return null.
	/// </summary>
	public override VModel GetChildVM(int n) =>
		n <= 0 ? new GroupVModel("Block:" + mIns.Block.Name, mIns.Block.Ents.Select(a => Make(a, false)))
		: null;
}

class E3MeshVM : Entity3VM {
	readonly E3Mesh mMesh;

	public E3MeshVM(E3Mesh e3m) : base(e3m) => mMesh = e3m;

	public override void Draw() {
		// The debug flag forces wireframe for this draw, then sets shading to solid afterward
		// rather than restoring the previous value.
		if (Debug.ShowBendCrash)
			Lux.Shading = EShading.Wireframe;

		if (mMesh.CMesh != null)
			Lux.DrawMesh(mMesh.CMesh);
		else
			Lux.DrawMesh(mMesh.Mesh);

		if (Debug.ShowBendCrash)
			Lux.Shading = EShading.Solid;
	}
}

class E3MarkerVM : Entity3VM {
	readonly E3Marker mMark;

	public E3MarkerVM(E3Marker ek) : base(ek) => mMark = ek;

	public override void Draw() => Lux.Draw(EDraw.Dash, mMark.Pts);
}

class E3SurfaceVM : Entity3VM {
	readonly E3Surface mSurf;

	public E3SurfaceVM(E3Surface surf) : base(surf) => mSurf = surf;

	public override void Draw() {
		if (!mSurf.Color.IsNil)
			Lux.Color = mSurf.Color;

		// HMesh is drawn when present; otherwise Mesh3 is drawn.
		if (mSurf.Surface.HMesh != null)
			Lux.DrawMesh(mSurf.Surface.HMesh);
		else
			Lux.DrawMesh(mSurf.Surface.Mesh3);
	}
}
