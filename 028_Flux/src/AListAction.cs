namespace Flux {
   /// <summary>
   /// The kind of change made to a list.
   /// </summary>
   public enum AListAction { Add, Remove }//enum

   }//namespace
