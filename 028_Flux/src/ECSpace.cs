namespace Flux {

   /// <summary>
   /// Coordinate space is either 3D or UV.
   /// </summary>
   public enum ECSpace {
      C3D, //default
      CUV,
      WCS = C3D, // world coordinates
      UV = CUV,
      }//enum

   }//namespace
