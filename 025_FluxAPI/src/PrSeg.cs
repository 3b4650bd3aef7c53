/*
 * Wraps an inner Flux.PrSeg held in Q, a segment owned by a Profile, and links to neighbouring
 * segments through Next and Prev. Settable properties write straight through to Q, and every point
 * getter wraps a fresh Point2.
 */
using System.Linq;

namespace Flux.API {
  public class PrSeg {
    internal readonly Flux.PrSeg Q;
    /// <summary>
    /// owner is dereferenced to owner.Q, so it must not be null. Angle and radius default to NaN
    /// when not given.
    /// </summary>
    public PrSeg(Profile owner, double len, double angle = double.NaN, double radius = double.NaN, int dimStyle = 0, int bumpSteps = 0, double chorDev = 0)
      => Q = new Flux.PrSeg(owner.Q, len, angle, radius, dimStyle, bumpSteps, chorDev);

    /// <summary>
    /// Returns null when the inner Next is null, rather than wrapping null, and Prev below does the
    /// same.
    /// </summary>
    public PrSeg Next { get { var p = Q.Next; return p == null ? null : new PrSeg(p); } }
    public Profile Owner => new Profile(Q.Owner);
    public PrSeg Prev { get { var p = Q.Prev; return p == null ? null : new PrSeg(p); } }
    protected internal PrSeg(Flux.PrSeg q) => Q = q;
    internal static PrSeg Wrap(Flux.PrSeg q) => q is null ? default : new PrSeg(q);
    public override string ToString() => Q.ToString();
    public override int GetHashCode() => Q.GetHashCode();
    public override bool Equals(object obj) => obj is PrSeg a && a.Q.Equals(Q);

    public Point2 A => new Point2(Q.A);
    public Point2 Ain => new Point2(Q.Ain);
    public double Angle { get => Q.Angle; set => Q.Angle = value; }
    public Point2 B => new Point2(Q.B);
    public double BendDevelopedLength => Q.BendDevelopedLength;
    public Point2 Bin => new Point2(Q.Bin);
    public int BumpSteps { get => Q.BumpSteps; set => Q.BumpSteps = value; }
    public Point2 Cen => new Point2(Q.Cen);
    public double ChordalDeviation { get => Q.ChordalDeviation; set => Q.ChordalDeviation = value; }
    public int DimStyle => Q.DimStyle;
    public double DimStyleCorrection => Q.DimStyleCorrection;
    public double FlatDevelopedLength { get => Q.FlatDevelopedLength; set => Q.FlatDevelopedLength = value; }
    public double FlatLength => Q.FlatLength;
    public bool Hem => Q.Hem;
    public double HemGap => Q.HemGap;
    public Point2 ICP => new Point2(Q.ICP);
    public double IntAngle => Q.IntAngle;
    public double Length { get => Q.Length; set => Q.Length = value; }
    public double MaxDieVWidth => Q.MaxDieVWidth;
    public double MaxRadius => Q.MaxRadius;
    public bool NonStdAngle => Q.NonStdAngle;
    public bool NonStdRadius => Q.NonStdRadius;
    public double PullbackA => Q.PullbackA;
    public double PullbackB => Q.PullbackB;
    public double Radius { get => Q.Radius; set => Q.Radius = value; }
    public double Slope => Q.Slope;
    public int UID { get => Q.UID; set => Q.UID = value; }

    public bool BumpDimStyle(bool iStart) => Q.BumpDimStyle(iStart);

    /// <summary>
    /// Builds a new segment from the constructor parameters only: the same Owner, Length, Angle,
    /// Radius, DimStyle, BumpSteps and ChordalDeviation. UID and FlatDevelopedLength are not passed
    /// on.
    /// </summary>
    public PrSeg Clone() => new PrSeg(Owner, Length, Angle, Radius, DimStyle, BumpSteps, ChordalDeviation);

    public static int GetBumpStep(double ang, double rad, double chordaldev)
          => Flux.PrSeg.GetBumpStep(ang, rad, chordaldev);

    /// <summary>
    /// One static buffer is shared by every PrSeg for GetDimPoint, so calls to it must not overlap.
    /// </summary>
    static List<Flux.Point2> sTmpAux = new List<Flux.Point2>();
    public Point2 GetDimPoint(bool iStart, List<Point2> aux) {
      // Both lists are cleared first. aux must therefore be non-null, and it ends up holding only
      // this call's auxiliary points, converted from the inner ones in the same order.
      aux.Clear(); sTmpAux.Clear();
      var p = new Point2(Q.GetDimPoint(iStart, sTmpAux));
      aux.AddRange(sTmpAux.Select(a => new Point2(a)));
      return p;
    }
  }
}
