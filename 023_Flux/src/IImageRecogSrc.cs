/*
 * Image recognition source holding images, their recognitions and imaging size; it can add an
 * image or simulate one by index.
 */
using System.Collections.Immutable;
using static Flux.BCPickup;

namespace Flux;

public interface IImageRecogSrc
{
    void AddImage();

    BCPickup.ImageData[] Images { get; set; }
    Bound2 ImagingSize { get; }

    ImmutableArray<BNC.Recog> Recogs { get; }
    void SimulateToImage(int index);
    double Thickness { get; }

    Matrix3 ImagingPartXfm { get; }
}
