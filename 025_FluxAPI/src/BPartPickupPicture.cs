/*
 * Draws the pickup shelf with a stack of five parts, built from the tech model's flat mesh. The
 * scene is rendered at the picture's pixel size and drawn into its bound.
 */
using System;
using System.Collections.Generic;
using Flux;
using Flux.UI;

namespace Flux.API;

//
// This class renders a schematic of part pickup.
//

class BPartPickupPicture : IPictureSource
{
  readonly Flux.BCellTech mCell;

  public BPartPickupPicture(Flux.BCellTech cell) => mCell = cell;

  #region IPictureSource

  public RIPicture.ERender Flags => RIPicture.ERender.Reset | RIPicture.ERender.Continue;

  public object? MakePropertySet() => null;

  public void Render(IPageDevice dev, RIPicture pic, object? props)
  {
    var (lVP, lWidth, lHeight) = RIUtil.GetViewpoint(pic);
    var lShelf = mCell.Pickup.Shelf;
    var lCellMech = lShelf.Item.ProtoMech.Clone();
    // The scene bound covers only the shelf mechanism; it is not enlarged for the stacked parts.
    var lBound = new Flux.Bound3(lCellMech.Bound.Hull, lShelf.Xfm);
    var lCellVM = new XfmVModel("Pallet", lShelf.Xfm, MechanismVM.Make(lCellMech));
    var lChildren = new List<VModel>() { lCellVM };                     // Top-level list of children.
    // One white view model of the flat mesh is shared by all five stacked parts.
    var lCMeshVM = new CMeshVM(mCell.Tech.Model.FlatMesh) { Color = Flux.Color32.White };
    var lThickness = mCell.Tech.Thickness;

    // Parts currently in pickup.

    for (int i = 0; i < 5; i++)
    {
      // Part i is raised by i part thicknesses along Z before the shelf transform; thickness 2
      // gives offsets 0, 2, 4, 6, 8. Only the top part draws the camera position.
      lChildren.Add(new PartForPickupVM(mCell.Pickup, lCMeshVM, Flux.Vector3.ZAxis * (i * lThickness) * lShelf.Xfm) { DrawCameraPos = (i == 4) });
    }

    // Scene.

    var lGroupVM = new GroupVModel("Group", lChildren);
    var lScene = new Flux.Scene(lGroupVM, lBound) { BgrdColor = pic.Settings.BgrdColor, Viewpoint = lVP };
    var lFigure = Flux.Lux.RenderToFigure(lScene, new NPoint2(lWidth, lHeight));
    dev.DrawFigure(lFigure, pic.Bound);
  }

  #endregion
}
