namespace Flux {

   /// <summary>
   /// The line corner join style.
   /// </summary>
   public enum ELJoin { Miter, Round, Bevel }//enum

   }//namespace
