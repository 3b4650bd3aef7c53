/*
 * Groups the contours of one part, or of several merged parts, and derives from them the shapes
 * used in nesting. Outline views over the original, bridged and kerf shapes are built on first use
 * and cached, skipping contours whose shape is null. ComputeNFP pairs every contour of this
 * outline with every contour of another and unions the resulting no-fit polygons, choosing per
 * pair which side carries the bridge gap. Transforms return new outlines built from transformed
 * contours, so their caches start empty.
 */
using System.Collections.Immutable;

namespace Flux;

public class NestOutline
{
    private Outline _fullBridgeOutline;
    private Outline _halfBridgeOutline;
    public readonly ImmutableArray<NestContour> Contours;
    private Outline _kwOutline;
    private Outline _kwOutlineWithCurves;
    private Outline _originalOutline;
    private List<Pline> _nestingPlines;

    public NestOutline(IEnumerable<NestContour> contours)
    {
        Contours = contours.ToImmutableArray();
    }

    /// <summary>
    /// Merging concatenates the contours of all outlines in order.
    /// </summary>
    public NestOutline(IEnumerable<NestOutline> mergeSet)
    {
        Contours = mergeSet.SelectMany(a => a.Contours)
            .ToImmutableArray();
    }

    NestOutline()
    {
    }

    public Outline FullBridgeOutline => _fullBridgeOutline ??=
        new Outline(Contours.Select(a => a.FullBridge).NonNull());
    public Outline HalfBridgeOutline => _halfBridgeOutline ??=
        new Outline(Contours.Select(a => a.HalfBridge).NonNull());

    public bool HasPunchCommonlineCases =>
        Contours.Any(a => a.Type == NestContour.EType.LinearPunchForCommonline);

    public bool IsEmpty => Contours.Length == 0;

    public Outline KWOutline =>
        _kwOutline ??= new Outline(Contours.Select(a => a.HalfKWOffset).NonNull());

    public Outline KWOutlineWithCurves =>
        _kwOutlineWithCurves ??= new Outline(Contours.Select(a => a.HalfKWOffsetWithCurves).NonNull());

    public Outline OriginalOutline => _originalOutline ??=
        new Outline(Contours.Select(a => a.Pline));

    public IList<Pline> NestingPlines {
        get {
            // Computed once under a lock on this instance, and the same list is returned on later
            // calls.
            lock (this) {
                if (_nestingPlines is null) {
                    // compute the points that should be used for nesting
                    if (Contours.Any(c => c.Type == NestContour.EType.BevelTooling)) {
                        _nestingPlines = [];
                        var outer = new List<Pline>();
                        var inner = new List<Pline>();
                        // curves refers to outer, so adding to it fills the outer list.
                        var curves = outer;
                        bool hasInnerBevelCases = false;
                        bool hasOuterBevelCases = false;
                        foreach (var otr in Contours) {
                            if (otr.Pline.IsOuter) {
                                curves.Add(otr.Pline);
                                if (otr.Type == NestContour.EType.BevelTooling)
                                    hasOuterBevelCases = true;
                            } else {
                                inner.Add(otr.Pline);
                                if (otr.Type == NestContour.EType.BevelTooling)
                                    hasInnerBevelCases = true;
                            }
                        }
                        _nestingPlines.AddRange(hasOuterBevelCases ? Boolean.Union(
                            outer.Select(o => o.DiscretizeP(.5)).ToArray()) : outer);
                        _nestingPlines.AddRange(hasInnerBevelCases ? Boolean.Union(
                            inner.Select(o => o.DiscretizeP(.5)).ToArray()) : inner);
                    } else
                        _nestingPlines = Contours.Select(c => c.Pline).ToList();
                }
                return _nestingPlines;
            }
        }
    }

    public IList<Pline> ComputeNFP(NestOutline other)
    {
        bool IsLinearPunch(NestContour.EType type) =>
            type == NestContour.EType.LinearPunchForCommonline ||
                type == NestContour.EType.LinearPunchNoCommonline;
        var plines = new List<Pline>(Contours.Length * other.Contours.Length);
        // The per-pair rules below apply only when both outlines contain a commonline punch
        // contour.
        if (HasPunchCommonlineCases && other.HasPunchCommonlineCases) {
            foreach (var otr1 in Contours) {
                foreach (var otr2 in other.Contours) {
                    // Any pair involving a part outline is computed from the simplified shapes
                    // alone, with no bridge gap.
                    if (otr1.Type == NestContour.EType.PartOutline ||
                            otr2.Type == NestContour.EType.PartOutline) {
                        plines.AddRange(NFPComputer.Compute(otr1.Simplified, otr2.Simplified));
                    } else if (!IsLinearPunch(otr1.Type) || !IsLinearPunch(otr2.Type)) {
                        plines.AddRange(NFPComputer.Compute(otr1.FullBridge, otr2.Simplified));
                    } else {
                        if (otr1.Type == NestContour.EType.LinearPunchForCommonline &&
                            otr2.Type == NestContour.EType.LinearPunchForCommonline) {
                            // known opportunity for direct nfp computing,
                            // both parts resulting in a solid plateau area, bigger or smaller,
                            // symmetric or not.
                            var angleDiff = Math.Abs(otr1.Pline.ShapeDesc.Angle - otr2.Pline.ShapeDesc.Angle);
                            // Two commonline punches with equal Args[1] and angles that are equal
                            // or opposite produce no polygon, so the pair adds nothing.
                            if (otr1.Pline.ShapeDesc.Args[1].EQ(otr2.Pline.ShapeDesc.Args[1]) &&
                                (angleDiff.IsZero() || angleDiff.EQ(Math.PI))) {
                                // eliminated, full layback together
                                continue;
                            }
                        }
                        // Otherwise the result with the largest bound area from each bridging
                        // direction is taken, and the two are intersected.
                        plines.AddRange(
                            Boolean.Intersection(
                                NFPComputer.Compute(otr1.FullBridge, otr2.Simplified)
                                    .MaxBy(a => a.Bound.Area),
                                NFPComputer.Compute(otr1.Simplified, otr2.FullBridge)
                                    .MaxBy(a => a.Bound.Area)));
                    }
                }
            }
        } else {
            foreach (var otr1 in Contours)
                foreach (var otr2 in other.Contours)
                    if (otr2.Type == NestContour.EType.Approach)
                        plines.AddRange(NFPComputer.Compute(otr1.Simplified, otr2.FullBridge));
                    else
                        plines.AddRange(NFPComputer.Compute(otr1.FullBridge, otr2.Simplified));
        }

        // Polygons from separate pairs are unioned into one set. A single polygon or an empty list
        // is returned unchanged.
        if (plines.Count > 1)
            return Boolean.Union(plines);

        return plines;
    }

    public NestOutline Rotated(double radians) => Xformed(Matrix2.Rotation(radians));

    /// <summary>
    /// Shared outline with no contours.
    /// </summary>
    public static NestOutline Empty { get; } = new NestOutline(Enumerable.Empty<NestContour>());

    public NestOutline Translated(Vector2 vec) { return Xformed(Matrix2.Translation(vec)); }

    public NestOutline Xformed(Matrix2 xfm)
    {
        return new NestOutline(Contours.Select(a => a.Xformed(xfm)));
    }
}
