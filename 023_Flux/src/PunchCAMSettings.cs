/*
 * Holds punching CAM options and turns them into punch counts. Each property reads and writes a
 * keyed setting through the Sheaf base. Metrics and Fudge build new sub-setting objects on the
 * same site each time they are read. The count methods combine the nibbling options, the tool size
 * and the overlap and overhang limits from Metrics. From these they decide how many hits cover an
 * arc, a line, a hole or a slot, where 0 means the tool cannot do it.
 */
using System;
using System.Linq;
using System.Text.Json.Serialization;
using System.Windows;

namespace Flux;
public class PunchCAMSettings : Sheaf
{
  public PunchCAMSettings( ISheafSite site ) : base(site) { }

  [Nom(49)]
  public PunchMetrics Metrics => new PunchMetrics(Site);

  [Nom(50)]
  public PunchFudgeSettings Fudge => new PunchFudgeSettings(Site);

  //======== Nibbling

  [GroupNom(25)]
  public bool UseNibblePitch { get => GetB(SH.UseNibblePitch); set => Set(SH.UseNibblePitch, value); }

  [Range(0.01, 5.0, 0.01)][Length]
  public float MaxScallop { get => GetF(SH.MaxScallop); set => Set(SH.MaxScallop, value); }

  [Range(0.1, 20.0, 0.1)][Length]
  public float NibblePitch { get => GetF(SH.NibblePitch); set => Set(SH.NibblePitch, value); }

  public bool NibbleLine { get => GetB(SH.NibbleLine); set => Set(SH.NibbleLine, value); }
  public bool NibbleArc { get => GetB(SH.NibbleArc); set => Set(SH.NibbleArc, value); }

  //======== Corner Joints

  [GroupNom(26)]
  public bool UseJointTool { get => GetB(SH.UseJointTool); set => Set(SH.UseJointTool, value); }
  public string JointTool { get => GetS(SH.JointTool); set => Set(SH.JointTool, value); }
  public EPunchCJType CornerJointType { get => Get<EPunchCJType>(SH.CornerJointType); set => Set(SH.CornerJointType, value); }
  public EJointToolPattern JointToolJointType { get => Get<EJointToolPattern>(SH.JointToolJointType); set => Set(SH.JointToolJointType, value); }

  [Range(10f, 1000f, 1.0)][Length]
  public float MinCJLength { get => GetF(SH.MinCJLength); set => Set(SH.MinCJLength, value); }


  //======== Final Punches

  [GroupNom(27)]
  public bool SplFinalPunch { get => GetB(SH.SplFinalPunch); set => Set(SH.SplFinalPunch, value); }
  public string SplFinalPunchTool { get => GetS(SH.SplFinalPunchTool); set => Set(SH.SplFinalPunchTool, value); }
  public ECorner SplFinalPunchCorner { get => Get<ECorner>(SH.SplFinalPunchCorner); set => Set(SH.SplFinalPunchCorner, value); }

  [Range(10f, 1000f, 1.0f)][Length]
  public float SplFinalPunchMinLen { get => GetF(SH.SplFinalPunchMinLen); set => Set(SH.SplFinalPunchMinLen, value); }

  //======== Bend Lines

  [GroupNom(28)]
  public bool PunchOnBendLines { get => GetB(SH.PunchOnBendLines); set => Set(SH.PunchOnBendLines, value); }
  public string FrontBendTool { get => GetS(SH.FrontBendTool); set => Set(SH.FrontBendTool, value); }
  public string BackBendTool { get => GetS(SH.BackBendTool); set => Set(SH.BackBendTool, value); }


  //========= Slugouts

  [GroupNom(29)]
  public ECornerSlugout CornerSlugoutType { get => Get<ECornerSlugout>(SH.CornerSlugoutType); set => Set(SH.CornerSlugoutType, value); }
  public bool SlugoutWithRectTool { get => GetB(SH.SlugoutWithRectTool); set => Set(SH.SlugoutWithRectTool, value); }

  [Range(10, 1000, 10)][Length]
  public float MaxSlugoutSize { get => GetF(SH.MaxSlugoutSize); set => Set(SH.MaxSlugoutSize, value); }

  [Range(1000, 1000000, 1000)][Area]
  public float MaxSlugoutArea { get => GetF(SH.MaxSlugoutArea); set => Set(SH.MaxSlugoutArea, value); }

  [GroupNom(4)]
  [Range(-1.0, 360.0, 1.0)]
  public short CircleStartAng { get => GetSH(SH.CircleStartAng); set => Set(SH.CircleStartAng, value); }

  [Range(0, 200, 1)][Length]
  public float ClampTurretSpace { get => GetF(SH.ClampTurretSpace); set => Set(SH.ClampTurretSpace, value); }

  public string ToolCollectionName { get => GetS(SH.ToolCollectionName); set => Set(SH.ToolCollectionName, value); }

  public bool ClampSafeToolChange { get => GetB(SH.ClampSafeToolChange); set => Set(SH.ClampSafeToolChange, value); }
  public bool SheetSafeToolChange { get => GetB(SH.SheetSafeToolChange); set => Set(SH.SheetSafeToolChange, value); }
  public bool ToolCheckSheetThickness { get => GetB(SH.ToolCheckSheetThickness); set => Set(SH.ToolCheckSheetThickness, value); }


  //========= Funcs

  public int GetArcNibblePunchCount(PTool tool,
                                     double R, double angSpan, bool iInner)
  {
    // Only round tools are handled here; any other shape calls CodingError and returns 3 hits.
    if(tool.Shape != ShapeId.Round) {
      Except.CodingError(19);
      return 3;
    }

    double nibPitch;

    // Half of Params[0] is used as the tool radius in the geometry below.
    double tR = tool.Params[0] / 2;

    if(UseNibblePitch)
      nibPitch = NibblePitch;
    else {
      // The scallop height is capped at three quarters of the tool radius.
      double scallop = Math.Min(MaxScallop, tR * 0.75);

      double u, v;
      if(iInner) {
        // u/v is the squared pitch between hits for the capped scallop, with the inner case using
        // R − scallop and the outer case R + scallop. Example, outer: R 10, tR 5, scallop 1 gives
        // u = 9·651 = 5859 and v = 121. The pitch is then √48.4 ≈ 6.96.
        u = -scallop * (scallop - 2 * tR) * (-4 * tR * R + 2 * tR * scallop + 4 * R * R - 4 * R * scallop + scallop * scallop);
        v = (R - scallop) * (R - scallop);
      }
      else {
        u = -scallop * (scallop - 2 * tR) * (4 * tR * R + 2 * tR * scallop + 4 * R * R + 4 * R * scallop + scallop * scallop);
        v = (R + scallop) * (R + scallop);
      }

      nibPitch = Math.Sqrt(u / v);
    }

    // Tool centres run on a circle offset by the tool radius, inside for an inner arc and outside
    // otherwise. Half the pitch over that radius is the sine of half the angular step. Clamping it
    // to 0.01..0.99 keeps Asin defined and the step above zero, even when the offset radius is
    // tiny or negative. Example: 6.96 / 2 / 15 ≈ 0.232, so the step is 2·asin(0.232).
    var rad = R + (iInner ? -tR : tR);
    var delta = (nibPitch / 2 / rad).Clamp(0.01, 0.99);
    var deltaAng = 2 * Geo.Asin(delta);

    // The span divided by the step, rounded up, gives the count; at least 2 hits are returned even
    // for a tiny span.
    int count = (int)Math.Ceiling(angSpan / deltaAng);
    return count < 2 ? 2 : count;
  }


  public int GetLineNibblePunchCount(PTool tool, double dist)
  {
    if(tool.Shape != ShapeId.Round) {
      Except.CodingError(20);
      return 3;
    }

    double nibPitch;

    if(UseNibblePitch)
      nibPitch = NibblePitch;
    else {
      double radius = tool.Params[0] / 2;
      // The scallop is clamped between 0.01 and half the tool radius, and the pitch is the chord
      // of the tool circle cut at that depth. Example: radius 5 and scallop 0.5 give a = 4.5, so
      // the pitch is 2·√(25 − 20.25) ≈ 4.36.
      double scallop = MaxScallop.Clamp(0.01, radius / 2);
      var a = radius - scallop;
      nibPitch = 2 * Math.Sqrt(radius * radius - a * a);
    }

    // The pitch is floored at 0.1, so a zero or tiny NibblePitch cannot divide by zero; a distance
    // of 0 gives 0 hits.
    return (int)Math.Ceiling(dist / Math.Max(nibPitch, 0.1));
  }

  public int GetHolePunchCount(double holeLen, double toolLen, FTolerance tolerance, bool onlyOnePunch = false)
  {
    // A tool that fits the hole within tolerance needs one hit. Otherwise, a tool longer than the
    // hole or a one-punch request returns 0.
    if(tolerance.Valid(holeLen, toolLen))
      return 1;

    if(toolLen > holeLen || onlyOnePunch)
      return 0;

    var m = Metrics;
    var minO = m.MinPunchOverlap;

    // This is the fewest hits that span the hole when each overlaps the previous by at least
    // MinPunchOverlap. The 1e-6 keeps an exact fit from adding a hit. Example: hole 50, tool 20,
    // min overlap 2 gives int(48/18) + 1 = 3 hits, with start-to-start step ol = 30/2 = 15.
    var count = (int)((holeLen - minO) / (toolLen - minO) - 1e-6) + 1;
    var ol = (holeLen - toolLen) / (count - 1);
    // ol is the step between hits, so 1 − ol/toolLen is the fraction each hit overlaps its
    // neighbour. Above MaxPunchOverlap the result is 0; in the example this is 1 − 15/20 = 0.25.
    if(1.0 - ol / toolLen > m.MaxPunchOverlap)
      return 0;

    return count;
  }


  public int GetSlotPunchCount(double slotLen, double toolLen,
                                out double punchLen, bool onlyOnePunch = false)
  {
    var m = Metrics;
    // The tighter of the two overhang limits is used, plus 0.001 so a tool exactly at the limit
    // still passes.
    double maxOverhang = Math.Min(m.MaxPOverhang, m.MaxTOverhang) + 0.001;

    return GetSlotPunchCount(slotLen, toolLen, maxOverhang, out punchLen, onlyOnePunch);
  }


  public int GetSlotPunchCount(double slotLen, double toolLen, double maxOverhang,
                                out double punchLen, bool onlyOnePunch = false)
  {
    // If even one hit at the largest allowed overhang is too long, the result is 0 with punchLen
    // 0.
    if(toolLen > slotLen + maxOverhang) {
      punchLen = 0;
      return 0;
    }

    var m = Metrics;
    double minOverhang = m.MinOverhang - 0.001;

    // A tool longer than the slot plus the minimum overhang (less 0.001) covers it in one hit, and
    // punchLen is then the tool length.
    if(toolLen > slotLen + minOverhang) {
      punchLen = toolLen;
      return 1;
    }

    if(onlyOnePunch) {
      punchLen = 0;
      return 0;
    }

    double minOl = m.MinPunchOverlap;
    double maxOl = m.MaxPunchOverlap;

    // The count is the hits needed to reach slotLen + minOverhang with at least minOl overlap. The
    // step is then raised to at least (1 − maxOl)·toolLen so the overlap never exceeds maxOl. That
    // can push punchLen past slotLen + maxOverhang, which returns 0. Example: slot 50, tool 20,
    // minOverhang 1, minOl 2, maxOl 0.5 gives ceil(48.999/18) = 3 hits, a step of about 15.5 and
    // punchLen about 51.
    var count = (int)Math.Ceiling((slotLen + minOverhang - minOl) / (toolLen - minOl));
    var ol = (slotLen + minOverhang - toolLen) / (count - 1);
    ol = Math.Max(ol, (1.0 - maxOl) * toolLen);
    punchLen = toolLen + ol * (count - 1);
    if(punchLen > slotLen + maxOverhang)
      return 0;

    return count;
  }
}
