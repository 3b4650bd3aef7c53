/*
 * Draws a gripper as a thumbnail into a report picture's bound, sized in pixels by
 * RIUtil.GetViewpoint.
 */
using System;
using Flux;
using Flux.UI;

namespace Flux.API;

//
// This class wraps a gripper as a picture source.
//

class BGripperPicture : IPictureSource
{
  readonly Flux.BCComponent mGripperBC;
  readonly Flux.BGripper mGripper;

  public BGripperPicture(Flux.BCComponent gripperBC)
  {
    mGripperBC = gripperBC;
    // The cast throws if the component's item is not a Flux.BGripper.
    mGripper = (Flux.BGripper)gripperBC.Item;
  }

  #region IPictureSource

  public RIPicture.ERender Flags => RIPicture.ERender.Reset | RIPicture.ERender.Continue;

  public object? MakePropertySet() => null;

  public void Render(IPageDevice dev, RIPicture pic, object? props)
  {
    var (lVP, lWidth, lHeight) = RIUtil.GetViewpoint(pic);

    // The component is passed along with the gripper, so the thumbnail is drawn for this
    // component.
    var lThumbnail = mGripper.RenderThumbnail(lWidth, lHeight, lVP, pic.Settings.BgrdColor, mGripperBC);

    dev.DrawFigure(lThumbnail, pic.Bound);
  }

  #endregion
}
