/*
 * Describes the same kind of Z extrusion as analytic surfaces instead of triangles. For each
 * closed polyline spanning span.Min to span.Max, it emits optional planar caps, one flat Polygon3
 * wall for each straight segment and one Cylinder for each curved segment.
 */
using System.Collections.Generic;

namespace Flux;

using Dir = EWinding;

public partial class Mesh3
{
    
    public static List<Surface>  MakeSurfacesFromExtrusion( Pline[] plines, DRange span, bool botCap, bool topCap )
    {
        var rl= new List<Surface>();
        double zmin= span.Min;
        double zmax= span.Max;
        for ( int i= 0;  i < plines.Length;  i++ )
        {
            Pline pl= plines[i];
            // A circle is rebuilt as a closed pline with two vertices, its start point and its
            // segment's midpoint, so the wall code below sees ordinary arc segments.
            if ( pl.IsCircle )
            {
                Segment s0= pl[0];
                var pltemp= new Pline();
                pltemp.Add( s0.A, s0.Center, true );
                pltemp.Add( s0.Midpoint, s0.Center, true );
                pl= pltemp.Close();
            }
            else if ( pl.Winding == Dir.CW )  pl= pl.Clone().Reverse();

            if ( botCap )
            {
                // The bottom cap uses a reversed copy of the contour and a -Z normal, which gives
                // it the opposite orientation to the top cap.
                var plane= new Plane( new Contour3[] { new Contour3( pl.Clone().Reverse(), Matrix3.Translation( 0, 0, zmin ) ) }, -Vector3.ZAxis );
                rl.Add( plane );
            }
            if ( topCap )
            {
                var plane= new Plane( new Contour3[] { new Contour3( pl, Matrix3.Translation( 0, 0, zmax ) ) }, Vector3.ZAxis );
                rl.Add( plane );
            }

            foreach ( var seg in pl.Segs )
            {
                var p1= seg.A;
                var p2= seg.B;
                if ( ! seg.IsCurved )
                {
                    // The corners run bottom p1, bottom p2, top p2, top p1, and Vector3.Zero is
                    // passed as the normal.
                    var p3d= new Polygon3( Geo.P3( p1.X, p1.Y, zmin, 
                                                        p2.X, p2.Y, zmin,
                                                        p2.X, p2.Y, zmax,
                                                        p1.X, p1.Y, zmax ), Vector3.Zero );
                    rl.Add( p3d );
                }
                else
                {
                    var pm= seg.Midpoint;
                    var pf= seg.GetPointAt( 0.75 );
                    // Each arc is given by four points at its start, middle, three-quarter mark
                    // and end, copied at both heights.
                    var arc= new Arc3( Geo.P3( p1.X, p1.Y, zmin ), Geo.P3( pm.X, pm.Y, zmin ), Geo.P3( pf.X, pf.Y, zmin ), Geo.P3( p2.X, p2.Y, zmin ) );
                    var arcz= new Arc3( Geo.P3( p1.X, p1.Y, zmax ), Geo.P3( pm.X, pm.Y, zmax ), Geo.P3( pf.X, pf.Y, zmax ), Geo.P3( p2.X, p2.Y, zmax ) );
                    // Clockwise arcs are marked as flipped.
                    var cyl= new Cylinder( arc, arcz ){ IsFlipped= ( ! seg.IsCCW ) };
                    rl.Add( cyl );
                }
            }
        }

        return rl;
    }
}
