/*
 * Holds drawing and text defaults for report items: colours, stroke, body and header fonts,
 * decimals, resolution and viewpoint. Each is stored under its own key through the Sheaf base.
 * ReportSettings exposes a new instance of this class on its own site as its item default.
 */
using System;
using System.Security.Policy;
using System.Text.Json.Serialization;

namespace Flux;
public class RItemSettings : Sheaf
{
  public RItemSettings( ISheafSite site ) : base(site) { }
  /// <summary>
  /// Line height is 1.2 times the font size, plus 0.5, rounded with Math.Round's default
  /// round-half-to-even. Example: size 10 gives 12.5, which rounds to 12; size 11 gives 13.7, which
  /// rounds to 14.
  /// </summary>
  public double GetTextLineHeight() { return Math.Round(FontSize * 1.2 + 0.5); }

  [GroupNom(32)]
  public Color32 BgrdColor { get => GetClr(SH.BgrdColor); set => Set(SH.BgrdColor, value); }

  public Color32 FillColor { get => GetClr(SH.FillColor); set => Set(SH.FillColor, value); }
  public Color32 StrokeColor { get => GetClr(SH.StrokeColor); set => Set(SH.StrokeColor, value); }
  public float StrokeWidth { get => GetF(SH.StrokeWidth); set => Set(SH.StrokeWidth, value); }

  [GroupNom(33)]
  public Color32 TextColor { get => GetClr(SH.TextColor); set => Set(SH.TextColor, value); }
  public string FontFamily { get => GetS(SH.FontFamily); set => Set(SH.FontFamily, value); }

  [Range(1, 144, 1)]
  public float FontSize { get => GetF(SH.FontSize); set => Set(SH.FontSize, value); }

  public ETextAlign TextAlignment { get => Get<ETextAlign>(SH.TextAlignment); set => Set(SH.TextAlignment, value); }

  public bool Bold { get => GetB(SH.Bold); set => Set(SH.Bold, value); }
  public bool Italic { get => GetB(SH.Italic); set => Set(SH.Italic, value); }

  [Skip]
  public bool Underline { get => GetB(SH.Underline); set => Set(SH.Underline, value); }

  [GroupNom(34)]
  public Color32 HeaderTextColor { get => GetClr(SH.HeaderTextColor); set => Set(SH.HeaderTextColor, value); }

  public string HeaderFontFamily { get => GetS(SH.HeaderFontFamily); set => Set(SH.HeaderFontFamily, value); }
  public float HeaderFontSize { get => GetF(SH.HeaderFontSize); set => Set(SH.HeaderFontSize, value); }
  public bool HeaderBold { get => GetB(SH.HeaderBold); set => Set(SH.HeaderBold, value); }
  public bool HeaderItalic { get => GetB(SH.HeaderItalic); set => Set(SH.HeaderItalic, value); }

  [Skip]
  public bool HeaderUnderline { get => GetB(SH.HeaderUnderline); set => Set(SH.HeaderUnderline, value); }

  [GroupNom(4)]
  public short RepDecimals { get => GetSH(SH.RepDecimals); set => Set(SH.RepDecimals, value); }
  public short DPI { get => GetSH(SH.DPI); set => Set(SH.DPI, value); }
  public bool No3DPDF { get => GetB(SH.No3DPDF); set => Set(SH.No3DPDF, value); }

  public int ViewpointX { get => GetN(SH.ViewpointX); set => Set(SH.ViewpointX, value); }
  public int ViewpointZ { get => GetN(SH.ViewpointZ); set => Set(SH.ViewpointZ, value); }
}
