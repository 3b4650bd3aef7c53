/*
 * Draws the deposit area: the first deposit's shelf mechanism plus the parts placed at deposits.
 * Separator sheets are added only when some component has one. The pieces are grouped into one
 * scene, rendered to a figure at the picture's pixel size and drawn into the picture's bound.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flux;
using Flux.UI;

namespace Flux.API;

//
// This class renders a schematic of part deposits.
//

class BPartDepositPicture : IPictureSource
{
  readonly Flux.BCellTech mCell;

  public BPartDepositPicture(Flux.BCellTech cell) => mCell = cell;

  #region IPictureSource

  public RIPicture.ERender Flags => RIPicture.ERender.Reset | RIPicture.ERender.Continue;

  public object? MakePropertySet() => null;

  public void Render(IPageDevice dev, RIPicture pic, object? props)
  {
    var (lVP, lWidth, lHeight) = RIUtil.GetViewpoint(pic);
    // Expects at least one deposit; only the first deposit's shelf is drawn.
    var lShelf = mCell.Deposits[0].Shelf;
    // The view model is built from a clone, not from the prototype mechanism.
    var lCellMech = lShelf.Item.ProtoMech.Clone();
    // Bound of the mechanism hull placed by the shelf transform.
    var lBound = new Flux.Bound3(lCellMech.Bound.Hull, lShelf.Xfm);
    // Sets the top to 2000 above the bottom, whatever the mechanism's height, so stacked parts fit
    // inside the scene bound.
    lBound.ZMax = lBound.ZMin + 2000f;
    var lCellVM = new XfmVModel("Pallet", lShelf.Xfm, MechanismVM.Make(lCellMech));
    var lChildren = new List<VModel>() { lCellVM };             // Top-level list of children.

    // Parts at deposits.

    lChildren.AddRange(mCell.GetPartAtDepositVMs());

    // Separators are rendered only if at least one component has a separator sheet.

    if (mCell.Components.FirstOrDefault(a => a.HasSeparatorSheet) != null)
    {
      lChildren.AddRange(mCell.GetSepSheetVMs(BSeparatorInfo.EKind.Deposit));
      // Sets the frame on the shared tech object, and the change stays after this render returns.
      mCell.Tech.Frame = new SFrame(mCell.Pickup, Flux.EBPhase.SepTouchPart, 0);
    }
    
    // Scene.

    var lGroupVM = new GroupVModel("Group", lChildren);
    var lScene = new Flux.Scene(lGroupVM, lBound) { BgrdColor = pic.Settings.BgrdColor, Viewpoint = lVP };
    var lFigure = Flux.Lux.RenderToFigure(lScene, new NPoint2(lWidth, lHeight));
    dev.DrawFigure(lFigure, pic.Bound);
  }

  #endregion
}
