namespace Flux {

   /// <summary>
   /// The line end cap style.
   /// </summary>
   public enum ELCap { Butt, Round, Square }//enum

   }//namespace
