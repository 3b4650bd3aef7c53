/*
 * Runs automatic punch tooling for one part. DoTooling collects the closed contours that still
 * need tooling and one usable tool per loaded turret mount. It then lets every full-hole pattern
 * maker work on the contours, then every partial-hole maker, and skips contours a maker has
 * already completed.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;

namespace Flux {
  using PATData		= Internal.PATData;
  using PToolUsable	= Internal.PToolUsable;

public class PunchAutotooler {
  public readonly Part		P;
  public readonly CutMachine	MC;
  public readonly IStepCollection	Tech;
  public List<PToolUsable>	Tools	= new List<PToolUsable>();
  public EDoFlags			Flags;
	private PATData[]	mData;
  
	private PatternMaker[]	mFullHoleMakers;
	private PatternMaker[]	mPartialHoleMakers;

	/// <summary>
	/// Loads the machine's default turret into the config when none is set, because GatherResources
	/// reads the turret's mounts.
	/// </summary>
	public PunchAutotooler(Part part) {
		P			= part;
    Tech    = P.CutTech;
    var cfg       = Tech.Config;
    MC				  = cfg.Machine;
    if (cfg.Turret == null)
      cfg.Turret	= PTurret.LoadDefault(MC.IdN);
	}
  
  public EResult DoTooling(EDoFlags flags = EDoFlags.Default) {
    Flags	= flags;
    var cfg	= Tech.Config;
    if (cfg.Settings.ShearedSheet)
      Flags |= EDoFlags.ShearedSheet;

    GatherResources();

    TryFullHolePatterns();
    TryPartialHolePatterns();
    return EResult.OK;
  }

  public bool IsShearedSheet	=> Flags.HasFlag(EDoFlags.ShearedSheet);
  /// <summary>
  /// Each mount holding a tool becomes one usable entry with that mount's single angle and its
  /// station's indexing.
  /// </summary>
  private void GatherResources() {
    mData	= P.Dwg.E2Plines.Where(NeedToTool).Select(a => new PATData(this, a)).ToArray();
    foreach (var mount in Tech.Config.Turret.Mounts) {
      if (mount.Tool != null)
        Tools.Add(new PToolUsable { Tool = mount.Tool, Angles = new[] { mount.Angle }, Indexing = mount.Station.Indexing });
    }
    PatternMaker.Gather(out mFullHoleMakers, out mPartialHoleMakers);
  }
  private bool NeedToTool(E2Pline ep) {
    // filter (ShearedSheet)
    if (!P.CutTech.NeedToTool(ep))
      return false;
    if (ep.Pline.IsOpen)
      return false;
    // On a sheared sheet, an outer contour recognized as an unrotated rectangle gets no tooling.
    if (ep.Pline.IsOuter && Flags.HasFlag(EDoFlags.ShearedSheet)) {
      var shape	= ep.Pline.ShapeDesc;
      if (shape.Id == ShapeId.Rectangle && shape.Angle.IsZero())
        return false;
    }
    return true;
  }

  /// <summary>
  /// Makers run in list order, and each one sees every incomplete contour before the next maker
  /// starts.
  /// </summary>
  private void TryFullHolePatterns() {
    foreach (var pm in mFullHoleMakers) {
      foreach (var data in mData) {
        if (!data.Complete)
          pm.Process(data);
      }
    }
  }

  private void TryPartialHolePatterns() {
    foreach (var pm in mPartialHoleMakers) {
      foreach (var data in mData) {
        if (!data.Complete)
          pm.Process(data);
      }
    }
  }
}
}
