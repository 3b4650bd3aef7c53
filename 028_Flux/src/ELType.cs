namespace Flux {

   /// <summary>
   /// _Last marks the count of line types.
   /// </summary>
   public enum ELType { Continuous, Dot, Dash, DashDot, Border, Center, Hidden, Dash2, DashDotDot, Phantom, _Last,
      // Names the readers use for the patterns above
      Solid = Continuous, Line = Continuous, Dashed = Dash, Divide = DashDotDot, SpacedDash = Dash2, CENTER = Center,
      // GEO line kinds of single entities (no dash pattern)
      HighQuality = _Last + 1, Evaporated, Custom,
      ByLayer = Continuous, PolyLine = Continuous, Flux_Dash = Dash, Dashed2 = Dash2, Flux_Center = Center, CntrBend = Center, CntrM = Center }//enum

   }//namespace
