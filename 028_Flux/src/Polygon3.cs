/*
 * Represents a flat polygon that stores its vertices in world space along with a normal. Evaluate
 * returns (u, v, 0) without any frame. GetFastMesh triangulates the points directly.
 * MakeSurfacesFromMesh turns each mesh triangle into one of these, and ToPlane converts a polygon
 * into a trimmed Plane.
 */
namespace Flux;

//------------------------------------------------------------------------------
public sealed class Polygon3 : Surface
{
    public Vector3      Normal                      => mNormal;
    Vector3             mNormal;
    public Point3[]     Pts                         => mPts;
    readonly Point3[]   mPts;
						
    public Polygon3( IEnumerable<Point3> pts, Vector3 normal )
    {
        mPts     = pts.ToArray();
        mNormal  = normal;
        // A zero normal is computed from the points.
        if ( normal.IsZero ) 
        {
            mNormal  = Geo.GetNormal( mPts );
        }
        Domain = new ( 0, 0, 100, 100 );
    }
    
    [Used]
    Polygon3() { }

    public static List<Polygon3> MakeSurfacesFromMesh( Mesh3 mesh )
    {
        var surfaces = new List<Polygon3>();
        var vrts     = mesh.Nodes.Select( a => a.Pos ).ToList();
        var idxes    = mesh.Indices.ToList();
        var pts      = new Point3[3];
        // Indices are read in triples, one triangle each.
        for ( int i = 0 ; i < idxes.Count ; i += 3 )
        {
            for ( int j = 0 ; j < 3 ; j++ )
            {
                var px  = (Point3)vrts[idxes[i + j]];
                // Coordinates are rounded to 4 decimals. The shared pts array can be reused
                // because the constructor copies it with ToArray.
                pts[j]  = px.Round( 4 );
            }
            surfaces.Add( new Polygon3( pts, Geo.GetNormal( pts[0], pts[1], pts[2] ) ) );
        }
        return surfaces;
    }
    public Plane ToPlane()
    {
        // Pairing consecutive points, wrapping around, closes the loop with a side from the last
        // point back to the first.
        var crv = new Contour3( mPts.SelectPairCircular( ( a, b ) => new Line3( a, b ) ) );
        return new( [crv], Normal );
    }
    public override Point3 Evaluate( double u, double v ) => new( u, v, 0 );
    public override Mesh3 GetFastMesh( double fTolerance )
    {
        // A stripped down version than the plane, which needs to handle triming
        var rv   = new Mesh3();
        var pts  = mPts.Select( a => (Point3f)a ).ToList();
      if ( pts.Count == 4 )
        {
            // A quad splits along the 2–0 diagonal. That diagonal's flag is false in both
            // triangles, and the four outer sides are flagged.
            rv.Vertex.AddM( [0, 1, 2, 2, 3, 0] );
            rv.Edge.AddM( [true, true, false, true, true, false] );
        }
        else
        {
            // Offsets [0, Count] describe a single loop holding all points.
            var t3d = new Tess3D( pts, [0, pts.Count] ) { NeedEdgeFlags = true };
            var tri = t3d.Tesselate( Normal );
            rv.Vertex.AddRange( tri.Select( a => a & ~Mesh3.EdgeFlag ) );
            rv.Edge.AddRange( tri.Select( a => ( a & Mesh3.EdgeFlag ) != 0 ) );
        }
        rv.Position.AddRange( pts );
        rv.Normal.Add( (Vector3h)Normal );
        return rv;
    }
    public override void GetOuterPoints( List<Point3f> pts ) 
    {
        if ( HMesh != null ) { HMesh.GetOuterPoints( pts ); return; }
        pts.AddRange( mPts.Select( a => (Point3f)a ) );
    }
    public override void Xform( Matrix3 mat )
    {
        base.Xform( mat );
        // The normal is multiplied by the same matrix as the points, which are transformed in
        // place.
        mNormal *= mat;
        mat.Transform( mPts );
    }
}
