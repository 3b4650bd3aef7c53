namespace Flux {
   /// <summary>
   /// Order runs counterclockwise from bottom left.
   /// </summary>
   public enum ECorner : byte { BottomLeft,BottomRight,TopRight,TopLeft }//enum

   }//namespace
