/*
 * Models a flat surface given by a coordinate frame: u and v, times mScale, are local X and Y, and
 * local Z is the normal. Trims can be in UV or XYZ. MakeXYZTrims converts them or builds a domain
 * rectangle, and EnsureOuterTrimAt0 moves the largest loop first. Area, OuterContour and
 * GetFastMesh rely on these XYZ trims.
 */
using System.Diagnostics;

namespace Flux;

//------------------------------------------------------------------------------
public sealed class Plane : CSSurf
{
    /// <summary>
    /// A stored 0 means the area has not been computed yet, so a genuinely zero area is
    /// recalculated on each read.
    /// </summary>
    public double                   Area => mArea == 0 ? CalcArea() : mArea;
    double       mArea;
    public bool                     IsRectangle
    {
        get {
            if ( NoXYZTrims )
            {
                return false;
            }
            var lns = XYZTrims.First().Curves;
            // The first XYZ trim must have exactly four Line3 curves.
            if ( lns.Count != 4 || lns.Any( a => a is not Line3 ) )
            {
                return false;
            }
            var dirs = lns.Select( a => a.End - a.Start ).ToList();
            for ( int i = 1; i < 4; i++ )
            {
                var c = Math.Abs( dirs[i - 1].CosineTo( dirs[i] ) );
                // Consecutive sides must be perpendicular within |cos| ≤ 0.002, roughly ±0.11°
                // from square. The pairs 0–1, 1–2 and 2–3 are checked.
                if ( c > 0.002 )
                {
                    return false;
                }
            }
            return true;
        }
    }

    public Vector3      Normal          => Vector3.ZAxis * mTo;
    public Point3       PtOnFace        => Point3.Zero   * mTo;
    double              mScale = 1;

    public Plane( CoordSystem cs )
    {
        Init( cs );
    }

    [Used]
    Plane() {}

    public Plane( IList<Contour3> contours, Vector3 zaxis )
    {
        zaxis.GetXYFromZ( out var xx, out var yy );
        // The frame's origin is the start of the first curve, and X and Y are derived from zaxis.
        Init( new( contours[0].Curves[0].Start, xx, yy ) );
        mTrims     = contours.ToList();
    }

    public override void EnsureOuterTrimAt0() 
    {
        if ( IsOuterTrimAt0 ) return;
        if ( mTrims == null || mTrims.Count < 2 ) { IsOuterTrimAt0 = true; return; }
        MakeXYZTrims();
		// The minimum of the negated area is the trim with the largest area in the plane's local
		// frame.
		var ix = mTrims.MinIndex( a => -a.ToPline( mFrom ).Area );
        // The biggest trim should be the first one:   Only the first one should have vertices
        if ( ix != 0 )
        {
            var crv = mTrims[ix];
            mTrims.RemoveAt( ix );
            mTrims.Insert( 0, crv );
        }
        IsOuterTrimAt0 = true; 
    }
	void Init( CoordSystem cs )
	{
		base.Init( cs );
        // Default domain is 100 by 100 until trims define the extent.
        Domain = new ( 0, 0, 100, 100 );
		mFlags    |= EFlags.ULinear | EFlags.VLinear | EFlags.GetUVFast | EFlags.Planar;
	}
	double CalcArea()
    {
		EnsureOuterTrimAt0();
		// Uses the outer XYZ trim's area in the local frame. Without a trim, it falls back to the
		// domain's u span times v span.
		var pl = XYZTrims.FirstOrDefault();
        if ( pl != null )
        {
            mArea = pl.ToPline( mFrom ).Area;
        }
        else
        {
            mArea = Domain.USpan * Domain.VSpan;
        }
        return mArea;
    }
	[DebuggerBrowsable( DebuggerBrowsableState.Never )]
	public Contour3 OuterContour
	{
		get {
			if ( _outerContour == null )
			{
				// Without this call, an untrimmed plane would have no XYZ trim for FirstOrDefault
				// to return.
				MakeXYZTrims(); // Ensure we have trims bc of sloppyness!
				_outerContour = XYZTrims.FirstOrDefault();
			}
			return _outerContour;
		}
	}
    Contour3 _outerContour;
    public void MakeXYZTrims()
    {
        // Does nothing if XYZ trims already exist. With no UV trims either, the four domain
        // corners become a closed loop. Otherwise each UV trim is mapped through Evaluate and
        // replaced in place.
        if ( NoXYZTrims )
        {
            if ( NoUVTrims )
            {
                var dom = Domain;
                var pt1 = Evaluate( dom.U0, dom.V0 );
                var pt2 = Evaluate( dom.U1, dom.V0 );
                var pt3 = Evaluate( dom.U1, dom.V1 );
                var pt4 = Evaluate( dom.U0, dom.V1 );
                var cr  = new Contour3();
                cr.AddCurve( new Line3( pt1, pt2 ) );
                cr.AddCurve( new Line3( pt2, pt3 ) );
                cr.AddCurve( new Line3( pt3, pt4 ) );
                cr.AddCurve( new Line3( pt4, pt1 ) );
                mTrims        = [cr];
                return;
            }
            var xyz = mTrims.Select( a => Evaluate( a ) ).ToArray();
            mTrims.Clear();
            mTrims.AddRange( xyz );
        }
    }
	public override Point3 Evaluate ( double u, double v ) => new Point3( u * mScale, v * mScale, 0 ) * mTo;

    public override Vector3 EvalNormal( double u, double v ) 
    {
        var rv = Vector3.ZAxis * mTo;
        if ( InvertedNormal )
        {
            return -rv;
        }
        return rv;
    }

	public override Point2 GetUV ( Point3 pt )
    {
        // Flattening in the local frame and dividing by mScale inverts Evaluate.
        var pp = mFrom.Flatten( pt );
        return new Point2( pp.X / mScale, pp.Y / mScale );
    }
    public override Mesh3 GetFastMesh( double fTolerance  )
    {
        var rv   = new Mesh3();
        var pts  = new List<Point3>();
        // off holds where each loop starts in pts, ending with the total count. For example, loops
        // of 5 and 3 points give [0, 5, 8].
        var off  = new List<int> { 0 };
        if ( NoTrimming )
        {
            var dom = Domain;
            pts.AddRange (Geo.P3( dom.U0 * mScale, dom.V0 * mScale, 0,
                                dom.U1 * mScale, dom.V0 * mScale, 0,
                                dom.U1 * mScale, dom.V1 * mScale, 0,
                                dom.U0 * mScale, dom.V1 * mScale, 0 ) );
            mTo.Transform( pts );
            off.Add( 4 );
        }
        else
        {
            var  cr  = XYZTrims.ToList();
            if ( cr.Count == 0 )
            {
                // With trimming present but no XYZ trims, the result is an empty mesh.
                Debug.Suspicious( 17 );
                return rv;
            }
            cr.ForEach( a => { a.Discretize( pts, fTolerance ); off.Add( pts.Count ); } );
        }
        var pt3  = pts.Select( a => (Point3f)a ).ToList();
        var t3d  = new Tess3D( pt3, off ) { NeedEdgeFlags = true };
		// The tessellated indices carry Mesh3.EdgeFlag. It is masked off for the vertex list and
		// tested for the edge list.
		var idx  = t3d.Tesselate( Normal );
		rv.Position.AddRange( pt3 );
        // One normal serves the whole flat mesh.
        rv.Normal.Add( (Vector3h)Normal );
		rv.Vertex.AddRange( idx.Select( a => a & ~Mesh3.EdgeFlag ) );
		rv.Edge.AddRange( idx.Select( a => ( a & Mesh3.EdgeFlag ) != 0 ) );
        return rv;
    }
	public override Surface GetSimplified ( double tolerance )
	{
        if ( NoXYZTrims )
        {
            LoftTrimmingCurves();
        }
		XYZTrims.ForEach( a=> a.Simplify( tolerance ) );
        return this;
	}
	public override void Xform( Matrix3 xfm )
    {
        base.Xform( xfm );
        if ( xfm.HasScaling )
        {
            // mScale follows the transform's scale, so existing u and v values still reach the
            // scaled points.
            mScale   *= xfm.ScaleFactor;
        }
    }
}
