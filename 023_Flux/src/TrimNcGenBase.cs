/*
 * Base for generators that write NC text into the shared mOut buffer. Each program, cut,
 * traversal, laser, frame and motion step is a virtual hook with an empty body, so a derived
 * generator overrides only the steps its controller needs. InterpShape chooses a shape hook from
 * the shape's id, calling it only when the matching capability flag is set in mCaps.
 */
using System.Text;

namespace Flux;

/// <summary>
/// Base class of trim NC generators
/// </summary>
internal abstract class TrimNcGenBase
{
   /// <summary>
   /// Each member is a separate bit, so capabilities combine with OR. Circle is 16, Obround 32,
   /// Rect 64 and RRect 128; for example, Circle | Rect is 80, and HasFlag then passes for both.
   /// </summary>
   [Flags]
   public enum NcCaps
   {
      None = 0,
      Arc3Pt = 1,
      Arc2D = 2,
      Frame = 4,
      Circle = 0x1 << 4,
      Obround = 0x1 << 5,
      Rect = 0x1 << 6,
      RRect = 0x1 << 7,
   }

   readonly NcCaps mCaps;
   readonly protected StringBuilder mOut = new();

   protected TrimNcGenBase() {
      
   }

   protected virtual void InterpLineTo(Point3 toPt) { }
   protected virtual void InterpLineTo(WristPosture toPosture) { }
   protected virtual void InterpArcTo(Point3 toPt, Point3 thruPt) { }

   protected virtual void LaserOn(string table) { }
   protected virtual void LaserPause() { }
   protected virtual void LaserResume() { }
   protected virtual void LaserOff() { }
   protected virtual void BeginNC(string progName) { }
   protected virtual void EndNC() { }
   protected virtual void BeginCut(int cutNo) { }
   protected virtual void EndCut(int cutNo) { }
   protected virtual void BeginTraversal() { }
   protected virtual void EndTraversal() { }

   protected virtual void InterpCircle(StdShapeDesc3 ssd, double startLie) { }

   protected virtual void InterpRect(StdShapeDesc3 ssd, double startLie) { }

   protected virtual void InterpRoundRect(StdShapeDesc3 ssd, double startLie) { }

   protected virtual void InterpObround(StdShapeDesc3 ssd, double startLie) { }

   protected virtual void SetFrame(CoordSystem cs) { }
   protected virtual void ResetFrame() { }

   void InterpTraversal() {

   }

   void InterpContour() {
      InterpShape(default, 0);
   }

   /// <summary>
   /// The result is true when a dedicated shape hook wrote the shape. It is false when the
   /// capability flag is missing, so the caller must then produce the shape some other way.
   /// </summary>
   bool InterpShape(StdShapeDesc3 ssd, double startLie) {
      switch (ssd.Id) {
         case ShapeId.Circle:
            if (mCaps.HasFlag(NcCaps.Circle)) {
               InterpCircle(ssd, startLie);
               return true;
            }
            return false;
         case ShapeId.Rectangle:
            if (mCaps.HasFlag(NcCaps.Rect)) {
               InterpRect(ssd, startLie);
               return true;
            }
            return false;
         case ShapeId.RoundRectangle:
            if (mCaps.HasFlag(NcCaps.RRect)) {
               InterpRoundRect(ssd, startLie);
               return true;
            }
            return false;
         case ShapeId.Obround:
            if (mCaps.HasFlag(NcCaps.Obround)) {
               InterpObround(ssd, startLie);
               return true;
            }
            return false;
      }
      // Any shape id other than the four handled above raises an exception instead of returning
      // false.
      throw new IndexOutOfRangeException();
   }
}
