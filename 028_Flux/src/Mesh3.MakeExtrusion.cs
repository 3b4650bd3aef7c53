/*
 * Builds prism-shaped triangle meshes by extruding closed polylines along Z from 0 to height. Each
 * polyline is discretized with tangents. Every point gets a bottom and a top position, and every
 * side segment becomes two triangles whose normals are perpendicular to the tangents. When caps
 * are wanted, all contours are tessellated together and the caps reuse that same pairing of
 * positions. Positions and normals go through xform. MakeXTube uses a fixed xform to turn the
 * extrusion onto the X axis.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Flux;

public partial class Mesh3
{


    public static Mesh3  MakeExtrusion( Pline[] plines, double height, bool bottomCap, bool topCap, double tessError= 0 )
    {
        return MakeExtrusion( plines, height, bottomCap, topCap, Matrix3.Identity, tessError );
    }

    public static Mesh3  MakeExtrusion( Pline[] plines, double height, bool bottomCap, bool topCap, 
                                        Matrix3 xform, double tessError= 0 )
    {
        // Every polyline must be closed, or the side strip and the cap contours could not wrap
        // around.
        if ( plines.Any( a => a.IsOpen ) )  throw new ArgumentException( "Plines should be closed" );

        // A negative height returns the shared Empty instance instead of a new mesh.
        if ( height < 0 )
        {
            Debug.Suspicious( 31 );
            return Empty;
        }

        // Any tolerance at or below 1e-6, including the default 0, is replaced by Geo.TessErr.
        if ( tessError <= 1e-6 )  tessError= Geo.TessErr;

        var tm= new Mesh3();
        // lastvec and nidx persist across all points and all polylines, so a normal equal to the
        // previous one reuses the previous index.
        Vector3f lastvec= Vector3f.Zero;
        var contoursp= new List<Point3f>();
        // contourse holds the start offset of each contour in contoursp, with a final end offset.
        // For contours of 8 and 5 points it becomes {0, 8, 13}.
        var contourse= new List<int>() { 0 };
        var nidx= 0;
        foreach ( var pl in plines )
        {
            var vl= new List<int>();
            var nl= new List<int>();
            var u= pl.DiscretizeWithTangent( tessError ).ToArray();

            contoursp.AddRange( u.Select( a => new Point3f( a.Pt.X, a.Pt.Y, 0 ) ) );
            contourse.Add( contoursp.Count );

            // Each call adds point p's bottom and top positions, so point i sits at vl[2i] and
            // vl[2i+1], and tm position 2k/2k+1 matches contoursp[k]. It also adds two normals:
            // nl[2i] from p's outgoing slope and nl[2i+1] from q's incoming slope. Each slope is
            // turned by -90°.
            Action<Pline.PtTangent,Pline.PtTangent> action= delegate( Pline.PtTangent p, Pline.PtTangent q )
            {
                vl.Add( tm.AddPos( Geo.P3( p.Pt.X, p.Pt.Y, 0 ) * xform ) );
                vl.Add( tm.AddPos( Geo.P3( p.Pt.X, p.Pt.Y, height ) * xform ) );
                var sl= p.SlopeOut - Math.PI/2;
                var snext= q.SlopeIn - Math.PI/2;
                var vln= (Vector3f)( Geo.V3( Math.Cos( sl ), Math.Sin( sl ), 0 ) * xform );
                if ( ! lastvec.EQ( vln ) )  nidx= tm.AddNormal( lastvec= vln );
                nl.Add( nidx );
                var vlnp= (Vector3f)( Geo.V3( Math.Cos( snext ), Math.Sin( snext ), 0 ) * xform );
                if ( ! lastvec.EQ( vlnp ) )  nidx= tm.AddNormal( lastvec= vlnp );
                nl.Add( nidx );
            };
            u.ForEachPairCircular( action );

            // With zero height the positions and normals are still added, but no side triangles
            // are made.
            if ( height > 0 )
            {
                for ( int i= 0;  i < u.Length;  i++ )
                {
                    // A vertical edge line is drawn only at points that are not inside an arc, so
                    // curved walls show no facet lines.
                    bool isedge= ! ( u[i].ArcInterior );
                    var ni= ( i + 1 )%u.Length;
                    var i2= i*2;
                    var ni2= ni*2;
                    // The quad from point i to point ni uses i's outgoing normal at its start and
                    // ni's incoming normal at its end. Arcs therefore shade smoothly while corners
                    // stay sharp.
                    tm.AddVertex( vl[i2], nl[i2] ).AddVertex( vl[ni2], nl[i2+1] ).AddVertex( vl[i2+1], nl[i2] );
                    tm.AddVertex( vl[i2+1], nl[i2] ).AddVertex( vl[ni2], nl[i2+1] ).AddVertex( vl[ni2+1], nl[i2+1] );
                    // For the first triangle, the bits mark the bottom outline, the diagonal and
                    // the vertical at i. For the second, they mark the diagonal, the vertical at
                    // ni (drawn by the next segment instead) and the top outline.
                    tm.Edge.AddM( true, false, isedge, false, false, true );
                }
            }
        }

        if ( bottomCap || topCap )
        {
            // The loop below adds position pairs only for entries after startpos. Any points added
            // to contoursp during tessellation get the same 2k/2k+1 pairing.
            var startpos= contoursp.Count;

            var tsl= new Tess3D( contoursp, contourse );
            var zl= tsl.Tesselate( Vector3.ZAxis );

            //BuildPositions
            for ( int i= startpos;  i < contoursp.Count;  i++ )
            {
                var p= new Point2( contoursp[i].X, contoursp[i].Y );
                tm.AddPos( Geo.P3( p.X, p.Y, 0 )*xform );
                tm.AddPos( Geo.P3( p.X, p.Y, height )*xform );
            }
            var nidcap= tm.AddNormal( (Vector3f)( -Vector3.ZAxis * xform ) );
            var nidcapp= tm.AddNormal( (Vector3f)( Vector3.ZAxis * xform ) );
            // Walking the index list backwards reverses the winding of each triangle, so the
            // bottom cap faces -Z.
            if ( bottomCap )
                for ( int ll= zl.Count - 1;  ll >= 0;  ll-- )
                {
                    tm.AddVertex( tm.AddPIdx( zl[ll]*2 ) );  tm.AddNIdx( nidcap );
                }
            if ( topCap )
                for ( int ll= 0;  ll < zl.Count;  ll++ )
                {
                    // zl[ll]*2+1 picks the top-level copy of each tessellated point.
                    tm.AddVertex( tm.AddPIdx( zl[ll]*2+1 ) );  tm.AddNIdx( nidcapp );
                }
        }

        return tm;
    }

    public static Mesh3  MakeXTube( Pline[] plines, double length, bool endCaps )
    {
        // The two quarter turns carry the Z extrusion onto the X axis, and the translation then
        // shifts it by -length/2 along X.
        var xform= Matrix3.Rotation( EAxis.Y, Math.PI/2 ) * Matrix3.Rotation( EAxis.X, Math.PI/2 ) * Matrix3.Translation( -length/2, 0, 0 );
        // The top cap is added only for a positive length, so a zero-length tube does not get two
        // coincident cap disks.
        return MakeExtrusion( plines, length, endCaps, endCaps && length > 0, xform );
    }

    public static Mesh3  MakeXTube( Pline pline, double length, bool endCaps )
    {
        return MakeXTube( new Pline[] { pline }, length, endCaps );
    }

    
    //----------------------------------------------------------------
    
}
