/*
 * Models a bend line on a flat 2D drawing: collinear points taken in pairs as segments, with the
 * bend's angle, radius, thickness, K-factor and a kind that selects standard, coining,
 * double-sheet, flat-bend and other variants. The constructor orders the points along the line's
 * dominant direction and flags the entity ill-formed when it cannot. Deduction, FlatWidth and
 * KFactor are linked: setting Deduction sets FlatWidth, which solves for KFactor, and the getters
 * run the same formulas back. IsCoining, IsPreBent and IsPostBent push their value to the 3D flex
 * whose BendlineUID matches this UID, and several setters call Dirty to redraw and mark the
 * drawing changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;
using Flux;

namespace Flux {
   public sealed class E2Bendline : Entity2 {
      /// <summary>
      /// Thickness is written to the field directly, so no Dirty call and no radius defaulting
      /// happen here. Deduction is assigned last because its setter converts through FlatWidth into
      /// KFactor using the Radius, Thickness and Angle already set; a NaN deduction leaves the
      /// default K-factor.
      /// </summary>
      public E2Bendline( IEnumerable<Point2> pts, double angle, double thickness, double radius = double.NaN, double deduction = double.NaN ) {
         mThickness = thickness;
         Pts = pts.ToArray();
         // The angle is rounded to float precision before it is stored.
         Angle = (float)angle;
         // Points form segments in pairs, so an odd count or fewer than two is ill-formed, and
         // such points are kept unsorted.
         if( Pts.Length < 2 || (Pts.Length & 1 ) == 1 ) Flags |= E2Flags.IllFormed;
         else {
            // Sorts along whichever axis the first-to-last vector spans more, then reverses if
            // that vector ran negative, so the given end order is kept. E.g. first (10,0), last
            // (0,1): |dx| 10 > |dy| 1, so it sorts by X and reverses since dx < 0.
            var v = Pts.Final() - Pts[ 0 ];
            if( Math.Abs( v.X ) > Math.Abs( v.Y ) ) {
               Pts = Pts.OrderBy( a => a.X ).ToArray();
               if( v.X < 0 ) Array.Reverse( Pts );
            } else {
               Pts = Pts.OrderBy( a => a.Y ).ToArray();
               if( v.Y < 0 ) Array.Reverse( Pts );
            }
            // Each interior point must lie within 0.001 of the line through the first and last
            // points.
            for( int i = 1; i < Pts.Length - 1; i++ ) 
               if( Pts[ i ].DistToLine( Pts[ 0 ], Pts.Final() ) > 0.001 ) Flags |= E2Flags.IllFormed;
         }
         Radius = radius;
         Deduction = deduction;
      }
      [Used]
      private E2Bendline() { }

      /// <summary>
      /// Copies the raw fields, so NaN values meaning unset stay unset; deduction is passed as NaN
      /// so the constructor leaves KFactor alone and the copied mKFactor is kept. Only the lock
      /// flag is copied into IsRadiusFixed.
      /// </summary>
      public E2Bendline WithPts( IEnumerable<Point2> pts ) => new E2Bendline( pts, Angle, Thickness, Radius, double.NaN ) { 
         Kind = Kind, BumpCount = BumpCount, mKFactor = mKFactor, mRadius = mRadius, mAirgap = mAirgap, mLateralShift = mLateralShift, mVWidth = mVWidth, IsRadiusFixed = Get( E2Flags.RadiusLocked ),
         PunchName = PunchName, DieName = DieName, SeqNo = SeqNo, PrebendAngle = PrebendAngle, IsPostBent = IsPostBent, IsPreBent = IsPreBent, Moniker = Moniker, IsDoubleSheet = IsDoubleSheet, IsCoining = IsCoining, 
      };

      public float  Airgap {
         get { return mAirgap; }
         set { mAirgap = value; }
      }

      public override Bound2 Bound => new Bound2( Pts );

      /// <summary>
      /// Coining is allowed up to a radius of 3.5 or the tool library's maximum coining radius,
      /// whichever is larger, and never for double-sheet bends.
      /// </summary>
      public bool			CanCoin        => Radius <= Math.Max( 3.5, BToolLibrary.MaxCoiningRadius ) && !IsDoubleSheet;

      public double        FlatWidth {
         // Arc length at the neutral fiber, |angle| × (Radius + KFactor × Thickness), with
         // PrebendAngle for flat bends. E.g. angle π/2, radius 2, K 0.35, thickness 2 gives 1.5708
         // × 2.7 ≈ 4.241.
         get { return Kind == EKind.FlatBend ? Math.Abs( PrebendAngle ) * ( Radius + KFactor * Thickness ) : Math.Abs( Angle ) * ( Radius + KFactor * Thickness ); }
         set {
            if( value.IsNaN() ) return;
            var angle = Kind == EKind.FlatBend ? PrebendAngle : Angle;
            // Inverts the formula for KFactor; since the KFactor setter can drop out-of-range
            // values, FlatWidth may not read back what was set.
            KFactor = ( value / Math.Abs( angle ) - Radius ) / Thickness;
         }
      }

      public bool          IsRadiusFixed {
         // Radius counts as fixed when the bend angle exceeds 159° in magnitude or the lock flag
         // is set; only the flag is stored, so setting false cannot unfix a steep bend.
         get { return Math.Abs( mAngle ) > IntExtensions.D2R( 159 ) || Get( E2Flags.RadiusLocked ); }
         set { Set( E2Flags.RadiusLocked, value ); }
      }
      public double        LateralShift { get { return mLateralShift; } set { mLateralShift = value; } }

      public double        Thickness {
         get { return mThickness; }
         set {
            BA.Set( ref mThickness, value, Dirty );
            // With an unlocked radius that is currently zero, the radius follows the new
            // thickness.
            if( !IsRadiusFixed && mRadius.IsZero( Geo.Epsilon ) ) mRadius = mThickness;
         }
      }
      public Point2[] Pts {
         get { return mPts; }
         set { mPts = value; Redraw(); }
      }

      public double        VWidth { get { return mVWidth; } set { mVWidth = value; } }

      public double        Radius {
         // An unset (NaN) radius reads as 1.5 × thickness, e.g. 3 for thickness 2, while the field
         // stays NaN.
         get { return !mRadius.IsNaN() ? mRadius : Thickness * 1.5; }
         set { BA.Set( ref mRadius, value, Dirty ); }
      }

      public SeqDisplayInfo  SeqDisplay { get { return _seqDisplay; } set { _seqDisplay = value; Redraw(); } }


      public double        KFactor {
         get { return mKFactor; }
         set {
            // Changes within 0.001 of the current value are ignored.
            if( value.EQ( mKFactor, 0.001 ) ) return;
            double min = 1e-6, max = 0.999999;
            if( IsDoubleSheet ) { min = -0.5; max = 1.5d; }
            // BumpCount above 1 widens the range to -100..100 and overrides the double-sheet
            // range; values outside the chosen range are dropped without notice.
            if( BumpCount > 1 ) { min = -100d; max = 100d; }
            if( value.Between( min, max ) ) { mKFactor = value; Dirty(); }
         }
      }

      public double        Angle              { get { return mAngle; } set { BA.Set( ref mAngle, value, Dirty ); } }
      /// <summary>
      /// Interior angle is π minus the bend magnitude with the bend's sign: π/2 gives π/2, 2π/3
      /// gives π/3, and the default bend of π gives 0.
      /// </summary>
      public double        InteriorAngle      { get { return ( Math.PI - Math.Abs( mAngle ) ) * Geo.Sign( mAngle ); } set { Angle = ( Math.PI - Math.Abs( value ) ) * Geo.Sign( value ); } }
      /// <summary>
      /// A hem is a bend folded within 0.2 rad of flat, with radius not above 8.01.
      /// </summary>
      public bool          IsHem => Math.Abs(InteriorAngle) > 0.2 ? false : !( Radius > 8.01 );
      public bool          IsCoining {
         get { return Kind == EKind.Coining; }
         set {
            if( value == IsCoining ) return;
            // Off is reached only from Coining, so it resets Kind to Std.
            Kind = value ? EKind.Coining : EKind.Std;
            var fx = PairedFlex;
            if( fx != null )
               fx.IsCoining = value;
         }
      }

      public bool          IsDoubleSheet {
         get { return Kind == EKind.DoubleSheetBendHalf; }
         set { if( value == IsDoubleSheet ) return;
               Kind = value ? EKind.DoubleSheetBendHalf :EKind.Std;
      }
      }
      public bool          IsFlatBend   {
         get { return Kind == EKind.FlatBend; }
         set {
            if( value == IsFlatBend ) return;
            // A new flat bend gets a prebend of π/4 (45°); clearing it resets the prebend to 0.
            if( value ) {
               var a = Math.PI / 4;
               Kind = EKind.FlatBend;
               PrebendAngle = a;
            } else {
               Kind = EKind.Std;
               PrebendAngle = 0;
            }
         }
      }

      public bool          IsPreBent {
         get { return Get( E2Flags.PreBent ); }
         // When Set reports false the setter returns before touching the flex.
         set { if( !Set( E2Flags.PreBent, value ) ) return;
               var fx = PairedFlex; if( fx != null ) fx.IsPreBent = value;
      }
      }
      public bool          IsPostBent {
         get { return Get( E2Flags.PostBent ); }
         set {
            if( !Set( E2Flags.PostBent, value ) ) return;
            var fx = PairedFlex; if( fx != null ) fx.IsPostBent = value;
         }
      }
      /// <summary>
      /// A prebend equal to π is stored as 0.
      /// </summary>
      public double        PrebendAngle { get { return mPrebendAngle; } set { BA.Set( ref mPrebendAngle, value.EQ( Math.PI ) ? 0 : value, Dirty ); } }
      public double        IntPrebendAngle { get { return ( Math.PI - Math.Abs( mPrebendAngle ) ) * Geo.Sign( mPrebendAngle ); } set { PrebendAngle = ( Math.PI - Math.Abs( value ) ) * Geo.Sign( value ); } }

      public double        Deduction {
         // Allowance is 2 × tan(a/2) × (Radius + Thickness) up to 90°, with the tangent term held
         // at 1 beyond, and deduction is allowance minus flat width. E.g. a = π/2, radius 2,
         // thickness 2: 2 × 1 × 4 = 8, minus 4.241 gives ≈ 3.759.
         get { var a = Math.Abs( Kind == EKind.FlatBend ? PrebendAngle : mAngle );
               var allowance = 2 * ( a <= Math.PI / 2 ? Math.Tan( a / 2 ) : 1 ) * (Radius + Thickness );
               return allowance - FlatWidth;
         }
         set {
            if( value.IsNaN() ) return;
            var a = Math.Abs( Kind == EKind.FlatBend ? PrebendAngle : mAngle );
            var allowance = 2 * ( a <= Math.PI / 2 ? Math.Tan( a / 2) : 1 ) * ( Radius + Thickness );
            // The remainder becomes FlatWidth and thus KFactor, so a deduction is stored only as a
            // K-factor.
            FlatWidth = allowance - value;
         }
      }
      public EKind         Kind       { get { return mKind; } set { mKind = value; } }
      public E3Flex        PairedFlex {
         // Searches the model's flexes on each access; null when drawing, owner or model is
         // missing or no flex has this UID.
         get { return Dwg?.Owner?.Model?.Flexes.FirstOrDefault( a => a.BendlineUID == UID ); }
      }

      public short         SeqNo      { get { return mSeqNo; } set { mSeqNo = value; } }

      public bool          CanGroupWith( E2Bendline other ) {
         if( other == null || other == this ) return false;
         // Squared distances are compared, so 0.01 allows points up to 0.1 off this line.
         if( !Radius.EQ( other.Radius, 0.01 ) || !Angle.EQ( other.Angle, 0.002 ) || Kind != other.Kind ) return false;
         foreach( var a in other.Pts ) 
            if( a.DistToLineSq( Pts[ 0 ], Pts.Final() ) > 0.01 ) return false;
         return true;
      }

      void Dirty() { Redraw(); Dwg?.Dirty( false ); }

      public override IEnumerable<Point2> GetOuterPoints() => Pts;

      /// <summary>
      /// Measures the nearest parallel edge on each side of the bend at the given point, from
      /// closed visible plines and other bends; left and right get the distance, ltext and rtext
      /// that distance plus half the deductions.
      /// </summary>
      public void GetFlangeSizes( Point2 pt, out double left, out double right, out double ltext, out double rtext ) {
         // MaxValue marks a side where nothing was found; its text value then stays 0.
         left = right = double.MaxValue;
         ltext = rtext = 0d;

         var a = Pts[ 0 ];
         var b = Pts.Final();
         pt = pt.SnapToLine( a, b );
         // The snapped point must fall between the bend's first and last point, fraction 0 to 1.
         if( Dwg != null && pt.LieOn( a, b ).Between( 0, 1 ) ) {
            foreach( var p in Dwg.E2Plines ) {
               if( p.Pline.IsOpen || !p.Layer.Visible ) continue;
               foreach( var s in p.Pline.Segs ) {
                  if( s.IsCurved ) continue;
                  var d0 = s.A.DistToLine( a, b );
                  var d1 = s.B.DistToLine( a, b );
                  // A segment qualifies only if both ends are equally far from the bend (parallel
                  // within 0.01) and it is not on the line itself.
                  if( d0.EQ( d1, 0.01 ) && !d0.IsZero( 0.001 ) ) {
                     bool side0 = s.A.LeftOf( a, b );
                     bool side1 = s.B.LeftOf( a, b );
                     if( side0 == side1 ) {
                        // The snapped point must project inside the segment, so the edge faces
                        // that spot.
                        var t = pt.SnappedLieOn( s.A, s.B );
                        if( t < 0 || t > 1 ) continue;
                        if( side0 ) { if( d0 < left ) ltext = ( left = d0 ) + Deduction / 2; } 
                        else if( d0 < right ) rtext = ( right = d0 ) + Deduction / 2;
                     }
                  }
               }
            }
            // Other bends are tested the same way by their end points, and their own half
            // deduction is added to the text value.
            foreach( var bend in Dwg.Bendlines ) {
               if( bend == this ) continue;
               var s0 = bend.Pts[ 0 ];
               var s1 = bend.Pts.Final();
               var d0 = s0.DistToLine( a, b );
               var d1 = s1.DistToLine( a, b );
               if( d0.EQ( d1, 0.01 ) && !d0.IsZero( 0.001 ) ) {
                  bool side0 = s0.LeftOf( a, b );
                     var t = pt.SnappedLieOn( s0, s1 );
                     if( t < 0 || t > 1 ) continue;
                     if( side0 ) { if( d0 < left ) ltext = ( left = d0 ) + Deduction / 2 + bend.Deduction/2; } 
                     else if( d0 < right ) rtext = ( right = d0 ) + Deduction / 2 + bend.Deduction/2;
               }
            }
         }
      }

      public override double DistTo( Point2 pt ) {
         double min = double.MaxValue;
         // Points are read in pairs, each pair one segment; the result is the smallest distance to
         // any of them.
         for( int i = 0; i < mPts.Length; i += 2 ) 
            min = Math.Min( pt.DistToLineSeg( mPts[ i ], mPts[ i + 1 ] ), min );
         return min;
      }
      public override bool Crossing( Bound2 rect ) {
         // Bounds give a fast reject and a fast accept before segments are tested.
         if( !Bound.Intersects( rect ) ) return false;
         if( rect.Contains( Bound ) ) return true;
         for( int i = 0; i < mPts.Length; i += 2 )
            if( rect.CrossingLineSeg( mPts[ i ], mPts[ i + 1 ] ) ) return true;
         return false;
      }
      /// <summary>
      /// Joining a drawing that has an owner adopts the owner's thickness through the setter, which
      /// may also default the radius.
      /// </summary>
      public override void SetDwg( Drawing2 dwg ) { base.SetDwg( dwg ); if( dwg != null && dwg.Owner != null ) Thickness=dwg.Owner.Thickness; }
      /// <summary>
      /// The array is transformed without reassigning Pts, so the setter's redraw does not run and
      /// Redraw is called here.
      /// </summary>
      public override void XForm( Matrix2 m ) { m.Transform( Pts ); Redraw(); }

      public enum EKind { Std, ZBendHalf, ZBend, DoubleSheetBendHalf, OpenHem, Coining, ClosedHem, FlatBend, Popout, Pushdown };
      public class SeqDisplayInfo { public int SeqNo; public char Suffix; public bool Done; }
      SeqDisplayInfo          _seqDisplay;
      [AuDefault( float.NaN )] private float  mAirgap				= float.NaN;
      public short            BumpCount;
      private double          mPrebendAngle;
      [AuDefault( double.NaN )] private double mLateralShift = double.NaN;

      private EKind                mKind;
      private Point2[]				mPts;
      /// <summary>
      /// The K-factor defaults to 0.35.
      /// </summary>
      private double					mThickness, mKFactor = 0.35;
      [AuDefault( double.NaN )]private double mVWidth = double.NaN;
      /// <summary>
      /// NaN means unset; Radius then falls back to 1.5 × thickness.
      /// </summary>
      [AuDefault( double.NaN )]private double mRadius = double.NaN;
      public string        PunchName, DieName, Moniker;

      /// <summary>
      /// The bend angle defaults to π, an interior angle of 0.
      /// </summary>
      private double						mAngle = Math.PI;
      private short						mSeqNo;
   }
}
