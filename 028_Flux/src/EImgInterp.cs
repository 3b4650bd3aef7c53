namespace Flux {

   public enum EImgInterp {
      /// <summary>
      /// The image sampling mode.
      /// </summary>
      Smooth,Pixelated,
      // Other names of the modes above
      Linear = Smooth, Nearest = Pixelated
      }//enum

   }//namespace
