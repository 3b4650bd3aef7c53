/*
 * Draws the first component that has a separator sheet, together with its static and active
 * separator sheets. The scene bound comes from that component's mechanism placed by its transform.
 * If no component has a sheet, nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flux;
using Flux.UI;

namespace Flux.API;

//
// This class renders a schematic of part separator.
//

class BPartSeparatorPicture : IPictureSource
{
  readonly Flux.BCellTech mCell;

  public BPartSeparatorPicture(Flux.BCellTech cell) => mCell = cell;

  #region IPictureSource

  public RIPicture.ERender Flags => RIPicture.ERender.Reset | RIPicture.ERender.Continue;

  public object? MakePropertySet() => null;

  public void Render(IPageDevice dev, RIPicture pic, object? props)
  {
    var (lVP, lWidth, lHeight) = RIUtil.GetViewpoint(pic);
    var lChildren = new List<VModel>();                 // Top-level list of children.
    // This empty bound is replaced once a shelf is found.
    var lBound = Flux.Bound3.Empty;                     // Bound of workpiece.
    var lShelf = mCell.Components.FirstOrDefault(a => a.HasSeparatorSheet);

    // With no separator component the picture is left blank.
    if (lShelf == null) return;

    var lCellMech = lShelf.Item.ProtoMech.Clone();
    lBound = new Flux.Bound3(lCellMech.Bound.Hull, lShelf.Xfm);
    var lCellVM = new XfmVModel("Pallet", lShelf.Xfm, MechanismVM.Make(lCellMech));
    lChildren.Add(lCellVM);
    // Deposit-kind sheets are left out here; the deposit picture draws those.
    lChildren.AddRange(mCell.GetSepSheetVMs(BSeparatorInfo.EKind.Static | BSeparatorInfo.EKind.Active));

    // Scene.

    var lGroupVM = new GroupVModel("Group", lChildren);
    var lScene = new Flux.Scene(lGroupVM, lBound) { BgrdColor = pic.Settings.BgrdColor, Viewpoint = lVP };
    var lFigure = Flux.Lux.RenderToFigure(lScene, new NPoint2(lWidth, lHeight));
    dev.DrawFigure(lFigure, pic.Bound);
  }

  #endregion
}
