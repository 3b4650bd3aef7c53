/*
 * Holds the shape of a bevel cut as a top and a bottom chamfer, each with an angle in radians and
 * a height that the offset formulas multiply by sheet thickness. A side counts as present only
 * when both its angle and its height are nonzero. Callers can change the object through its
 * properties, copy it with Clone, or get a variant with a new angle from WithAngle. AreSame and EQ
 * treat any two straight cuts as equal, and they treat null as a straight cut. The offset and
 * nest-space methods combine kerf width, sheet thickness and the two chamfers with Tan and Cos.
 */
using System;

#nullable disable
namespace Flux
{
  public class BevelData
  {
    private float mATop;
    private float mABottom;
    private float mHTop;
    private float mHBottom;
    private bool mForceVerticalCut;
    private bool mFlipBeamOffset;

    public BevelData Clone()
    {
      return new BevelData()
      {
        mATop = this.mATop,
        mABottom = this.mABottom,
        mHTop = this.mHTop,
        mHBottom = this.mHBottom,
        mForceVerticalCut = this.mForceVerticalCut,
        mFlipBeamOffset = this.mFlipBeamOffset
      };
    }

    /// <summary>
    /// Puts the new angle on the top chamfer if it has a nonzero height, or else on the bottom
    /// chamfer. If neither side has a height, it returns this same instance and not a copy.
    /// </summary>
    internal BevelData WithAngle(float angle)
    {
      if (!this.mHTop.IsZero())
        return new BevelData()
        {
          mATop = angle,
          mABottom = this.mABottom,
          mHTop = this.mHTop,
          mHBottom = this.mHBottom,
          mForceVerticalCut = this.mForceVerticalCut,
          mFlipBeamOffset = this.mFlipBeamOffset
        };
      return !this.mHBottom.IsZero() ? new BevelData()
      {
        mATop = this.mATop,
        mABottom = angle,
        mHTop = this.mHTop,
        mHBottom = this.mHBottom,
        mForceVerticalCut = this.mForceVerticalCut,
        mFlipBeamOffset = this.mFlipBeamOffset
      } : this;
    }

    public float AngleTop
    {
      get => this.mATop;
      set => this.mATop = value;
    }

    public float AngleBottom
    {
      get => this.mABottom;
      set => this.mABottom = value;
    }

    public float HTop
    {
      get => this.mHTop;
      set => this.mHTop = value;
    }

    public float HBottom
    {
      get => this.mHBottom;
      set => this.mHBottom = value;
    }

    public bool IsStraightCut
    {
      get
      {
        // Each side is absent when its angle or its height is zero, so a bevel with angle 0.5 and
        // height 0 still counts as straight.
        return (this.mATop.IsZero() || this.mHTop.IsZero()) && (this.mABottom.IsZero() || this.mHBottom.IsZero());
      }
    }

    public bool ForceVerticalCut
    {
      get => this.mForceVerticalCut;
      set => this.mForceVerticalCut = value;
    }

    public bool HasOnlyOneChamfer
    {
      get
      {
        // Using != on the two "side absent" tests gives an exclusive or, so this is true when
        // exactly one side is present.
        return (this.mATop.IsZero() || this.mHTop.IsZero()) != (this.mABottom.IsZero() || this.mHBottom.IsZero());
      }
    }

    public float OneBevelAngle
    {
      get
      {
        // The top side is checked first and its angle comes back negated; for example, top 0.5
        // with height 0.3 gives -0.5. A bottom side comes back positive, and neither side gives 0.
        // The 1E-06 test also treats negative values as absent.
        if ((double) this.mATop > 1E-06 && (double) this.mHTop > 1E-06)
          return -this.mATop;
        return (double) this.mABottom > 1E-06 && (double) this.mHBottom > 1E-06 ? this.mABottom : 0.0f;
      }
    }

    public bool FlipBeamOffset
    {
      get => this.mFlipBeamOffset;
      set => this.mFlipBeamOffset = value;
    }

    public static bool AreSame(BevelData a, BevelData b)
    {
      if (a == null && b == null)
        return true;
      // Null-safe in both directions: a null argument is compared against the non-null one's EQ,
      // so null equals any straight cut.
      return a != null ? a.EQ(b) : b != null && b.EQ(a);
    }

    public bool EQ(BevelData other)
    {
      // When other is null or straight, the result only asks whether this is straight, so the two
      // flags are ignored. Otherwise all four values and both flags must match.
      return other == null || other.IsStraightCut ? this.IsStraightCut : this.mATop.EQ(other.mATop) && this.mHTop.EQ(other.mHTop) && this.mABottom.EQ(other.mABottom) && this.mHBottom.EQ(other.mHBottom) && this.mForceVerticalCut == other.mForceVerticalCut && this.mFlipBeamOffset == other.FlipBeamOffset;
    }

    public double GetNestSpace(double sheetThickness, double kerfWidth)
    {
      // Three kerfs plus the larger horizontal run of the part of the thickness outside each
      // chamfer height. For example, kerf 0.2, thickness 10, HTop 0.5 and ATop 0.7854 (tan 1) give
      // 0.6 + 5 = 5.6 when the bottom term is smaller.
      return 3.0 * kerfWidth + Math.Max((double) (1f - this.mHTop) * sheetThickness * Math.Tan((double) this.mATop), (double) (1f - this.mHBottom) * sheetThickness * Math.Tan((double) this.mABottom));
    }

    public double GetTopChamferOffset(double sheetThickness, double kerfWidth)
    {
      return this.GetTopBeamOffsetFromBevelEdge(sheetThickness, kerfWidth) + this.GetBevelEdgeFromContour(sheetThickness, kerfWidth);
    }

    public double GetBottomChamferOffset(double sheetThickness, double kerfWidth)
    {
      return this.GetBottomBeamOffsetFromBevelEdge(sheetThickness, kerfWidth) + this.GetBevelEdgeFromContour(sheetThickness, kerfWidth);
    }

    public double GetMiddleCutOffset(double sheetThickness, double kerfWidth)
    {
      // GetBevelEdgeFromContour returns 0, so this is just half the kerf, and the chamfer offsets
      // equal the beam offsets.
      return this.GetBevelEdgeFromContour(sheetThickness, kerfWidth) + kerfWidth * 0.5;
    }

    private double GetBevelEdgeFromContour(double sheetThickness, double kerfWidth) => 0.0;

    public double GetTopBeamOffsetFromBevelEdge(double sheetThickness, double kerfWidth)
    {
      // Half the kerf projected by the cosine of the top angle, minus the horizontal run of the
      // top chamfer height.
      return kerfWidth * 0.5 * Math.Cos((double) this.mATop) - (double) this.mHTop * sheetThickness * Math.Tan((double) this.mATop);
    }

    public double GetBottomBeamOffsetFromBevelEdge(double sheetThickness, double kerfWidth)
    {
      // Unlike the top formula, this adds the horizontal run of the thickness left below the
      // bottom chamfer height.
      return kerfWidth * 0.5 * Math.Cos((double) this.mABottom) + (1.0 - (double) this.mHBottom) * sheetThickness * Math.Tan((double) this.mABottom);
    }

    public double GetBeamOffsetForOpenContour(double kerfWidth)
    {
      // Negative when a top bevel is present, unless FlipBeamOffset inverts it. With OneBevelAngle
      // 0 and kerf 0.2 the result is ±0.1; Cos is even, so the negated top angle gives the same
      // size.
      return ((double) this.AngleTop > 1E-06 && (double) this.HTop > 1E-06) ^ this.FlipBeamOffset ? -kerfWidth / (2.0 * Math.Cos((double) this.OneBevelAngle)) : kerfWidth / (2.0 * Math.Cos((double) this.OneBevelAngle));
    }
  }
}
