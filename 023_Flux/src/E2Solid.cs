/*
 * A filled polygon kept as a closed ring of points; distance and crossing tests walk every edge,
 * including the one from the last point back to the first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Flux {
   public sealed class E2Solid : Entity2 {
      public E2Solid( Point2[] pts ) {
         mPts=pts.ToArray();
         // With four points the last two are swapped, so input order 0,1,2,3 becomes ring 0,1,3,2:
         // corners (0,0),(1,0),(0,1),(1,1) give the square (0,0),(1,0),(1,1),(0,1).
         if( mPts.Length == 4 ) BA.Swap( ref mPts[ 2 ], ref mPts[ 3 ] );
      }
      [Used]
      private E2Solid() { }

      public override Bound2 Bound { get { return new Bound2( mPts ); } }

      readonly Point2[]  mPts;

      public IList<Point2>    Pts  => mPts;

      public override double DistTo( Point2 pt ) {
         double dist = double.MaxValue;
         for( int i = 0, c = mPts.Length; i < c; i++ ) 
            dist = Math.Min( dist, pt.DistToLineSeg( mPts[ i ], mPts[ ( i + 1 ) % c ] ) );
         return dist;
      }

      public override IEnumerable<Point2> GetOuterPoints() => mPts;

      public override void XForm( Matrix2 m ) { m.Transform( mPts ); Redraw(); }

      public override bool Crossing( Bound2 rect ) {
         if( !Bound.Intersects( rect ) ) return false;
         if( rect.Contains( Bound ) ) return true;
         for( int i = 0, c=mPts.Length; i < c; i++ )
            if( rect.CrossingLineSeg( mPts[ i ], mPts[ ( i + 1 ) % c ] ) ) return true;
         return false;
      }
   }
}
