/*
 * View models that draw plain geometry. MeshVM and CMeshVM draw fixed mesh arrays with optional
 * color, layer and shading, and they report Proxy as the picked object. SurfacesVM draws surfaces
 * in a single color.
 */
using static Flux.Unfolder;
using L=Flux.Lux;

namespace Flux;

/// <summary>Renderer of a group of meshes and their state (color, layer, etc)</summary>
public class MeshVM : VModel
{	readonly Mesh3[] mMeshes;
	Color32 mColor;
	public object Proxy;
	public ELayer Layer;
	public MeshVM(IEnumerable<Mesh3> meshes): base(null) => mMeshes = meshes.ToArray();
	public MeshVM(Mesh3 mesh): base(null) => mMeshes = [mesh];
	/// <summary>
	/// Color and Shading redraw only on an actual change; a Nil color leaves the current color in
	/// use.
	/// </summary>
	public Color32 Color {get=>mColor; set {if (mColor!=value) {mColor = value; Redraw();}}}
	EShading mShading; public EShading Shading {get=>mShading; set {if (mShading!=value) {mShading = value; Redraw();}}}
	public override void Draw()// must save restore the {color}
	{	using (new LuxShading(mShading))
		{	var color = L.Color;
			if (Color != Color32.Nil) L.Color = Color;
			if (Layer != ELayer.Default) L.Layer = Layer;
			foreach (var mesh in mMeshes) L.DrawMesh(mesh);
			// Layer returns to Default rather than to its prior value; only the color is saved and
			// restored.
			L.Layer = ELayer.Default; L.Color = color;
		}
	}
	protected override object PickProxy => Proxy;
}

/// <summary>Flavor of MeshVM that takes CMesh instead of Mesh3</summary>
public class CMeshVM: VModel
{	readonly CMesh[] mMeshes;
	public object Proxy;
	public EShading Shading;
	public Color32 Color; public ELayer Layer;
	public CMeshVM(CMesh mesh): base(null) => mMeshes = [mesh];
	public CMeshVM(IEnumerable<CMesh> meshes): base(null) => mMeshes = meshes.ToArray();
	protected override object PickProxy => Proxy;
	public override void Draw()
	{	void Set(Color32 c, ELayer b, EShading s) {if (c!=Color32.Nil) L.Color = c; if (b!=ELayer.Default) L.Layer = b; L.Shading = s;}
		// All three settings are saved as a tuple and restored after drawing; the fields here are
		// plain, so setting them raises no redraw.
		var prev = (L.Color, L.Layer, L.Shading);
		Set(Color, Layer, Shading);
		mMeshes.ForEach(L.DrawMesh);
		L.Color = prev.Color; L.Layer = prev.Layer; L.Shading = prev.Shading;
	}
}

public class SurfacesVM: VModel
{	readonly Surface[] mSurfs; readonly Color32 mClr = Color32.White;
	public SurfacesVM(Surface[] surfs): base(null) => mSurfs = surfs;
	public SurfacesVM(Surface[] surfs, Color32 clr): base(null) {mSurfs = surfs; mClr = clr;}
	/// <summary>
	/// Each surface prefers HMesh, falls back to Mesh3, and is skipped when it has neither.
	/// </summary>
	public override void Draw() {L.Color = mClr; foreach (var surf in mSurfs) if (surf.HMesh!=null) L.DrawMesh(surf.HMesh); else if (surf.Mesh3!=null) L.DrawMesh(surf.Mesh3);}
}
