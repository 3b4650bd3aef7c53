using System.Runtime.CompilerServices;

namespace Flux;

/// <summary>
/// Base class for 3d objects that can be displayed in a Model3.
/// </summary>
public abstract class Entity3 : INotifyPropChanged {
	Bound3 mBound;							// 3d bounding box
	[AuDefault(nameof(Color32.Nil))]
		protected Color32 mColor;			// color override; Nil uses the layer color
	Layer3 mLayer;							// color/thickness override inherited from model
	Model3 mModel;							// parent model3 or flexmodel, or null if outside model
	protected int mUID;						// easy-read UID
	PropChangedHandler mPCHandler;			// livebinding support
	protected E3Flags mFlags;				// flags for various purposes

	protected abstract void XformImp(Matrix3 xfm);

	public abstract Point3f[] OuterPoints { get; }

	/// <summary>Fixed, bounding box, for overall layout</summary>
	public Bound3 Bound {
		get {
			// The box is rebuilt lazily from OuterPoints; Xform clears BoundValid so the next read
			// recomputes it.
			if (Get(E3Flags.BoundValid)) 
				return mBound;

			mBound = new Bound3(OuterPoints);
			mFlags |= E3Flags.BoundValid;

			return mBound;
		}
	}

	/// <summary>May be Nil to use Layer color</summary>
	public Color32 Color {
		get => mColor;
		set {
			if (mColor == value)
				return;

			mColor = value;
			Redraw();
		}
	}

	/// <summary>Get and set the IsForming flag</summary>
	public bool IsForming {
		get => Get(E3Flags.IsForming);
		set => Set(E3Flags.IsForming, value);
	}

	/// <summary>Get and set the ShimPlane flag</summary>
	public bool IsShimPlane {
		get => Get(E3Flags.ShimPlane);
		set => Set(E3Flags.ShimPlane, value);
	}

	/// <summary>Get and set the Simplified flag</summary>
	public bool IsSimplified {
		get => Get(E3Flags.Simplified);
		set => Set(E3Flags.Simplified, value);
	}

	/// <summary>Get and set the Flipped flag</summary>
	public bool IsFlipped {
		get => Get(E3Flags.Flipped);
		set {
			if (Set(E3Flags.Flipped, value))
				Redraw();
		}
	}

	/// <summary>Get and set the Selected flag</summary>
	public bool IsSelected {
		get => Get(E3Flags.Selected);
		set {
			if (Set(E3Flags.Selected, value))
				PFire(EProp.Selected);
		}
	}

	public bool IsHighlighted {
		get => Get(E3Flags.Highlighted);
		set {
			if (Set(E3Flags.Highlighted, value))
				PFire(EProp.Highlighted);
		}
	}

	public bool IsColliding {
		get => Get(E3Flags.Colliding);
		set {
			if (Set(E3Flags.Colliding, value))
				PFire(EProp.Colliding);
		}
	}

	/// <summary>Layer supplying the default color and thickness</summary>
	public Layer3 Layer {
		get => mLayer;
		set {
			if (mLayer == value)
				return;

			mLayer = value;
			Redraw();
		}
	}

	/// <summary>Get and set the containing model</summary>
	public Model3 Model {
		get => mModel;
		internal set => mModel = value;
	}


	/// <summary>Get and set the entity's UID</summary>
	public int UID {
		get => mUID;
		set {
			// Reassigning a nonzero UID to another nonzero value is reported as suspicious unless
			// the DupeIDs debug switch is on; setting or clearing via zero is silent.
			if (mUID != 0 && value != 0 && !Debug.GetBool(EDbg.DupeIDs))
				Debug.Suspicious(SF.BadUid);
			mUID = value;
		}
	}

	/// <summary>Get and set the Visited flag</summary>
	public bool Visited {
		get => Get(E3Flags.Visited);
		set => Set(E3Flags.Visited, value);
	}

	/// <summary>Get a flag value</summary>
	protected bool Get(E3Flags flags) => (mFlags & flags) != 0;

	/// <summary>Get the 2d bound with xfm applied</summary>
	public Bound3 GetBound(Matrix3 xfm) {
		var retv = Bound3.Empty;
		var pts = OuterPoints;
		// Unlike Bound, this is not cached, and transforms every outer point on each call.
		for(int i = 0, n = pts.Length; i < n; i++)
			retv.Union(pts[i] * xfm);

		return retv;
	}

	/// <summary>Inform listeners that something has changed</summary>
	protected void Redraw() => PFire(EProp.Redraw);

	public static Entity3 Simplify(Entity3 ent) {
		// Under Permit.Trim entities are returned untouched; otherwise each surface is simplified
		// at most once, guarded by the Simplified flag.
		if (Permit.Trim)
			return ent;
		if (ent is E3Surface s && !s.IsSimplified) {
			s.IsSimplified = true;
			s.ReplaceSurface(s.Surface.GetSimplified(Geo.TessErr));
		}
		return ent;
	}

	/// <summary>Set or clear a flag value</summary>
	protected bool Set(E3Flags flags, bool value) {
		// Returns true only when the flag bits actually changed, so callers fire events just on
		// real transitions.
		var was = mFlags;
		if (value)
			was |= flags;
		else
			was &= ~flags;

		if (was == mFlags)
			return false;

		mFlags = was;
		return true;
	}

	public void Xform(Matrix3 xfm) {
		// The subclass transform runs first, then the cached bound is invalidated, then Transform
		// and Redraw are fired in that order.
		XformImp(xfm);
		mFlags &= ~E3Flags.BoundValid;
		PFire(EProp.Transform);
		Redraw();
	}

	public void PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) 
		=> BA.PWatch(ref mPCHandler, handler, file, line);
	public void PUnwatch(PropChangedHandler handler) => BA.PUnwatch(ref mPCHandler, handler);
	public void PFire(EProp prop) => mPCHandler.Fire(this, prop);

	[Used]
		Tuple<string, List<object>> LayerName { set {
			// Expects a name paired with a context list; the last Model3 in that list supplies the
			// layer, and First throws if no layer has that name.
			var model = value.Item2.LastOrDefault(a => a is Model3) as Model3;
			if (model != null)
				Layer = model.Layers.First(a => a.Name == value.Item1);
		} }


	/// <summary>Return a nice representation for debugging</summary>
	public override string ToString() => $"{GetType().Name} #{UID}";
}
