namespace Flux {

   /// <summary>Enum is used as a key; literal is the variable name, not the attr name</summary>
   public enum DE {
      /// <summary>
      /// Starts at 1. A gap at 5 is left by the explicit value 6 for ColorOverride.
      /// </summary>
      Area=1,
      Perimeter, Bound2, Bound3,
      ColorOverride=6,
      Centroid,
      TagStr,
      Thickness,
      ZLevel,
      PierceDwell, EscapeDwell, //ONLY on displacement vector
      /// <summary>
      /// Marks the count of keys and must stay last.
      /// </summary>
      Last
      }//enum

   }//namespace
