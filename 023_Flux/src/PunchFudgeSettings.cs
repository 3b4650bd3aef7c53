/*
 * Holds punch tolerances per hole shape as FTolerance values stored through the Sheaf base, and
 * can force each one onto the right side of zero. SanityCheck finds the properties by reflection
 * over the public instance properties this class declares. A new FTolerance property added here is
 * therefore covered without changing SanityCheck.
 */
using System;
using System.Reflection;
using System.Text.Json.Serialization;

namespace Flux;
public class PunchFudgeSettings : Sheaf
{
  public PunchFudgeSettings( ISheafSite site ) : base(site) { }

  [Range(-5.0, 5.0, 0.1)]
  [Length]
  [GroupNom(30)]
  public FTolerance PFRound { get => GetFT(SH.PFRound); set => Set(SH.PFRound, value); }

  [Range(-5.0, 5.0, 0.1)][Length]
  public FTolerance PFSquare { get => GetFT(SH.PFSquare); set => Set(SH.PFSquare, value); }

  [Range(-5.0, 5.0, 0.1)][Length]
  public FTolerance PFRectWidth { get => GetFT(SH.PFRectWidth); set => Set(SH.PFRectWidth, value); }

  [Range(-5.0, 5.0, 0.1)][Length]
  public FTolerance PFRectLength { get => GetFT(SH.PFRectLength); set => Set(SH.PFRectLength, value); }

  [Range(-5.0, 5.0, 0.1)][Length]
  public FTolerance PFObroundWidth { get => GetFT(SH.PFObroundWidth); set => Set(SH.PFObroundWidth, value); }

  [Range(-5.0, 5.0, 0.1)][Length]
  public FTolerance PFObroundLength { get => GetFT(SH.PFObroundLength); set => Set(SH.PFObroundLength, value); }

  [Range(-5.0, 5.0, 0.1)][Length]
  public FTolerance PFNotchWidth { get => GetFT(SH.PFNotchWidth); set => Set(SH.PFNotchWidth, value); }

  [Range(-5.0, 5.0, 0.1)][Length]
  public FTolerance PFOther { get => GetFT(SH.PFOther); set => Set(SH.PFOther, value); }

  public void SanityCheck()
  {
    var props = typeof(PunchFudgeSettings).GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.Instance);
    foreach(var p in props) {
      if(p.PropertyType != typeof(FTolerance))
        continue;

      var d = (FTolerance)p.GetValue(this)!;
      // Neg is pushed to at most −0.000001 and Pos to at least 0.000001, so neither bound is zero
      // or on the wrong side.
      if(d.Neg > -0.000001f)
        d.Neg = -0.000001f;
      if(d.Pos < 0.000001f)
        d.Pos = 0.000001f;

      // Writing back through the property stores the adjusted pair under its key.
      p.SetValue(this, d);
    }
  }
}
