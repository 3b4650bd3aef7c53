/*
 * Draws one regrip station component on its own. mIndex counts only regrip stations, in the order
 * of the cell's component list. An index past the last station draws nothing.
 */
using System;
using System.Linq;
using Flux;
using Flux.UI;

namespace Flux.API;

//
// This class renders half of a dual side regrip station as a picture source.
//

class BRegripStnPicture : IPictureSource
{
  readonly Flux.BCellTech mCell;
  readonly int mIndex;

  public BRegripStnPicture(Flux.BCellTech cell, int index)
  {
    mCell = cell;
    mIndex = index;
  }

  #region IPictureSource

  public RIPicture.ERender Flags => RIPicture.ERender.Reset | RIPicture.ERender.Continue;

  public object? MakePropertySet() => null;

  public void Render(IPageDevice dev, RIPicture pic, object? props)
  {
    var (lVP, lWidth, lHeight) = RIUtil.GetViewpoint(pic);
    var lStnCC = mCell.Components.Where(a => a.Item is Flux.BRegripStn).ToList();
    // An out-of-range index leaves the picture blank.
    if (mIndex < lStnCC.Count)
    {
      var lChild = CellComponentVM.Make(lStnCC[mIndex]);
      // The scene is bounded by the station component alone.
      var lBound = lStnCC[mIndex].Bound;
      var lScene = new Flux.Scene(lChild, lBound) { BgrdColor = pic.Settings.BgrdColor, Viewpoint = lVP };
      var lFigure = Flux.Lux.RenderToFigure(lScene, new NPoint2(lWidth, lHeight));
      dev.DrawFigure(lFigure, pic.Bound);
    }
  }

  #endregion
}
