/*
 * Wraps a Profile placed by origin, rotation in degrees and scale, and takes bounds, hit tests and
 * outer points from its pline. The entity hooks its own Redraw into the profile's Redraw callback,
 * so profile changes repaint it. The constructor sets the hook, the Profile setter moves it, and
 * PostLoad restores it after loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Flux {
   public sealed class E2Profile : Entity2 {
      public E2Profile( Profile profile ) { ( mProfile = profile ).Redraw = Redraw; }
      [Used]
      private E2Profile() { }
      public Profile Profile {
         get { return mProfile; }
         // The old profile is unhooked first so it can no longer repaint this entity.
         set { if( mProfile != null ) mProfile.Redraw = null; if( ( mProfile = value ) != null ) mProfile.Redraw = Redraw; Redraw(); }
      }

      public override Bound2 Bound { get { return mProfile.Pline.Bound; } }
      public override double DistTo( Point2 pt ) { return mProfile.Pline.DistTo( pt ); }

      public override bool Crossing( Bound2 rect ) {
         if( !Bound.Intersects( rect ) ) return false;
         return rect.Contains( Bound ) || mProfile.Pline.Crossing( rect );
      }

      public override IEnumerable<Point2> GetOuterPoints() {
         // Only the first segment emits its start; curved segments add points at eighths so arcs
         // count.
         bool iFirst = true;
         foreach( var s in mProfile.Pline.Segs ) {
            if( iFirst ) { yield return s.A; iFirst = false; }
            if( s.IsCurved )
               for( int i = 0; i < 8; i++ )
                  yield return s.GetPointAt( i / 8.0 );
            yield return s.B;
         }
      }
      public override void XForm( Matrix2 m ) {
         var o = mProfile.Origin;
         // Composes the current placement with m and reads it back: the image of the unit X vector
         // relative to the image of the origin gives rotation and scale. E.g. a scale of 2
         // stretches (0,0)-(1,0) to length 2, so the profile is scaled by 2.
         var om = Matrix2.Translation( o.X, o.Y ) * Matrix2.Rotation( o, mProfile.Rotation.D2R() ) * m;

         var a = Geo.P2( 1.0, 0.0 ) * om;
         var b = Point2.Zero * om;
         var ang = Math.Atan2( a.Y - b.Y, a.X - b.X );
         var scale = b.DistTo( a );
         mProfile.Scale( scale );
         // The new origin is the translation part of the combined matrix.
         mProfile.Origin = new Point2( om.DX, om.DY );
         mProfile.Rotation = ang.R2D();
         Redraw();
      }

      [PostLoad] 
      public void PostLoad() {
         if( mProfile != null ) mProfile.Redraw = Redraw;
      }


      private Profile   mProfile;
   }
}
