namespace Flux {
   public enum ECounter {
      /// <summary>
      /// Marks the count of counters.
      /// </summary>
      Last
      }//enum

   }//namespace
