namespace Flux {

   /// <summary>
   /// _Last marks the count of line types.
   /// </summary>
   public enum ELType { Continuous, Dot, Dash, DashDot, Border, Center, Hidden, Dash2, DashDotDot, Phantom, _Last }//enum

   }//namespace
