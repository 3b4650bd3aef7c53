
/*
 * Builds a cable-chain model from a root point and a stroke length. The model is one curved "BEND"
 * child followed by a row of straight "TUBE" children, and every child slides along X. Build
 * creates the children in that order, and the XPosition setter relies on it: Children[0] is the
 * bend and Children[1..mLinks] are the tubes. The setter turns one carriage travel into a joint
 * value for each child. Mirroring flips the whole model through RootXfm and measures travel from
 * the far end of the stroke.
 */
namespace Flux;

public class CableChainMechanism : Mechanism
{
	double _xPosition;
	int mLinks;
	Point3 mRoot;
	double mStroke;
	const double mWidth = 25;
	const double mThickness = 15;
	const double mRadius = 57.5;
	const double mMinflat = 250;
	bool mMirror;
	public CableChainMechanism(Point3 root, double stroke, string name, bool mirror = false)
	{
		mRoot = root;
		Name = name;
		mStroke = stroke;
		SelectSubtree = true;
		mMirror = mirror;
		Build();
	}
	CableChainMechanism() { }
	/// <summary>
	/// Copies the geometry parameters but does not call Build, so the children come from CopyTo.
	/// </summary>
	public override Mechanism Clone(Mechanism parent = null)
	{
		var n = new CableChainMechanism();
		CopyTo(n, parent);
		n.mLinks = mLinks;
		n.mRoot = mRoot;
		n.mStroke = mStroke;
		n.mMirror = mMirror;
		return n;
	}
	public double XPosition
	{
		// The bend moves half the travel and tube i moves value*(1+i/(mLinks-1))/2, spreading the
		// tubes from half to full travel; e.g. mLinks=3, value=400 gives bend 200, tubes 200, 300,
		// 400.
		set {
			value = Math.Max(value, 0);
			if(mMirror)
				value = mStroke-value;
			// Skipping an unchanged value avoids rewriting every child's joint value.
			if(value.EQ(_xPosition))
				return;
			Children[0].JValue = value/2;
			var o = 1/(mLinks-1.0);
			for(var i = 0; i < mLinks; ++i)
				Children[i+1].JValue = value*(i*o+1)/2;
			_xPosition = value;
		}
	}
	/// <summary>
	/// The bend is a half-loop between an outer arc and an inner arc set in by mThickness, each
	/// swept across mWidth along Y.
	/// </summary>
	void Build()
	{
		if(mMirror)
			RootXfm = Matrix3.Scaling(-1, 1, 1);
		var cmb = new CMesh.Builder();
		var p1 = mRoot.Move(0, -mWidth/2, 0);
		var c = mRoot.Move(-mRadius, -mWidth/2, mRadius);                          // arc center
		var p2 = mRoot.Move(0, -mWidth/2, mRadius*2);
		var arc11 = new Arc3(p1, c, c, p2);
		var arc12 = new Arc3(p1, c, c, p2);
		arc12.Xform(Matrix3.Translation(0, mWidth, 0));
		var cyl1 = new Cylinder(arc11, arc12);
		cmb.AddMesh(cyl1.GetFastMesh(1));
		p1 = p1.Move(0, 0, mThickness);
		c = c.Move(mThickness, 0, 0);
		p2 = p2.Move(0, 0, -mThickness);
		var arc21 = new Arc3(p1, c, c, p2);
		var arc22 = new Arc3(p1, c, c, p2);
		arc22.Xform(Matrix3.Translation(0, mWidth, 0));
		var cyl2 = new Cylinder(arc21, arc22);
		cmb.AddMesh(cyl2.GetFastMesh(1));
		var pts = new List<Point3>();
		void addT(Vector3 vec, int[] idx) {
			foreach(var n in idx)
				cmb.AddNode(pts[n], vec);
		}
		void addL(int[] idx) {
			for(var i = 0; i < idx.Length; i += 2)
				cmb.AddLine(pts[idx[i]], pts[idx[i+1]]);
		}
		pts.AddRange(arc11.Discretize(1));
		// The inner arc is reversed so its points continue the outer arc's outline into one closed
		// side face.
		pts.AddRange(arc21.Discretize(1).Reversed());
		cmb.AddMesh(new Polygon3(pts, -Vector3.YAxis).GetFastMesh(1));
		pts.Clear();
		pts.AddRange(arc22.Discretize(1));
		pts.AddRange(arc12.Discretize(1).Reversed());
		cmb.AddMesh(new Polygon3(pts, -Vector3.YAxis).GetFastMesh(1));
		var m1 = new Mechanism {
			Name = "BEND",
			Meshes = [cmb.Build()],
			Color = ImportBendMC.ClrACB,
			Joint = EJoint.Translate,
			JVector = Vector3.XAxis,
			JMax = 9999,
		};
		AddChild(m1);
		cmb = new CMesh.Builder();
		pts.Clear();
		// The tube is a box mMinflat long, placed at the top of the bend from z-mThickness to z.
		var x = mRoot.X;
		var y = mRoot.Y-mWidth/2;
		var z = mRoot.Z+mRadius*2;
		var r1 = x+mMinflat;
		var y1 = y+mWidth;
		var z1 = z-mThickness;
		// Points 0-3 are the corners at x and points 4-7 the matching corners at x+mMinflat; only
		// the four long faces are added.
		pts.AddRange(Geo.P3(x, y, z1, x, y, z, x, y1, z, x, y1, z1, r1, y, z1, r1, y, z, r1, y1, z, r1, y1, z1));
		addT(-Vector3.YAxis, [0, 4, 5, 0, 5, 1]);
		addT(Vector3.ZAxis, [1, 5, 6, 1, 6, 2]);
		addT(Vector3.YAxis, [2, 6, 7, 2, 7, 3]);
		addT(-Vector3.ZAxis, [3, 7, 4, 3, 4, 0]);
		addL([0, 4, 1, 5, 2, 6, 3, 7]);
		var tubemc = cmb.Build();
		// One tube covers mMinflat of half the stroke plus one extra, e.g. stroke 1000 gives
		// ceil(1+1000/2/250)=3 links.
		mLinks = (int)Math.Ceiling(1+mStroke/2/mMinflat);
		for(var i = 0; i < mLinks; i++) {
			m1 = new Mechanism {
				Name = "TUBE"+i,
				Meshes = [tubemc],
				Color = ImportBendMC.ClrACB,
				Joint = EJoint.Translate,
				JVector = Vector3.XAxis,
				JMax = 9999,
			};
			AddChild(m1);
		}
	}
}
