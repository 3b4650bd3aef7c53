/*
 * Builds sphere and flat ring meshes around the origin and writes them through a SimpleMeshBuilder
 * whose matrix moves them to center. MakeSphere sweeps a pole-to-pole profile of cDiv points
 * around Z in cDiv steps of 2π/cDiv. Each step joins the profile with its rotated copy using two
 * triangles per profile segment, and every normal is the point's direction from the origin.
 * MakeEquatorialAnnulusDisk builds a ring in the XY plane, running from radius out to radius plus
 * diskWidth, with every normal set to +Z.
 */
using System;
using System.Linq;

namespace Flux;

public partial class Mesh3
{

    public static Mesh3 MakeSphere(Point3 center, double radius, int cDiv)
    {
        // Both pole points are placed 0.001 off the Z axis, an absolute offset that does not scale
        // with radius.
        double inc= 0.001;

        var dict= new Point3[cDiv];
        Matrix3 rot= Matrix3.Rotation(EAxis.Y, Math.PI / (double)cDiv);

        dict[0]= Geo.P3( inc, 0, radius );
        dict[cDiv-1]= Geo.P3( inc, 0, -radius );

        var lastpt= Geo.P3( 0, 0, radius );
        // The intermediate profile points come from repeatedly rotating the north pole by π/cDiv
        // about Y.
        for ( int i= 1;  i < cDiv - 1; i++ ) lastpt= dict[i]= lastpt * rot;

        var result= new Mesh3();
        var smb= new SimpleMeshBuilder( result, Matrix3.Translation( center - Point3.Zero ) );

        Matrix3 mrot= Matrix3.Rotation(EAxis.Z, ( 2*Math.PI ) / (double)cDiv);
        // dict and antiptlst take turns holding the current profile. Each step rotates the current
        // one into the other buffer, so dict is overwritten after the first step.
        var antiptlst= new Point3[cDiv];

        for ( int k= 0;  k < cDiv; k++ )
        {
            var even= k % 2 == 0;
            var ptlst= ( even ) ? dict : antiptlst;
            var ptlstnxt= ( even ) ? antiptlst : dict;
            // With cDiv = 8, each step turns by 45°, and eight steps make a full revolution.
            Enumerable.Range( 0, cDiv ).ForEach( a => ptlstnxt[a]= ptlst[a] * mrot );
            Enumerable.Range( 0, cDiv ).ForEachPair( (a, b) => {
                var p1= ptlst[a];
                var n1= ptlstnxt[a];
                var p2= ptlst[b];
                var n2= ptlstnxt[b];

                // Normals are taken from the untranslated points, which are centered on the
                // origin, so they point radially outward.
                var u1= ((Vector3)p1).Normalized();
                var v1= ((Vector3)n1).Normalized();
                var u2= ((Vector3)p2).Normalized();
                var v2= ((Vector3)n2).Normalized();
                smb.AddVertex( n1, v1, false );  smb.AddVertex( p1, u1, false );  smb.AddVertex( p2, u2, false );
                smb.AddVertex( p2, u2, false );  smb.AddVertex( n2, v2, false );  smb.AddVertex( n1, v1, false );
            } );
        }

        return result;
    }

    public static Mesh3 MakeEquatorialAnnulusDisk(Point3 center, double radius, double diskWidth, int cDiv)
    {
        // The cDiv+1 points end with a copy of the first point rotated a full turn, which closes
        // the ring.
        var ptrotlst = new Point3[cDiv + 1];
        ptrotlst[0] = Geo.P3( radius, 0, 0 );
        Matrix3 rotZ = Matrix3.Rotation(EAxis.Z, (2 * Math.PI) / cDiv);
        Enumerable.Range( 1, cDiv ).ForEach( a => { ptrotlst[a] = ptrotlst[a - 1] * rotZ; } );

        var result = new Mesh3();
        var smb = new SimpleMeshBuilder(result, Matrix3.Translation(center - Point3.Zero));
        Enumerable.Range( 0, cDiv+1 ).ForEachPair( ( a, b ) => {
            var p1 = ptrotlst[a];
            var p2 = ptrotlst[b];
            var v1 = ((Vector3)p1).Normalized();
            var v2 = ((Vector3)p2).Normalized();
            // Each outer point lies diskWidth further out along its radial direction.
            var e1 = p1 + v1 * diskWidth;
            var e2 = p2 + v2 * diskWidth;
            // Each pair of neighboring radial spokes forms a quad made of two triangles.
            smb.AddVertex( p2, Vector3.ZAxis, false );  smb.AddVertex( p1, Vector3.ZAxis, false );  smb.AddVertex( e1, Vector3.ZAxis, false );
            smb.AddVertex( e1, Vector3.ZAxis, false );  smb.AddVertex( e2, Vector3.ZAxis, false );  smb.AddVertex( p2, Vector3.ZAxis, false );
        } );

        return result;
    }

    
}
