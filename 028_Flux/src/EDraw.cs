namespace Flux {
   /// <summary>
   /// Primitive kinds for drawing.
   /// </summary>
   public enum EDraw { Points, LineStrip, LineLoop, Triangle, Quad, Lines, Beziers }//enum

   }//namespace
