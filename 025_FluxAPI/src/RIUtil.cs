using Flux;
using Flux.UI;

namespace Flux.API;

//
// Helpers shared by the report picture sources.
//

static class RIUtil
{
  //
  // Returns the viewpoint of a picture and its size in pixels at the picture's resolution.
  //

  public static (Flux.Viewpoint, int, int) GetViewpoint(RIPicture pic)
  {
    // DPI is clamped to 72..576 and bounds are in points, 1/72 inch. A 144-point-wide bound at 300
    // DPI gives 600 pixels.
    int lDPI = ((int)pic.Settings.DPI).Clamp(72, 576);
    int lWidth = (int)(pic.Bound.Width * lDPI / 72.0);
    int lHeight = (int)(pic.Bound.Height * lDPI / 72.0);
    return (new Flux.Viewpoint(pic.Settings.ViewpointX, pic.Settings.ViewpointZ), lWidth, lHeight);
  }
}
