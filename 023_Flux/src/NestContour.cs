/*
 * Wraps one polyline of a part together with frozen shapes derived from it for spacing. These are
 * a simplified copy, half and full bridge shapes that grow it by half or all of the part gap, and
 * half-kerf offsets for closed part outlines. The constructor picks how each shape is built from
 * the contour type, whether the polyline is open or closed, and the size of the gap. Xformed
 * produces a transformed copy of all of them.
 */
namespace Flux;

public class NestContour
{
    public enum EType
    {
        PartOutline = 0,
        Tooling = 1,
        Approach = 2,
        LinearPunchForCommonline = 3,
        LinearPunchNoCommonline = 4,
        BevelTooling = 5,
    }

    public readonly Pline Pline;
    /// <summary>
    /// Simplified stays null, as do HalfBridge and FullBridge, when partGap is not positive.
    /// </summary>
    public readonly Pline Simplified;
    public readonly EType Type;
    public readonly Pline HalfBridge;
    public readonly Pline FullBridge;
    // the kerfWidth - only available to the part ountline
    public readonly Pline HalfKWOffsetWithCurves;
    public readonly Pline HalfKWOffset;

    public NestContour(Pline pline, EType type, double partGap,
        double spaceAroundApproach, double kerfWidth)
    {
        Pline = pline.Freeze();
        this.Type = type;
        // the bridge
        if (partGap > 0) {
            // compute the simplified
            Simplified = (Pline.IsClosed ?
                PlineSimplifier.Simplify(pline, true) :
                Pline.DiscretizeP(0.5)).Freeze();

            // Open contours are widened into bands with a floor width of 0.1, and FullBridge uses
            // twice the width. Approach paths take the width from spaceAroundApproach and all
            // other open contours take it from partGap.
            if (pline.IsOpen) {
                if (Type == EType.Approach) {
                    HalfBridge = Pline.GetWidenedPline(
                        Math.Max(0.1, spaceAroundApproach), 0.5).Freeze();
                    FullBridge = Pline.GetWidenedPline(
                        Math.Max(0.1, spaceAroundApproach * 2), 0.5).Freeze();
                } else {
                    HalfBridge = Pline.GetWidenedPline(
                        Math.Max(0.1, partGap), 0.5).Freeze();
                    FullBridge = Pline.GetWidenedPline(
                        Math.Max(0.1, partGap * 2), 0.5).Freeze();
                }
            } else if (partGap > 1e-6) {
                if (Type == EType.Approach)
                    Except.Unexpected();
                if (Type == EType.LinearPunchForCommonline ||
                    Type == EType.LinearPunchNoCommonline) {
                    // only something like slot, or hem
                    // we need to bridge along the shorter/narrower direction

                    var desc = Pline.ShapeDesc;
                    var shapeId = Pline.ShapeDesc.Id;
                    // For these shapes the bridges are rebuilt from the shape description. Each
                    // step moves the centre partGap/4 perpendicular to the first segment and
                    // widens Args[1] by partGap/2. The steps add up, so FullBridge is moved
                    // partGap/2 and widened by partGap in total.
                    if (shapeId is ShapeId.Rectangle or ShapeId.Obround or ShapeId.RoundedRectangle
                        or ShapeId.Slot or ShapeId.Hem) {
                        desc.Cen = desc.Cen.RadialMove(partGap / 4, Pline[0].Slope - Math.PI / 2);
                        desc.Args[1] += partGap / 2;
                        HalfBridge = ShapeMaker.Make(desc);

                        desc.Cen = desc.Cen.RadialMove(partGap / 4, Pline[0].Slope - Math.PI / 2);
                        desc.Args[1] += partGap / 2;
                        FullBridge = ShapeMaker.Make(desc);

                        if (HalfBridge.HasCurves) {
                            HalfBridge = HalfBridge.DiscretizeP(0.5);
                            FullBridge = FullBridge.DiscretizeP(0.5);
                        }
                    } else {
                        // Other shapes lose their punch type and are offset like ordinary tooling.
                        Type = EType.Tooling;
                        HalfBridge = Outline.OffsetPline(Simplified, partGap / 2).Freeze();
                        FullBridge = Outline.OffsetPline(Simplified, partGap).Freeze();
                    }
                } else {
                    HalfBridge = Outline.OffsetPline(Simplified, partGap / 2).Freeze();
                    FullBridge = Outline.OffsetPline(Simplified, partGap).Freeze();
                }
            } else
                HalfBridge = FullBridge = Simplified;
        }//has PartGap
        
        //check if can be kerf width
        if (kerfWidth > 0 && Type == EType.PartOutline && Pline.IsClosed) {
            HalfKWOffsetWithCurves = Pline.OffsetOne(-kerfWidth / 2).Freeze();
            HalfKWOffset = HalfKWOffsetWithCurves.DiscretizeP(0.5).Freeze();
        }
    }

    /// <summary>
    /// Each shape is cloned, transformed and frozen, so the source contour is not changed. Shapes
    /// that are null stay null.
    /// </summary>
    NestContour(NestContour contour, Matrix2 xfm)
    {
        Pline = contour.Pline.Clone().Xform(xfm).Freeze();
        Type = contour.Type;
        Simplified = contour.Simplified?.Clone().Xform(xfm).Freeze();
        HalfBridge = contour.HalfBridge?.Clone().Xform(xfm).Freeze();
        FullBridge = contour.FullBridge?.Clone().Xform(xfm).Freeze();
        if (contour.HalfKWOffsetWithCurves != null)
            HalfKWOffsetWithCurves = contour.HalfKWOffsetWithCurves.Clone().Xform(xfm).Freeze();
        if (contour.HalfKWOffset != null)
            HalfKWOffset = contour.HalfKWOffset.Clone().Xform(xfm).Freeze();
    }

    NestContour()
    {
    }

    public NestContour Xformed(Matrix2 xfm)
    {
        return new NestContour(this, xfm);
    }
}
