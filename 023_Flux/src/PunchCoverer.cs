/*
 * Finds the parts of contours that punch steps leave unpunched. For each contour that needs
 * tooling and is not marked covered, it unions its punch step outlines in a Coverage and collects
 * whatever remains uncovered.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Flux {
  
public class PunchCoverer {
	IStepCollection	mTech;
  private List<Pline> mPlines	= new List<Pline>();

  public PunchCoverer(IStepCollection tech) {
    mTech	= tech;
  }

  public List<Pline> GetUnprocessed() {
    foreach (var ep in mTech.Dwg.E2Plines) {
      if (!mTech.NeedToTool(ep))
        continue;
      if (mTech.IsMarkedAsCovered(ep))
        continue;
      
      var pl		= ep.Pline;
      Coverage cov	= null;

      // On a sheared sheet an unrotated outer rectangle is skipped. Other outer contours start
      // with their exact bounding rectangle already covered.
      if (pl.IsOuter && mTech.Config.Settings.ShearedSheet) {
        var shape	= pl.ShapeDesc;
        if (shape.Id == ShapeId.Rectangle && shape.Angle.IsZero())
          continue;
        cov	= new Coverage(pl);
        cov.Cover(Pline.MakeRectangle(pl.ExactBound));
      }

      var singlePunch	= false;
      // One slugout step makes the whole contour count as done.
      foreach (var ps in mTech.GetAllStepsOf(ep).OfType<PunchStep>()) {
        if ((ps.Flags & ESFlags.Slugout) != 0) {
          singlePunch	= true;
          break;
        }
        if (cov == null)
          cov	= new Coverage(pl);
        cov.Cover(ps.Outline);
      }
      if (!singlePunch) {
        if (cov == null)
          mPlines.Add(pl.Clone());
        else if (!cov.IsComplete)
          mPlines.AddRange(cov.Inverse.GetCoveredShape());
      }
    }
    return mPlines;
  }
}
}
