/*
 * Wraps an inner Flux.Vector3 as an immutable value. Its arithmetic operators forward to the inner
 * operators and rewrap the result.
 */
using System.Collections.Generic;

namespace Flux.API {
  public struct Vector3 {
    internal readonly Flux.Vector3 Q;

    [PostLoad]
    internal void PostLoad(Dictionary<string, object> data) {
      // Any exception, such as a missing Y or Z key or a value of another boxed type, is swallowed
      // and leaves the vector unchanged.
      try {
        if (data?.ContainsKey("X") == true) {
          this = new Vector3(new Flux.Vector3((double)data["X"],
            (double)data["Y"], (double)data["Z"]));
        }
      }
      catch {
      }
    }

    public static Vector3 operator -(Vector3 v) => new Vector3(-v.X, -v.Y, -v.Z);

    internal Vector3(Flux.Vector3 q) => Q = q;
    public override string ToString() => Q.ToString();
    public Vector3(double x, double y, double z) => Q = new Flux.Vector3(x, y, z);
    public Vector3(string value) => Q = new Flux.Vector3(value);

    public double X => Q.X;
    public static Vector3 XAxis => new Vector3(Flux.Vector3.XAxis);
    public double Y => Q.Y;
    public static Vector3 YAxis => new Vector3(Flux.Vector3.YAxis);
    public double Z => Q.Z;
    public static Vector3 ZAxis => new Vector3(Flux.Vector3.ZAxis);
    public static Vector3 Zero => new Vector3(Flux.Vector3.Zero);
    public override int GetHashCode() => Q.GetHashCode();

    public static Vector3 operator +(Vector3 v1, Vector3 v2)
      => new Vector3(v1.Q + v2.Q);

    public static Vector3 operator *(Vector3 v, double factor)
      => new Vector3(v.Q * factor);

    public static Vector3 operator /(Vector3 v, double factor)
      => new Vector3(v.Q / factor);

    public static Vector3 operator *(Vector3 a, Vector3 b)
      => new Vector3(a.Q * b.Q);

    public static Vector3 operator -(Vector3 v1, Vector3 v2)
      => new Vector3(v1.Q - v2.Q);

    public static Vector3 operator *(Vector3 v, Matrix2 xfm)
      => new Vector3(v.Q * xfm?.Q);
  }
}
