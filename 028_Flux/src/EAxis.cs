namespace Flux {

   /// <summary>
   /// Cartesian axis selector.
   /// </summary>
   public enum EAxis { X, Y, Z }//enum

   }//namespace
