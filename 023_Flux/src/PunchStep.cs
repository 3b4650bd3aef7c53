/*
 * Defines punch steps: cut steps whose outline is the tool's geometry placed at the step.
 * PunchStep builds and caches that outline on demand and derives its bounds, distance and tooling
 * contours from it. Subclasses supply the hits, the hit count and added outline shape through
 * RecomputeShape. ArcPunch spreads hits evenly along a circular arc and can reverse its direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Math;
using U = System.Runtime.CompilerServices.CallerFilePathAttribute;

namespace Flux {

public abstract class PunchStep : CutStep {
	protected List<Pline>	mOutline;
	private PTool			mTool;
	private double			mToolAngle;
  public short			NSeg;
  /// <summary>Height of the punch head over the sheet for this step, as the file gives it.</summary>
  public float			ZLevel;
  
  protected PunchStep(Entity2 ent, CutConfig config, PTool tool, double angle) : base(ent, config) {
    this.Tool		= tool;
    ToolAngle		= angle;
  }

  /// <summary>
  /// Filled from Outline on first read and kept afterwards.
  /// </summary>
  private Bound2	mBound	= Bound2.Empty;
  public override Bound2 Bound {
    get {
      if (mBound.IsEmpty) {
        Outline.ForEach(a => { mBound.Union(a.Bound); });
      }
      return mBound;
    }
  }
  /// <summary>
  /// Spans the raw hit positions, not the punched outline.
  /// </summary>
  public override Bound2 HeadBound {
    get {
      return new Bound2(RawHits.Select(a => a.Pos));
    }
  }

  /// <summary>
  /// A real flip drops the outline so it is rebuilt from the new start and angle on next use.
  /// </summary>
  public override bool Flip(bool really) {
    if (really)
      mOutline = null;
    return true;
  }
  public override Bound2 GetBound(Matrix2 xfm) {
    var bound	= Bound2.Empty;
    Outline.ForEach(a => { bound.Union(a.GetBound(xfm)); });
    return bound;
  }

  public List<Pline> Outline {
    get {
      if (mOutline == null) {
        // Rotates the tool geometry by ToolAngle (no rotation when the angle is NaN), then moves it to the step's start point.
        var xfm	= Matrix2.Rotation(double.IsNaN(ToolAngle) ? 0 : ToolAngle) * Matrix2.Translation(Start.X, Start.Y);
        mOutline	= Tool.Geometry.Select(a => a.Clone().Xform(xfm)).ToList();
        // Runs after the placed tool copies are in mOutline, so a subclass can add to them.
        RecomputeShape();
      }
      return mOutline;
    }
  }
  public PTool Tool {
    get { return mTool; }
    protected set { mTool = value; }
  }
  public double ToolAngle {
    get { return mToolAngle; }
    protected set { mToolAngle = value; }
  }

  public override void AccumulateEst(EstAccumulator eacc) {
    throw new NotImplementedException();
  }
  public override void Dirty() {
		PFire(EProp.Halftone);
		PFire(EProp.BoundChanged);
  }
  public override double DistTo(Point2 pt) {
    return Outline.Min(a => a.DistTo(pt));
  }
  public override IEnumerable<(Pline, EContourType)> GetToolingPlines() {
    return Outline.Select(a => (a, EContourType.PunchTooling));
  }
  /// <summary>
  /// Spaces are removed from the tool text, and the angle is shown in degrees to two places.
  /// </summary>
  public override string ToString() {
    return $"{GetType().Name} ({Start.ToS(3)}) {Tool.ToString().Replace(" ", "")} {ToolAngle.R2D().ToS(2)}";
  }
  
  public abstract int HitCount { get; }
  protected abstract void RecomputeShape();
  public abstract IEnumerable<RawHit> RawHits { get; }

  public struct RawHit {
    public readonly Point2	Pos;
    public readonly double	Angle;
    public RawHit(Point2 pt, double angle) {
      Pos		= pt;
      Angle	= angle;
    }
  }
}
public class ArcPunch : PunchStep {
	private Point2	mptCenter;
	private Point2	mptStart;
	private Point2	mptEnd;
	private double	mfSpan;
	private double	mfNibblePitch;
	private int		mcHits;

  /// <summary>
  /// A rotating tool gets a NaN angle, which Outline treats as no rotation, plus the RotateWhileCut
  /// flag. The end point is the start rotated about the centre by the span.
  /// </summary>
  public ArcPunch(Entity2 ent, CutConfig config, PTool tool, double toolangle, Point2 center, Point2 start, double anglespan, int hits, bool rotatetool, double nibblePitch = 0f) : base(ent, config, tool, rotatetool ? double.NaN : toolangle) {
		mptCenter	= center;
		mptStart	= start;
		mfSpan		= anglespan;
		mcHits		= hits;
		mptEnd		= mptStart.Rotate(mptCenter, anglespan);
		mfNibblePitch	= nibblePitch;
    if (rotatetool)
      Flags	|= ESFlags.RotateWhileCut;
	}
  /// <summary>
  /// Swapping the ends and negating the span makes the hits run the other way. A rotating tool's
  /// angle is advanced by the span.
  /// </summary>
  public override bool Flip(bool really) {
    base.Flip(really);
    if (really) {
      if ((Flags & ESFlags.RotateWhileCut) != 0)
        ToolAngle	+= mfSpan;
      BA.Swap(ref mptStart, ref mptEnd);
      mfSpan		= -mfSpan;
    }
    return true;
  }
  
  public override Point2 Start		=> mptStart;
  public override Point2 End		=> mptEnd;
  public override int HitCount		=> mcHits;

  /// <summary>
  /// Each hit reports its position angle around the centre. With a span of π/2 and 3 hits, AngStep
  /// is π/4 and hits fall at the start angle, then +π/4 and +π/2.
  /// </summary>
  public override IEnumerable<RawHit> RawHits	{
    get {
      var a = mptCenter.AngleTo(mptStart);
      var ta	= ToolAngle;
      var r = mptStart.DistTo(mptCenter);
      var step	= AngStep;
      var trot	= (Flags & ESFlags.RotateWhileCut) != 0;
      for (var i = 0; i < mcHits; i++, a += step) {
        var pt	= mptCenter.RadialMove(r, a);
        yield return new RawHit(pt, a);
        if (trot)
          ta	+= step;
      }
    }
  }
  
  public double Radius => mptCenter.DistTo(mptStart);
  
  /// <summary>
  /// One hit or none gives 0, so there is no division by zero.
  /// </summary>
  public double AngStep {
    get {
      if (mcHits <= 1)
        return 0f;
      return mfSpan / (mcHits - 1);
    }
  }
  
  /// <summary>
  /// Only circular tools are handled. This adds one Arc shape on the arc centre, aimed at the
  /// middle of the span, with the start radius, the absolute span, and the tool's Params[0] as
  /// width. A start angle of 0 with a span of -π/2 gives a middle angle of -π/4 and a span of π/2.
  /// </summary>
  protected override void RecomputeShape() {
    if (Tool.Shape != ShapeId.Circle)
      throw new NotImplementedException();
    var r	= mptCenter.DistTo(mptStart);
    var w	= Tool.Params[0];
    var sp	= Abs(mfSpan);

    var stdshape	= new StdShapeDesc(
                      ShapeId.Arc
                    , mptCenter
                    , mptCenter.AngleTo(mptStart) + mfSpan / 2f
                    , r
                    , sp
                    , w);

    mOutline.Add(ShapeMaker.Make(stdshape));
  }

  /// <summary>
  /// The span is rebuilt from AngStep, so a single-hit arc shows 0.
  /// </summary>
  public override string ToString() {
    var str	= base.ToString();
    str	+= $" C:({mptCenter.ToS(3)}) Sp:{(AngStep * (mcHits - 1)).R2D().ToS(2)} N:{mcHits}";
    return str;
  }
}
}
