/*
 * Holds the overlap and overhang limits that PunchCAMSettings reads when counting hole and slot
 * punches, plus single-punch and chamfer limits. Each value is a float stored under its own key
 * through the Sheaf base.
 */
using System;
using System.Text.Json.Serialization;

namespace Flux;
public class PunchMetrics : Sheaf
{
  public PunchMetrics( ISheafSite site ) : base(site) { }

  [Range(0.0, 25.0, 0.1)][Length]
  [GroupNom(24)]
  public float MinPunchOverlap { get => GetF(SH.MinPunchOverlap); set => Set(SH.MinPunchOverlap, value); }

  /// <summary>
  /// This is a fraction from 0 to 1, compared with 1 − step/toolLen. MinPunchOverlap, by contrast,
  /// is a length subtracted from the tool length.
  /// </summary>
  [Range(0.0, 1.0, 0.01)][Percent]
  public float MaxPunchOverlap { get => GetF(SH.MaxPunchOverlap); set => Set(SH.MaxPunchOverlap, value); }

  [Range(0.0, 100.0, 0.1)][Length]
  public float MaxTOverhang { get => GetF(SH.MaxTOverhang); set => Set(SH.MaxTOverhang, value); }

  /// <summary>
  /// The smaller of MaxTOverhang and MaxPOverhang caps how far a slot's hits may run past its end.
  /// </summary>
  [Range(0.0, 100.0, 0.1)][Length]
  public float MaxPOverhang { get => GetF(SH.MaxPOverhang); set => Set(SH.MaxPOverhang, value); }

  [Range(0.0, 25.0, 0.1)][Length]
  public float MinOverhang { get => GetF(SH.MinOverhang); set => Set(SH.MinOverhang, value); }

  [Range(0.0, 10.0, 0.1)][Length]
  public float MinSegLenToTool { get => GetF(SH.MinSegLenToTool); set => Set(SH.MinSegLenToTool, value); }

  [Range(0.0, 100.0, 1.0)][Length]
  public float SinglePunchLimit { get => GetF(SH.SinglePunchLimit); set => Set(SH.SinglePunchLimit, value); }

  [Range(0.0, 100.0, 1.0)][Length]
  public float ChamferMaxToolSize { get => GetF(SH.ChamferMaxToolSize); set => Set(SH.ChamferMaxToolSize, value); }

  [Range(0.0, 100.0, 1.0)][Length]
  public float ChamferMaxLateral { get => GetF(SH.ChamferMaxLateral); set => Set(SH.ChamferMaxLateral, value); }

  [Range(0.0, 25.0, 0.1)][Length]
  public float ChamferMinOverhang { get => GetF(SH.ChamferMinOverhang); set => Set(SH.ChamferMinOverhang, value); }
}
