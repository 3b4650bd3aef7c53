/*
 * A coordinate frame made of an origin plus X and Y direction vectors; Z is not stored but
 * computed as VecX * VecY. Frames are built from axes or from three points, moved by matrices, and
 * converted to a Matrix3 through Matrix3.To, which RotationTo, SlerpMatrix and the implicit
 * conversion all use. SlerpCS blends two frames by a fraction, moving the origin toward the other
 * frame's origin and rotating by that share of the rotation between them.
 */
namespace Flux
{  public struct CoordSystem {
      public Point3 Org;
      public Vector3 VecX;
      public Vector3 VecY;

      public static CoordSystem World = new CoordSystem(Point3.Zero);
      /// <summary>
      /// IsNil checks only the origin, so this frame counts as nil whatever its axes hold.
      /// </summary>
      public static CoordSystem Nil   = new CoordSystem(Point3.Nil);

      public CoordSystem(Point3 org, Vector3 xdir, Vector3 ydir) {
         Org  = org;
         VecX = xdir;
         VecY = ydir;
      }

      public CoordSystem(Point3 org) {
         Org  = org;
         VecX = Vector3.XAxis;
         VecY = Vector3.YAxis;
      }

      /// <summary>
      /// Only VecX comes straight from a point; VecY is derived from ony's offset by applying the
      /// product with VecX twice and normalizing, rather than taken as ony - org.
      /// </summary>
      public CoordSystem(Point3 org, Point3 onx, Point3 ony) {
         Org  = org;
         VecX = (onx - org).Normalized();
         Vector3 v = VecX * (ony - org);
         VecY = (v * VecX).Normalized();
      }

      /// <summary>
      /// Rotates by the fraction lie of RotationTo's angle, then appends a translation by d - o,
      /// the gap between where that rotation carries Org and the interpolated origin d, so Org ends
      /// up at d.
      /// </summary>
      public readonly Matrix3 SlerpMatrix(CoordSystem other, double lie) {
         Quaternion4 q = RotationTo(other);
         Matrix3     m = Matrix3.Rotation(q.Axis, q.Angle * lie);
         Point3      d = lie.Along(Org, other.Org);
         Point3      o = Org * m;
         return m * Matrix3.Translation(d - o);
      }

      /// <summary>
      /// Compares only the rotation parts of the two frame matrices, so a difference in origin does
      /// not affect the result.
      /// </summary>
      public readonly Quaternion4 RotationTo(CoordSystem other) {
         Matrix3 jm = Matrix3.To(this);
         Matrix3 im = Matrix3.To(other);

         Matrix3 js = jm.ExtractRotation();
         Matrix3 ir = im.ExtractRotation();

         Matrix3 xm = js.GetInverse() * ir;
         return xm.ToQuaternion();
      }

      public readonly CoordSystem SlerpCS(CoordSystem other, double lie) {
         var a = this;

         // When the axes already match, only the origin is interpolated and no rotation is
         // computed.
         if(a.VecX.EQ(other.VecX) && a.VecY.EQ(other.VecY))
            return a.WithOrg(lie.Along(a.Org, other.Org));

         // a is a copy of this, so Xform changes only the frame that is returned.
         a.Xform(this.SlerpMatrix(other, lie));

         return a;
      }

      public readonly CoordSystem WithOrg(Point3 org) => new CoordSystem(org, VecX, VecY);

      public CoordSystem WithX(double x) => WithOrg(Geo.P3(x, Org.Y, Org.Z));
      public CoordSystem WithY(double y) => WithOrg(Geo.P3(Org.X, y, Org.Z));
      public CoordSystem WithZ(double z) => WithOrg(Geo.P3(Org.X, Org.Y, z));

      /// <summary>
      /// The new Y is built from the current VecZ and the new X, so the old Y direction is not
      /// kept.
      /// </summary>
      public CoordSystem WithVecX(Vector3 vecX) => new CoordSystem(Org, vecX, VecZ * vecX);

      /// <summary>
      /// Changes this frame in place, whereas operator * returns a new frame and leaves its operand
      /// alone.
      /// </summary>
      public void Xform(Matrix3 xfm) {
         Org  *= xfm;
         VecX *= xfm;
         VecY *= xfm;
      }

      public static CoordSystem operator *(CoordSystem cs, Matrix3 xfm) => 
         new CoordSystem(cs.Org * xfm, cs.VecX * xfm, cs.VecY * xfm);

      /// <summary>The transform that carries the world origin and axes onto this frame.</summary>
      public static implicit operator Matrix3(CoordSystem cs) => Matrix3.To(cs);

      public static Vector3 operator *(Vector2 v, CoordSystem cs) => v * Matrix3.To(cs);

      /// <summary>
      /// Shifts only the origin and leaves both axes unchanged.
      /// </summary>
      public static CoordSystem operator +(CoordSystem cs, Vector3 vec) => 
         new CoordSystem(cs.Org + vec, cs.VecX, cs.VecY);

      public override string ToString() => $"O:({Org.ToS(3)}), X:<{VecX.ToS(3)}>, Y:<{VecY.ToS(3)}>, Z:<{(VecX * VecY).ToS(3)}>";
      public string ToS() => $"O:({Org.ToS(0)}), X:{VecX.ToS(2)}, Y:{VecY.ToS(2)}, Z:{VecZ.ToS(2)}";

      public bool EQ(CoordSystem other) => Org.EQ(other.Org) && VecX.EQ(other.VecX) && VecY.EQ(other.VecY);

      public Vector3 VecZ => VecX * VecY;
      public bool    IsWorld => Org.EQ(Point3.Zero) && VecX.EQ(Vector3.XAxis) && VecY.EQ(Vector3.YAxis);
      public bool    IsNil => Org.IsNil;

      /// <summary>
      /// The plane passes through Org and uses the derived Z as its normal.
      /// </summary>
      public PlaneDef PlaneDef => new PlaneDef(Org, VecZ);

   }  //...CoordSystem

}  //...Flux
