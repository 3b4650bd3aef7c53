/*
 * Holds report page layout (page size, margins and gutter) through the Sheaf base. It exposes the
 * item defaults as a new RItemSettings on the same site each time they are read.
 */
using System;
using System.Security.Policy;
using System.Text.Json.Serialization;

namespace Flux;
public class ReportSettings : Sheaf
{
  public ReportSettings( ISheafSite site ) : base(site) { }

  [Range(72, 1440, 1)]
  [GroupNom(9)]
  public Size2 PageSize { get => Get<Size2>(SH.PageSize); set => Set(SH.PageSize, value); }

  [Range(1, 144, 1)]
  public Margin2 RepMargin { get => Get<Margin2>(SH.RepMargin); set => Set(SH.RepMargin, value); }

  [Range(0.0, 72.0, 1.0)]
  public float RepGutter { get => GetF(SH.RepGutter); set => Set(SH.RepGutter, value); }

  [Nom(51)]
  public RItemSettings RItemDefault => new RItemSettings(Site);
}
