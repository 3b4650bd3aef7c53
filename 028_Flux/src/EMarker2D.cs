namespace Flux {

   public enum EMarker2D {
      ArrowEW, ArrowEWS, ArrowE, ArrowW, ArrowNEWS, Cross, Plus, CSMarker, TreFoil, Circle, TwoCircles, 
      ArrowNS,
      /// <summary>
      /// Marks the count of markers.
      /// </summary>
      _Last
      }//enum

   }//namespace
