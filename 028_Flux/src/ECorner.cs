namespace Flux {
   /// <summary>
   /// Order runs counterclockwise from bottom left.
   /// </summary>
   public enum ECorner : byte { BottomLeft,BottomRight,TopRight,TopLeft,
      // Compass, short and min/max names of the corners above
      SW=BottomLeft, SE=BottomRight, NE=TopRight, NW=TopLeft, LL=BottomLeft, LD=BottomLeft, MinXMinY=BottomLeft, BR=BottomRight, TR=TopRight, LeftBackTop=TopLeft }//enum

   }//namespace
