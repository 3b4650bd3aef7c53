/*
 * Names the drawing primitives; every alias below takes one of the seven base values, so a switch
 * over those seven covers every name.
 */
namespace Flux {
   public enum EDraw { Points, LineStrip, LineLoop, Triangle, Quad, Lines, Beziers,
      // Other names of the primitives above
      Default = LineStrip, Polyline = LineStrip, Poly2D = LineStrip, StripLines = LineStrip, Loop = LineLoop, Poly = LineLoop, PolyGon = LineLoop, Box = LineLoop, Circle = LineLoop, Nozzle = LineLoop,
      Line = Lines, Dash = Lines, X = Lines, Tris = Triangle, Billboard = Quad, QBez = Beziers }//enum

   }//namespace
