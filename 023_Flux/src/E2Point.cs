/*
 * A single point entity with a display mode and a free tag; its bound is the zero-size box at the
 * point and distance is straight-line distance.
 */
using System.Collections.Generic;
using System.Windows;
using System.Xml.Serialization;

namespace Flux {
   public sealed class E2Point : Entity2 {
      public E2Point( Point2 p ) { mPt = p; }
      [Used]
      private E2Point() { }
      public override Bound2 Bound => new Bound2( Pt, Pt );
      public override double DistTo( Point2 pt ) { return pt.DistTo( Pt ); }
      public override IEnumerable<Point2> GetOuterPoints() => new[] { Pt };
      public override void XForm( Matrix2 m ) { Pt = Pt = Pt * m; Redraw(); }

      /// <summary>
      /// Setting the point or mode redraws through the Set helper.
      /// </summary>
      public Point2 Pt       { get { return mPt;  } set { FX.Set( ref mPt, value, Redraw ); } }

      public EPDMode Mode     { get { return mMode;  } set { BA.Set( ref mMode, value, Redraw ); } }

         Point2 mPt;
      EPDMode mMode;
      object _Tag;
      public object Tag { get => _Tag; set => _Tag = value; }
   }
}
