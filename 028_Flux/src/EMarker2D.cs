namespace Flux {

   public enum EMarker2D {
      ArrowEW, ArrowEWS, ArrowE, ArrowW, ArrowNEWS, Cross, Plus, CSMarker, TreFoil, Circle, TwoCircles, 
      ArrowNS,
      // Shapes of Lux.GetMarker, whose table holds 12 entries (Circle is its entry 9, TwoCircles is drawn apart).
      CrossSolid = 0, CrossCircled = 1, Arrow90 = 2, Arrow45 = 3, Arrow135 = 4, CrossHatch = 5, Diamond = 6, Diag5p = 7, Star5 = 8, Diamond45 = 11,
      /// <summary>
      /// Marks the count of markers.
      /// </summary>
      _Last,
      // Other names of the markers above
      X = Cross, Cross122 = Cross, Axis = CSMarker, Origin122 = CSMarker, Flower122 = TreFoil, Circle1 = Circle, Dimple = Circle, UDimple = TwoCircles
      }//enum

   }//namespace
