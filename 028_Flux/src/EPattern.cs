namespace Flux {

   /// <summary>
   /// Pattern kinds.
   /// </summary>
   public enum EPattern { SINGLE, LAA, GRD, BHC, ARC }//enum

   }//namespace
