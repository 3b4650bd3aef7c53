/*
 * Holds quick nesting inputs: sheet size, clamp positions, margins, grain, part gap, start corner
 * and rotation options. Each is stored under its own key through the Sheaf base.
 */
using System;

using System.Text.Json.Serialization;

namespace Flux;
public class QuickNestSettings : Sheaf
{
  public QuickNestSettings( ISheafSite site ) : base(site) { }

  [Range(100, 20000, 50)][Length]
  [GroupNom(31)]
  public Size2 SheetSize { get => Get<Size2>(SH.SheetSize); set => Set(SH.SheetSize, value); }

  [Skip]
  public float[]? ClampsPos { get => Get<float[]?>(SH.ClampsPos); set => Set(SH.ClampsPos, value); }

  [Range(0, 200, 1)][Length]
  public Margin2 SheetMargin { get => Get<Margin2>(SH.SheetMargin); set => Set(SH.SheetMargin, value); }

  public EGrain SheetGrain { get => Get<EGrain>(SH.SheetGrain); set => Set(SH.SheetGrain, value); }

  /// <summary>
  /// The part gap ranges from 0 to 50 in half-unit steps.
  /// </summary>
  [Range(0.0, 50.0, 0.5)][Length]
  [GroupNom(6014)]
  public float PartGap { get => GetF(SH.PartGap); set => Set(SH.PartGap, value); }

  public ECorner NestStartCorner { get => Get<ECorner>(SH.NestStartCorner); set => Set(SH.NestStartCorner, value); }

  [Skip]
  public bool TryCommonLine { get => GetB(SH.TryCommonLine); set => Set(SH.TryCommonLine, value); }

  public bool TryRotate90 { get => GetB(SH.TryRotate90); set => Set(SH.TryRotate90, value); }
}
