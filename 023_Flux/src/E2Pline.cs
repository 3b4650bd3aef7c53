/*
 * Wraps a Pline as a drawing entity and keeps it frozen except while a transform is applied.
 * Bounds, distance and crossing tests defer to the pline, and outer points add samples on curved
 * segments so extents include arcs. Replacing the pline drops the list of high-quality segment
 * indices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;

namespace Flux {
   public sealed class E2Pline : Entity2 {
      /// <summary>
      /// The caller's own pline is stored and frozen; null is rejected.
      /// </summary>
      public E2Pline( Pline p ) { if( (mPline=p) == null ) throw new ArgumentNullException( "p" ); p.IsFrozen = true; }
      public E2Pline( string s ) { mPline = new Pline( s ) { IsFrozen=true }; }
      public override Bound2 Bound { get { return mPline.Bound; } }
      public override double DistTo( Point2 pt ) { return mPline.DistTo( pt ); }

      public override IEnumerable<Point2> GetOuterPoints() {
         bool iFirst = true;
         foreach( var s in mPline.Segs ) {
            // Only the first segment emits its start; every segment emits its end, so shared
            // vertices are not repeated.
            if( iFirst ) { yield return s.A; iFirst = false; }
            // Curved segments add points at fractions 0, 1/8 through 7/8.
            if( s.IsCurved )
               for( int i = 0; i < 8; i++ )
                  yield return s.GetPointAt( i / 8.0 );
            yield return s.B;
         }
      }
      public override void XForm( Matrix2 m ) { 
         // Unfrozen only for the transform, then frozen again.
         mPline.IsFrozen = false; 
         mPline.Xform( m ); 
         mPline.IsFrozen = true;
         Redraw(); 
      }
		public override bool Crossing( Bound2 rect ) {
         if( !Bound.Intersects( rect ) ) return false;
			return rect.Contains( Bound ) || mPline.Crossing( rect );
		}
      public Pline Pline { 
         get { return mPline; }
         set { mHighQualitySegs = null; BA.Set( ref mPline, value, Redraw ); }
      }
      public List<int> HighQualitySegments {
         get => mHighQualitySegs;
         // A blank list is stored as null.
         set => mHighQualitySegs = value.IsBlank() ? null : value;
      }

      private E2Pline() { }

      Pline       mPline;
      List<int>   mHighQualitySegs;
   }
}
