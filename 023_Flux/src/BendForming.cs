/*
 * Describes one bend forming on a plane: its mesh, footprint, sheet thickness, placement matrix
 * and punch and die names. The collider and flat mesh are built on first read and then cached.
 * Xform composes a new matrix onto the placement and drops both caches, so the next read rebuilds
 * them.
 */
#nullable enable

namespace Flux;

public class BendForming
{
Collider? _collider;
readonly string mDieName;
Mesh3? _flatMesh;
readonly Mesh3 mMesh;
readonly E3Plane mOwner;
readonly string mPunchName;
Matrix3 mXfm;
readonly double mThickness;
readonly Pline mFootprint;
int mFlexUID = -1;

public BendForming(E3Plane owner, Mesh3 mesh, Pline footprint, double thickness, Matrix3 xfm, string punchName, string dieName)
{
   mOwner      = owner;
   mFootprint  = footprint;
   mThickness  = thickness;
   mMesh       = mesh;
   mXfm        = xfm;
   mPunchName  = punchName;
   mDieName    = dieName;
}

[Used]
BendForming(){}

public Collider Collider
{
   get
   {
      // A null mesh yields Collider.Empty; otherwise the collider is built from the mesh placed by
      // the current Xfm.
      return _collider ?? (_collider = (mMesh == null) ? Collider.Empty : new Collider(mMesh, Xfm));
   }
}

public string DieName => mDieName;

public Mesh3 FlatMesh
{
   get
   {
      return _flatMesh ?? (_flatMesh = (mFootprint == null) ?
                              Mesh3.Empty :
                              Mesh3.MakeExtrusion(new[]{mFootprint}, mThickness, true, true, 0.0));
   }
}

public int FlexUID
{
   get => mFlexUID;
   set => mFlexUID = value;
}

public Mesh3 Mesh => mMesh;

public E3Plane Owner => mOwner;

public string PunchName => mPunchName;

public Matrix3 Xfm => mXfm;

public void Xform(Matrix3 xfm)
{
   mXfm *= xfm;
   _flatMesh = null;
   _collider = null;
}
}
