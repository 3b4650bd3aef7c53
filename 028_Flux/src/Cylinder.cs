/*
 * Models a circular cylinder in a local frame, where u is the angle about the frame's Z axis and v
 * times mHScale is the height along it. Each constructor derives a frame, a radius and a domain
 * from its inputs (two arcs, an axis and genetrix line, or axis points and trim contours), calls
 * Init for the defaults and then narrows the domain. Evaluate, GetUV, GetFastMesh, GetAxis and
 * OuterContour all go through mTo or mFrom together with mRadius and mHScale. TryMake checks two
 * arcs before handing them to the arc constructor.
 */
using System.Diagnostics;

namespace Flux
{
	//------------------------------------------------------------------------------
	public sealed class Cylinder : CSSurf
	{
		/// <summary>
		/// Radius in world units, used directly by Evaluate and GetFastMesh.
		/// </summary>
		double mRadius;
		/// <summary>
		/// Multiplier from v to local Z. Scaling transforms grow it, so existing v values still
		/// reach the scaled points.
		/// </summary>
		double mHScale = 1.0;

		/// <summary>
		/// Init gives the default domain: u from 0 to 2π and v from 0 to the radius.
		/// </summary>
		public Cylinder( CoordSystem cs, double radius ) : base( cs ) { Init( cs, radius ); }

		[Used]
		Cylinder() { }

		/// <summary>
		/// Builds a cylinder from its two end arcs. Bottom.Start fixes where u = 0, and the line
		/// between the centres is the axis.
		/// </summary>
		public Cylinder( Arc3 bottom, Arc3 top )
		{
			var bctr  = bottom.Center;
			var tctr  = top.Center;
			// The bottom arc is flipped when its normal opposes the axis direction, unless its
			// domain is already reversed (the XOR). Either flip alone puts its start on the side
			// the frame expects.
			if ( ( Vector3.ZAxis * bottom.Xfm ).Opposing( ( tctr - bctr ) ) ^ bottom.Domain.Reversed )
			{
				bottom = (Arc3)bottom.Flipped();
			}
			var xdir1 = bottom.Start - bctr;
			var zdir1 = tctr     - bctr;
			var ydir1 = ( zdir1 * xdir1 ).Normalized();
			// Crossing back gives an X direction perpendicular to the axis, even when bottom.Start
			// is not exactly square to it.
			xdir1     = ( ydir1 * zdir1 ).Normalized();
			Init( new CoordSystem( bottom.Center, xdir1, ydir1 ), bottom.Radius );
			// Replaces Init's full-turn domain with the arc's sweep and the centre distance.
			// DomainRestricted records that it was narrowed.
			Domain    = new UVDomain( 0, 0, Math.Abs( bottom.Domain.TSpan ), bctr.DistTo( tctr ) );
			mFlags   |= EFlags.DomainRestricted;
		}

		/// <summary>
		/// The radius is the distance from genetrix.Start (after ordering) to the axis. The sweep
		/// runs from startAng to endAng, and the height is the genetrix length.
		/// </summary>
		public Cylinder( Line3 axis, Line3 genetrix, double startAng, double endAng )
		{
			var s1 = genetrix.Start;
			var e1 = genetrix.End;

			// Organize so that they are lined up
			if ( ( e1 - s1 ).Opposing( axis.End - axis.Start ) )
			{
				BA.Swap( ref s1, ref e1 );
			}
			// The centre is s1 projected onto the axis line, so the X direction below is radial.
			var ctr1  = s1.SnapToLine( axis.Start, axis.End );
			var zdir   = ( axis.End - axis.Start ).Normalized();
			var xdir1  = ( s1 - ctr1 ).Normalized();
			if ( !startAng.IsZero() )
			{
				xdir1 *= Matrix3.Rotation( axis.Start, axis.End, startAng );
			}
			// Y is the axis crossed with X, so the frame's Z runs along the axis.
			Init( new CoordSystem( ctr1, xdir1, zdir * xdir1 ), ctr1.DistTo( s1 ) );
			Domain = new( 0, 0, endAng - startAng, e1.DistTo( s1 ) );
			mFlags |= EFlags.DomainRestricted;
		}

		/// <summary>
		/// Fits a cylinder around trim contours. Discretized trim points are moved into an
		/// axis-aligned frame, and their angle and height ranges set the domain. The radius comes
		/// from gen's distance to the axis.
		/// </summary>
		public Cylinder( Point3 axis1, Point3 axis2, Point3 gen, Contour3[] trims )
		{
			// Create a coordinate system based on the cylinder's axis
			var zdir = ( axis2 - axis1 ).Normalized();
			zdir.GetXYFromZ( out var xdir, out var ydir );
			Matrix3.ToAndFrom( axis1, xdir, ydir, out var to, out var tf );
			var  svec = Point2.Zero;

			// Collect the extremities of the trims -- based on this le's rotate ccw arc
			var pts  = new List<Point3>();
			foreach ( var le in trims )
			{
				le.Discretize( pts, Geo.TessErr );
			}
			// gen is taken into the local frame, so its XY distance to the origin is its distance
			// to the axis.
			gen = gen * tf;
			var ang0 = 0.0;
			var ang1 = 0.0;
			var z0   = 0.0;
			var z1   = 0.0;
			for ( int i = 0, len = pts.Count ; i < len ; i++ )
			{
				var pt  = pts[i] * tf;
				var ang = svec.AngleTo( new( pt.X, pt.Y ) );
				var z   = pt.Z;
				// The first point seeds both ranges, so no sentinel values are needed.
				if ( i == 0 ) { ang0 = ang1 = ang; z0 = z1 = z; }
				var mid = ( ang1 + ang0 ) / 2;
				// Each angle goes through Geo.WithinPI against the midpoint of the range found so
				// far before the range widens. This keeps the points in one contiguous angle
				// range.
				ang     = Geo.WithinPI( ang, mid );
				ang0    = Math.Min( ang0, ang );
				ang1    = Math.Max( ang1, ang );
				z0      = Math.Min( z0, z );
				z1      = Math.Max( z1, z );
			}
			// Holds the start angle ang0. The X direction below points at it, so u = 0 is the
			// first trim angle.
			var xdir1 = ang0;
			// The origin sits on the axis at the lowest trim height, so v starts at 0.
			var ctr   = Geo.P3( 0, 0, z0 ) * to;
			xdir      = Vector2.UnitVec( xdir1 ) * to;
			ydir      = Vector2.UnitVec( xdir1 + Math.PI/2 ) * to;
			Init( new CoordSystem( ctr, xdir, ydir ), svec.DistTo( gen.ToPoint2() ) );
			Domain = new UVDomain( 0, 0, ang1 - ang0, z1 - z0 );
			mTrims = trims.ToList();
		}

		/// <summary> Note! This function is called when making the cylinder due to the was the cylinder algorithm resets its starting point </summary>
		public static Cylinder TryMake( Arc3 a1, Arc3 a2, double tolerance )
		{
			// Returns null unless the arcs have equal radii, lie square to the line joining their
			// centres, and have matching start and end points on one side of the axis.
			var ctr1 = a1.Center;
			var ctr2 = a2.Center;
			var axis = ( ctr1 - ctr2 ).Normalized();
			var zaxis1 = Vector3.ZAxis * a1.Xfm;
			var zaxis2 = Vector3.ZAxis * a2.Xfm;
			if ( !a1.Radius.EQ( a2.Radius, tolerance ) )
			{
				return null;
			}
			// A cosine of 0.9999 allows about 0.81° between each arc's normal and the centre line.
			if ( Math.Abs( axis.CosineTo( zaxis1 ) ) < 0.9999
			  || Math.Abs( axis.CosineTo( zaxis2 ) ) < 0.9999 )
			{
				return null;
			}
			// Will be reset when we create the cylinder
			var pts     = new Point3[] { ctr1, ctr2, a1.Start, a2.End };
			// The first planarity test pairs a1.Start with a2.End. The second pairs a2.Start with
			// a1.End, which checks that the sweeps line up across the two ends.
			if ( !Geo.ArePlanar( pts, tolerance ) )
			{
				return null;
			}
			pts[2]      = a2.Start;
			pts[3]      = a1.End;
			if ( !Geo.ArePlanar( pts, tolerance ) )
			{
				return null;
			}
			return new Cylinder( a1, a2 );
		}

		/// <summary>
		/// Shared by all constructors. It sets a full-turn u span and a v span equal to the radius,
		/// plus the flags for a linear v and a wrapping, circular u.
		/// </summary>
		void Init( CoordSystem cs, double radius )
		{
			Init( cs );
			Domain        = new UVDomain( 0, 0, Math.PI*2.0, radius );
			mFlags       |= EFlags.VLinear | EFlags.UCircular | EFlags.UWrap2PI | EFlags.GetUVFast;
			mRadius       = radius;
		}
		public double Radius => mRadius;
		/// <summary>
		/// The v span times mHScale. Abs keeps it positive when the domain runs backwards.
		/// </summary>
		public double Height => Math.Abs( Domain.VSpan * mHScale );
		[DebuggerBrowsable( DebuggerBrowsableState.Never )]
		public Contour3 OuterContour
		{
			// Computed once and cached in _outerContour.
			get {
				if ( _outerContour != null )
				{
					return _outerContour;
				}
				// An untrimmed cylinder, or one trimmed only in UV, gets a loop: bottom arc, seam
				// line up, top arc, seam line down. Otherwise the first XYZ trim is used.
				if ( NoTrimming || mTrims.All( a=>a.IsUVCurve ) )
				{
					var u1 = Domain.USpan;
					var a1 = new Arc3( mTo, mRadius, u1 );
					var a2 = new Arc3( mTo, mRadius, u1 );
					GetAxis( out var pt1, out var pt2 );
					// The top arc is the bottom arc moved along the axis by the domain height.
					a2.Xform( Matrix3.Translation( pt2 - pt1 ) );
					// One arc is reversed so the four curves run head to tail. Which one depends
					// on IsFlipped, so the loop's winding follows the surface orientation.
					if ( IsFlipped )
					{
						a1.Flip();
					}
					else
					{
						a2.Flip();
					}
					var l1 = new Line3( a1.End,   a2.Start );
					var l2 = new Line3( a2.End,   a1.Start );
					_outerContour = new Contour3( new Curve3[] { a1, l1, a2, l2 } );
					return _outerContour;
				}
				return _outerContour = XYZTrims.FirstOrDefault();
			}
		}
		Contour3 _outerContour;

		/// <summary>
		/// For example, with radius 5, u = π/2, v = 2 and mHScale 1, the local point is (0, 5, 2)
		/// before mTo.
		/// </summary>
		public override Point3 Evaluate ( double u, double v ) => new Point3( mRadius * Math.Cos( u ),
																			  mRadius * Math.Sin( u ),
																			  v       * mHScale ) * mTo;
		public override Vector3 EvalNormal( double u, double v )
		{
			// The local X axis turned by u about Z is the outward radial direction at that angle.
			var rv = Vector3.XAxis.Rotate( EAxis.Z, u ) * mTo;
			if ( InvertedNormal )
			{
				return -rv;
			}
			else
			{
				return rv;
			}
		}
		public override Mesh3 GetFastMesh( double fTolerance )
		{
			// Returns null when trims exist. The strip below covers the whole untrimmed domain
			// only.
			if ( mTrims != null )
			{
				return null;
			}
			var steps = Geo.GetArcSteps( mRadius, Domain.USpan, fTolerance );
			var deltaU = Domain.USpan / steps;
			var curU = Domain.U0;
			var startV = Domain.V0 * mHScale;
			var endV = Domain.V1 * mHScale;

			var mesh = new Mesh3();

			// Each of the steps + 1 angle stations adds a bottom vertex (index 2·ii) and a top
			// vertex (index 2·ii + 1). For example, steps = 2 gives 6 vertices and 4 triangles.
			for (int ii = 0; ii <= steps; ii++)
			{
				var cosU = Math.Cos(curU);
				var sinU = Math.Sin(curU);
				// One normal is shared by the two vertices at this station.
				mesh.AddNIdx( mesh.AddNormal( (Vector3f)( Geo.V3( cosU, sinU, 0 ) * mTo ) ), 2 );

				mesh.AddPIdx( mesh.AddPos( Geo.P3( mRadius * cosU, mRadius * sinU, startV ) * mTo ) );
				mesh.AddPIdx( mesh.AddPos( Geo.P3( mRadius * cosU, mRadius * sinU,   endV ) * mTo ) );
				if ( ii > 0 )
				{
					var I = ( ii - 1 ) * 2;
					// Two triangles span the quad between stations ii − 1 and ii. Edge flags are
					// set on the bottom and top rims, and also on the seam sides of the first and
					// last quads only, so inner diagonals and joins are not marked.
					mesh.AddTriangle( I,    true,  I + 2, false,  I + 1, ii == 1  );
					mesh.AddTriangle( I + 2, ii == steps, I + 3, true,  I + 1, false);
				}
				curU += deltaU;
			}
			return mesh;
		}
		/// <summary> Return u=angle, v=z </summary>
		public override Point2 GetUV( Point3 pt )
		{
			pt    = pt * mFrom;
			// Atan2 gives a value in (−π, π]. Anything below −0.001 is shifted by 2π, so u lies in
			// [−0.001, 2π). Points a hair below the seam stay near 0.
			var u = Math.Atan2( pt.Y, pt.X );
			if ( u < -0.001 )
			{
				// The first time we find the U param we should make it 'Smaller' that 360 degrees.
				u += Math.PI * 2;
			}
			// Dividing by mHScale inverts the height scaling in Evaluate.
			return new Point2( u, pt.Z / mHScale );
		}
		public override void Xform( Matrix3 xfm )
		{
			base.Xform( xfm );
			if ( xfm.HasScaling )
			{
				//  Do not create an elliptical cylinder:   The initial circle's X & Y axes are scales
				var scale  = xfm.ScaleFactor;
				mRadius   *= scale;
				mHScale   *= scale;
			}
		}
		public void AddOuterTrim()
		{
			//When creating the cylinder we may want to highlight the border of the cylinder, that border always lives at 0
			if ( Trims == null )
			{
				var dom = Domain;
				// The trim is the rectangle of the current domain. Lofting it gives the XYZ trim
				// that the flag then marks.
				AddTrimPline( Pline.MakeRectangle( dom.U0, dom.V0, dom.U1, dom.V1 ) );
				LoftTrimmingCurves();
				Trims[0].IsCylinderOutline = true;
			}
		}
		public void GetAxis( out Point3 pt1, out Point3 pt2 )
		{
			var dom = Domain;
			// The axis endpoints are the local origin line at the two ends of the v range, scaled
			// by mHScale.
			pt1 = Geo.P3( 0, 0, dom.V0 * mHScale ) * mTo;
			pt2 = Geo.P3( 0, 0, dom.V1 * mHScale ) * mTo;
		}
	}
}
