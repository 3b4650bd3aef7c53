namespace Flux {

   public enum EImgInterp {
      /// <summary>
      /// The image sampling mode.
      /// </summary>
      Smooth,Pixelated
      }//enum

   }//namespace
