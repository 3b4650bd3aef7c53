/*
 * Represents a rational tensor-product B-spline surface. Control points are stored column by
 * column, so index u·Rows + v addresses them, with one weight per point. The constructor builds a
 * SplineImp per direction, takes the domain from their knots and runs SetFlags. SetFlags detects
 * straight control-point lines and planarity. GetSimplified uses the straight-line flags and the
 * edge curves from GetEdgeCurve to try converting the surface into a Cylinder.
 */
namespace Flux
{
	//------------------------------------------------------------------------------
	public sealed class NurbSurface : Surface
	{
		/// <summary>
		/// Number of control points in u.
		/// </summary>
		public int            Cols          => mUImp.CPts;
		public Point3[]       Ctrl          => mCtrl;
		/// <summary>
		/// Number of control points in v.
		/// </summary>
		public int            Rows          => mVImp.CPts;
		readonly Point3[]     mCtrl;
		readonly double[]     mWeight;
		readonly SplineImp    mUImp;
		readonly SplineImp    mVImp;

		public NurbSurface( Point3[] ctrl, int uctl, double[] uknots, double[] vknots, double[] weights )
		{
			mCtrl   = ctrl;
			// Without weights, every weight is 1.0 and the surface is a plain, non-rational
			// B-spline.
			mWeight = weights ?? BA.MakeArray( 1.0, ctrl.Length );
			// Integer division, so ctrl.Length is expected to be a whole multiple of uctl.
			var vctl = ctrl.Length / uctl;
			mUImp   = new SplineImp( uctl, uknots, double.NaN, double.NaN );
			mVImp   = new SplineImp( vctl, vknots, double.NaN, double.NaN );
			Domain  = new UVDomain( mUImp.StartT, mVImp.StartT, mUImp.EndT, mVImp.EndT );
			SetFlags();
		}

		[Used]
		NurbSurface() { }

		public override Surface GetSimplified( double err )
		{
			var rv = TryCommonSimplifications( err );
			if ( rv != null )
			{
				return rv;
			}

			// if C is linear or if D is linear then check for the trimming curves and see whether they match a cylinder
			if ( IsLinearU || IsLinearV )
			{
				var cyl = (Arc3)null;
				var cir = (Arc3)null;
				// A surface that is linear in one direction can be a cylinder if the two edge
				// curves along the other direction are arcs. Edges 3 and 1 are the first and last
				// u columns, and edges 0 and 2 are the first and last v rows. At least 3 control
				// points are needed along an edge for it to be an arc.
				if ( IsLinearU && Rows >= 3 )
				{
					cyl = GetEdgeCurve( 3 ).GetSimplified( err ) as Arc3;
					if ( cyl != null ) cir = GetEdgeCurve( 1 ).GetSimplified( err ) as Arc3;
				}
				else if ( IsLinearV && Cols >= 3 )
				{
					cyl = GetEdgeCurve( 0 ).GetSimplified( err ) as Arc3;
					if ( cyl != null ) cir = GetEdgeCurve( 2 ).GetSimplified( err ) as Arc3;
				}
				if ( cir != null )
				{
					var cly = Cylinder.TryMake( cyl, cir, err );
					if ( cly != null )
					{
						// The trims are lofted before copying, so they carry over to the cylinder.
						LoftTrimmingCurves();
						return CopyToSimplified( cly, err );
					}
				}
			}
			return this;
		}
		public override void GetOuterPoints( List<Point3f> pts )
		{
			if ( HMesh != null )
			{
				HMesh.GetOuterPoints( pts );
				return;
			}
			if ( mTrims == null || mTrims.Count == 0 )
			{
				// With no trims, the control points themselves serve as outer points.
				pts.AddRange( mCtrl.Select( a => (Point3f)a ) );
				return;
			}
			var p3 = new List<Point3>();
			// UV-only trims are discretized in parameter space and mapped through Evaluate.
			// Otherwise only the XYZ trims contribute, and UV trims are skipped.
			if ( mTrims.All( a => a.IsUVCurve ) )
			{
				foreach ( var t in mTrims )
				{
					t.Discretize( p3, 1.0 );
					pts.AddRange( p3.Select( a => (Point3f)Evaluate( a.X, a.Y ) ) );
					p3.Clear();
				}
			}
			else
			{
                foreach ( var t in mTrims )
                {
                    if ( !t.IsUVCurve )
                    {
                        t.Discretize( p3, 1.0 );
                        pts.AddRange( p3.Select( a => (Point3f)a ) );
                        p3.Clear();
                    }
                }
            }
		}
		public override Point3 Evaluate( double u, double v )
		{
			// Clamping just short of the end keeps ComputeBasis in the last valid knot span.
			u         = u.Clamp( mUImp.StartT, mUImp.EndT - 1E-8 );
			v         = v.Clamp( mVImp.StartT, mVImp.EndT - 1E-8 );
			// ComputeBasis returns the span index and fills _N with the Degree + 1 nonzero basis
			// values used below.
			var uk    = mUImp.ComputeBasis( u );
			var ud    = mUImp.Degree;
			var vk    = mVImp.ComputeBasis( v );
			var vd    = mVImp.Degree;
			var rows  = mVImp.CPts;
			Point3 sm = Geo.P3( 0, 0, 0 ), result;
			double tw = 0;
			// Sums N_i·N_j·w·P and N_i·N_j·w over the (ud + 1)·(vd + 1) active points, then
			// divides. For example, with degree 1, unit weights and a point midway in both
			// directions, each basis value is 0.5 and the result averages four points.
			for ( var i = 0 ; i <= ud ; i++ )
			{
				var uRow = uk - ud + i;
				var bas1 = mUImp._N[i];
				var sm1  = Geo.P3( 0, 0, 0 );
				var tw1  = 0.0;
				for ( var j = 0 ; j <= vd ; j++ )
				{
					int vRow = vk - vd + j;
					var bas2 = mVImp._N[j] * mWeight[( uRow * rows ) + vRow];
					sm1      = sm1 + mCtrl[( uRow * rows ) + vRow] * bas2;
					tw1      = tw1 + bas2;
				}
				tw = tw + ( tw1 * bas1 );
				sm = sm + ( sm1 * bas1 );
			}
			// A zero weight sum falls back to 1, so the division cannot blow up.
			if ( tw.IsZero() )
			{
				tw = 1;
			}
			result = sm * ( 1 / tw );
			return result;
		}
		public override void Xform( Matrix3 xfm )
		{
			base.Xform( xfm );
			// Control points are transformed in place, and weights are left unchanged.
			xfm.Transform( mCtrl );
		}
		public List<Point3> GetCorners( bool iTriangle )
		{
			var cols = mUImp.CPts;
			var rows = mVImp.CPts;
			// The corners are returned in loop order: first u and first v, last u and first v,
			// last u and last v, first u and last v.
			var rv = new List<Point3> { mCtrl[0], mCtrl[( cols -1 ) * rows], mCtrl[ ( cols * rows ) - 1 ], mCtrl[rows - 1] };
			if ( iTriangle )
			{
				// Each entry is the distance from a corner to the next, wrapping around. The first
				// corner of the shortest side is dropped, which discards a collapsed corner.
				var ix = rv.SelectPairCircular( ( a, b ) => a.DistTo( b ) ).MinIndex();
                rv.RemoveAt( ix );
			}
            return rv;
		}
		public Contour3 GetEdgeCurves()
		{
			var crn = new Contour3();
			// Edges 0 and 1 keep their direction and edges 2 and 3 are flipped, so the four curves
			// chain around the boundary.
			crn.AddCurve( GetEdgeCurve( 0 ) );
			crn.AddCurve( GetEdgeCurve( 1 ) );
			var t  = GetEdgeCurve( 2 );
			t.Flip();
			crn.AddCurve( t );
			t = GetEdgeCurve( 3);
			t.Flip();
			crn.AddCurve( t );
			crn.Simplify( Geo.TessErr );
			return crn;
		}
		public NurbCurve3 GetEdgeCurve( int n )
		{
			// Even n runs along u with Cols points and u knots. Odd n runs along v with Rows
			// points and v knots.
			var p3= new Point3[ ( ( n & 1 ) == 0 ) ? Cols : Rows ];
			var w = new double[p3.Length];
			var itr = ( n & 1 ) == 0 ? mUImp : mVImp;
			var knots  = itr.Knot.ToArray();
			int rw, i;
			int rows = Rows;
			int cols = Cols;
			int n1;
			switch ( n )
			{
				case 0:
					for ( i = 0 ; i < p3.Length ; i++ ) { p3[i] = mCtrl[rw = ( i * rows )]; w[i] = mWeight[rw];}
					break;
				case 1:
					n1 = ( cols - 1 ) * rows;
					for ( i = 0 ; i < p3.Length ; i++ ) { p3[i] = mCtrl[rw = ( n1 + i )]; w[i] = mWeight[rw];}
					break;
				case 2:
					n1 = ( rows - 1 );
					for ( i = 0 ; i < p3.Length ; i++ ) { p3[i] = mCtrl[rw = n1+( i*rows )]; w[i] = mWeight[rw];}
					break;
				default:
					for ( i = 0 ; i < p3.Length ; i++ ) { p3[i] = mCtrl[rw = i]; w[i] = mWeight[rw];}
					break;
			}
			return new NurbCurve3( p3, knots, w );
		}

		void SetFlags()
		{
			// Check for control points in a line

			bool isLinearU = Rows  == 2;
			bool isLinearV = Cols  == 2;

			if ( !isLinearV )
			{
				var rows = mVImp.CPts;
				isLinearV = true;
				// Checks every fixed-v row of control points across u. One bent row ends the test.
				for ( int i = Rows - 1 ; i >= 0 ; i-- )
				{
					var part  = Cols.Generate().Select( a => mCtrl[a * rows + i] ).ToList();
					if ( !Geo.AreLinear( part, 1E-6 ) )
					{
						isLinearV = false;
						break;
					}
				}
			}
			if ( isLinearV )
			{
				// Set when all rows across u are straight.
				mFlags   |= EFlags.ULinear;
			}
			if ( !isLinearU )
			{
				var rows = mVImp.CPts;
				isLinearU = true;
				// Checks every fixed-u column of control points across v.
				for ( int i = Cols - 1 ; i >= 0 ; i-- )
				{
					var part  = Rows.Generate().Select( a => mCtrl[i * rows + a] ).ToList();
					if ( !Geo.AreLinear( part, 1E-6 ) )
					{
						isLinearU = false;
						break;
					}
				}
			}
			if ( isLinearU )
			{
				mFlags   |= EFlags.VLinear;
			}
			// See if we can turn this thing into a plane by checking the control points
			var isPlanar = false;
			if ( !isPlanar )
			{
				// The plane passes through three of the corner control points. All control points
				// must lie within 1E-6 of it, and an invalid plane from collinear corners fails
				// the test.
				var corners = GetCorners( true );
				var plnDef = new PlaneDef( corners[0], corners[1], corners[2] );
				isPlanar = plnDef.Valid && mCtrl.All( a => plnDef.Dist( a ) <= 1E-6 );
			}
			if ( isPlanar )
			{
				mFlags |= EFlags.Planar;
			}
		}
	}
}
