namespace Flux {

   /// <summary>
   /// Coordinate space is either 3D or UV.
   /// </summary>
   public enum ECSpace {
      C3D, //default
      CUV,
      }//enum

   }//namespace
