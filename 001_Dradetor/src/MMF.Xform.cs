using System.Windows.Media;

namespace Dradetor {
  internal static partial class MMF {
    /// <summary>
    /// Places a geometry: mirrored about the axis through the origin at mirror degrees (999 for
    /// none), rotated by rot degrees, then moved to (x, y); inverse undoes that placement. The
    /// geometry's own transform, if any, comes first.
    /// </summary>
    static void ApplyXform(Geometry g, double x, double y, float rot, float mirror, bool inverse) {
      var m = Matrix.Identity;
      if (mirror != 999f) {
        var a = 2 * mirror * Math.PI / 180;
        m = new Matrix(Math.Cos(a), Math.Sin(a), Math.Sin(a), -Math.Cos(a), 0, 0);
      }
      m.Rotate(rot);
      m.Translate(x, y);
      if (inverse)
        m.Invert();
      if (g.Transform != null)
        m = g.Transform.Value * m;
      g.Transform = new MatrixTransform(m);
    }
  }
}
