/*
 * A spline entity that caches both its bound and a line discretization. Rational splines use the
 * discretized points for bounds and outer points, others their control points. Changes through
 * Spline, XForm or XFormCPt clear both caches before redrawing.
 */
using Flux;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Flux {
   public sealed class E2Spline : Entity2 {
      public E2Spline( Spline2 sp ) {  mSpline = sp; }
      [Used]
      private E2Spline() { }

      public override Bound2 Bound {
         get {
            // A zero bound means it is not yet computed.
            if( mBound.IsZero ) mBound = Spline.IsRational ? new Bound2( GetDiscretized( 0.5 ) ) : new Bound2( Spline.Ctrl );
            return mBound;
         }
      }
      public Spline2 Spline { 
         get { return mSpline; }
         set { mSpline = value; mBound = Bound2.Zero; _discrete = null; Redraw(); }
      }

      /// <summary>
      /// Distance uses a finer 0.1 tolerance and takes the minimum over consecutive point pairs.
      /// </summary>
      public override double DistTo( Point2 pt ) { return GetDiscretized( 0.1 ).SelectPair( pt.DistToLineSeg ).Min(); }

      public override bool Crossing( Bound2 rect ) {
			if( !Bound.Intersects( rect ) ) return false;
			if( rect.Contains( Bound ) ) return true;
         var list = GetDiscretized( 0.5 );
			for( int i = list.Count-2; i >= 0; i-- )
				if( rect.CrossingLineSeg( list[ i ], list[ i + 1 ] ) ) return true;
			return false;
		}


      public IList<Point2> GetDiscretized( double fError ) {
         // The cache is reused when the requested error is within a factor of two of the one it
         // was built with: cached at 0.5, a request of 0.3 reuses it, but 0.1 rebuilds.
         if( fError < _discreteError/2 || fError > 2 * _discreteError ) _discrete = null;
         return _discrete ?? ( _discrete = Spline.DiscretizeLineBounded( _discreteError = fError ) );
      }
      Bound2         mBound;
      Spline2        mSpline;
      List<Point2>	_discrete;
      /// <summary>
      /// Initial tolerance, the reference for the first reuse check.
      /// </summary>
      double         _discreteError = 1.0;

      public override IEnumerable<Point2> GetOuterPoints() { return Spline.IsRational ? GetDiscretized( 0.5 ) : Spline.Ctrl;  }
      public override void XForm( Matrix2 m ) { Spline.XForm( m ); _discrete = null; mBound=Bound2.Zero; Redraw(); }
      public void XFormCPt( int idx, Matrix2 v ) { mSpline.XFormCPt( idx, v ); _discrete = null; mBound = Bound2.Zero; Redraw(); }
   }
}
