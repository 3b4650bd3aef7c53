using System;

namespace Flux
{
  /// <summary>
  /// Models a surface that has a helper coordinate system. Having a coordinate system simplifies
  /// the algorithmic definition of the surface and provies a natural UVDomain. For example,
  /// Torus, Sphere, Cylinder, and etc. As coordinate system can be used as the basis of UVDomain
  /// conventions, surface definition, and operations.
  /// </summary>
  public abstract class CSSurf : Surface
  {
    protected Matrix3    mFrom;
    protected Matrix3    mTo;

    protected CSSurf(CoordSystem cs)
    {
      // mTo maps local coordinates to world coordinates and mFrom maps world to local, as used by
      // Evaluate and GetUV.
      Matrix3.ToAndFrom(cs, out mTo, out mFrom);
    }
    protected CSSurf()
    {
    }
    protected void Init(CoordSystem cs)
    {
      Matrix3.ToAndFrom(cs, out mTo, out mFrom);
    }

    public Matrix3 From => mFrom;
    public Matrix3 To => mTo;
    public override void Xform(Matrix3 xfm)
    {
      base.Xform(xfm);
      // The local frame is carried through xfm and both matrices are rebuilt, keeping them
      // inverses of each other.
      var cs = CoordSystem.World * mTo * xfm;
      Matrix3.ToAndFrom(cs, out mTo, out mFrom);
    }
  }
  /// <summary>
  /// Convention: u is the angle around the local z axis starting at local +x.
  /// at v = 0 is its base circle, (u, v) domain = (2Pi, v)
  /// </summary>
  public sealed class Cone : CSSurf
  {
    private double       mRadius;          // radius at v = 0
    double mHScale = 1.0;
    private readonly double mHalfAngleTan;
    Vector3 mNormalU0;
    public Cone(CoordSystem cs, double bottomRadius, double halfAngle) : base(cs)
    {
      // The v span starts as bottomRadius, following the convention that dv is the altitude.
      Domain = new UVDomain(0, 0, Math.PI * 2, bottomRadius);
      mFlags |= EFlags.VLinear | EFlags.UCircular | EFlags.UWrap2PI | EFlags.GetUVFast;
      mRadius = bottomRadius;
      mHalfAngleTan = Math.Tan(halfAngle);
      // The outward normal at u = 0 in local coordinates, tilted by the half angle; other u values
      // rotate it about z.
      mNormalU0 = new Vector3(Math.Cos(halfAngle), 0, -Math.Sin(halfAngle));
    }
    #region Properties
    public double Radius => mRadius;
    public double Height => Domain.VSpan * mHScale;
    public double HalfAngle => Math.Atan(mHalfAngleTan);
    #endregion

    [Used]
    Cone()
    {
    }
    public override Point3 Evaluate(double u, double v)
    {
      // mHScale holds accumulated scaling, so a stored v maps to the actual height v * mHScale.
      v *= mHScale;
      var r = mRadius + v * mHalfAngleTan;
      return (new Point3(r * Math.Cos(u), r * Math.Sin(u), v)) * mTo;
    }
    public override Vector3 EvalNormal(double u, double v)
    {
      var tu = mNormalU0.Rotate(EAxis.Z, u) * mTo;
      if (!InvertedNormal)
        return tu;       // tu is normal
      return -tu;   
    }
    public override Point2 GetUV(Point3 pt)
    {
      pt *= mFrom;
      var u = Math.Atan2(pt.Y, pt.X);
      // Atan2 returns values in (-PI, PI]. Mapping negatives into the 0..2PI domain, with a small
      // tolerance, keeps points on the seam at u near 0 rather than 2PI.
      if (u < -.001)
        u += Math.PI * 2;
      return new Point2(u, pt.Z / mHScale);
    }
    public override void Xform(Matrix3 xfm)
    {
      base.Xform(xfm);
      if (xfm.HasScaling)
      {
        // The radius and height scale together so the half angle stays the same.
        var scale = xfm.ScaleFactor;
        mRadius *= scale;
        mHScale *= scale;
      }
    }

  }
}
