/*
 * A three-component vector stored as Half values. Multiplying by a matrix widens the components to
 * float, transforms them and narrows them back to Half, so results round; for example, 1000.3
 * becomes 1000.5.
 */
namespace Flux.API {
  public struct Vector3h {
    public Vector3h(Half x, Half y, Half z) {
      X = x; Y = y; Z = z;
    }
    internal Vector3h(Flux.Vector3h vec) {
      X = (Half)(float)vec.X; Y = (Half)(float)vec.Y; Z = (Half)(float)vec.Z;
    }
    public readonly Half X, Y, Z;

    public static Vector3h operator *(Vector3h vec, Matrix3 xfm) {
      var v = new Flux.Vector3f((float)vec.X, (float)vec.Y, (float)vec.Z);
      v = v * xfm.Q;
      return new Vector3h((Half)v.X, (Half)v.Y, (Half)v.Z);
    }
  }
}
