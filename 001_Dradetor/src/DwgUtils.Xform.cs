namespace Dradetor {
  using System.Windows.Media;

  public static partial class DwgUtils {
    /// <summary>The matrix's scale: the square root of the area scale (|determinant|).</summary>
    public static double GetScale(ref Matrix M) => System.Math.Sqrt(System.Math.Abs(M.Determinant));

    /// <summary>
    /// A copy of pg with its Transform worked into the points, and no Transform of its own.
    /// </summary>
    static PathGeometry CopyXformed(PathGeometry pg) {
      var sg = new StreamGeometry { FillRule = pg.FillRule };
      using (var ctx = sg.Open())
        Dwg.AddFigures(ctx, pg, pg.Transform.Value, null, true);
      return PathGeometry.CreateFromGeometry(sg);
    }
  }
}
