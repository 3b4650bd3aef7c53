namespace Flux {
   /// <summary>
   /// A 3x3 grid in row-major order with Nil at the centre, so the value divided by 3 gives the row
   /// and the remainder gives the column.
   /// </summary>
   public enum EDir9 { NW,N,NE,W,Nil,E,SW,S,SE, Center=Nil, Right=E }//enum

   }//namespace
