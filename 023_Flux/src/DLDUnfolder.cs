/*
 * Unfolds a sheet-metal Model3 into 2D data. It groups the model's planes into DLDPlane entries
 * and builds a DLDFlex for each bend, or one per step for bump bends, holding the bend region, the
 * bend line and the edge on each side. It then computes flat contours for every plane. Process is
 * the entry point and runs in a fixed order: GatherPlanes fills mPlanes, GatherFlexes reads
 * mPlanes and adds bump-step planes and the flexes, and contour creation splits plane edges where
 * flex edges meet them. After that, CreateCutoutForRadiusBend moves plane edges beside bump bends
 * and GroupBumpBendPlanes merges matching bump-step planes. mPlanes, mDummys and mFlexes are
 * shared by these steps, and later steps both read and rewrite them.
 */
using Point2d = System.Windows.Point;

namespace Flux;

public class DLDUnfolder
{
    /// <summary>
    /// A group of one or more model planes that unfold as one piece, keyed by the UIDs it covers.
    /// </summary>
    public class DLDPlane
    {
        /// <summary>
        /// Set only through the UIDs init accessor, as the UIDs joined by "+". For example, {3, 8}
        /// gives "3+8". GroupBumpBendPlanes matches planes by this string.
        /// </summary>
        public readonly string Name;
        /// <summary>
        /// One contour list per slot. For planes built by GetPlaneContour, the slots line up with
        /// UIDs. Bump-step planes use one slot per bend region, and dummy planes use one slot per
        /// matching flex. A null value means the contours are not built yet, and CreatePlaneContour
        /// relies on that.
        /// </summary>
        public List<Pline>[]? Planes;

        private readonly int[] mUIDs;

        public int[] UIDs
        {
            get => mUIDs;
            // Setting UIDs also fixes Name, so a DLDPlane created without UIDs has a null Name.
            init
            {
                mUIDs = value;
                Name = string.Join("+", mUIDs);
            }
        }

        public override string ToString() => Name;

        /// <summary>
        /// UID 1 is treated as the root plane throughout the class. GatherPlanes fetches it with
        /// First, so the model must contain an E3Plane with UID 1.
        /// </summary>
        public bool IsRootPlane => mUIDs.Any(a => a == 1);

        public bool IsGroupPlane => mUIDs.Length > 1;
    }

    /// <summary>
    /// One bend, or one step of a bump bend, between a Leeward and a Windward plane. It holds the
    /// line sets that the contour and cutout steps use.
    /// </summary>
    public class DLDFlex
    {
        public int UID => Flex.UID;

        /// <summary>
        /// This is 0 for ordinary flexes. For bump bends it runs from 0 to BumpSteps, and step i
        /// sits between bump plane i-1 and bump plane i.
        /// </summary>
        public int Step;
        public E3Flex Flex;
        public Pline[] WindwardLines;
        public Pline[] LeewardLines;
        /// <summary>
        /// Only GatherBumpFlexes fills the Actual arrays, with the full bend region's bottom line
        /// (step 0) or top line (last step). Ordinary flexes leave them null.
        /// </summary>
        public Pline[] ActualLeewardLines;
        public Pline[] ActualWindwardLines;
        public Pline[] BendLines;
        public Pline[] BendRegions;
        public DLDPlane Leeward;
        public DLDPlane? Windward;
        /// <summary>
        /// Item1 is the smallest mapped X of the flex's bend regions. Item2 is how far that lies
        /// from the left end of its trim, as computed by GetLeftPosandOffset.
        /// </summary>
        public Tuple<double, double> LeftShiftInBendLine;
        /// <summary>
        /// This is true when the windward side was the root group and the two sides were swapped.
        /// The line arrays are swapped with them, and the bend lines are reversed.
        /// </summary>
        public bool Flip;

        public override string ToString() => $"{UID} L:{Leeward.Name} W:{Windward?.Name}";
    }

    private readonly Model3 mModel;
    private readonly PoseSheet mPose;
    private readonly PoseSheet mFoldPose;
    /// <summary>
    /// The tolerance GetPlaneContour uses to test collinearity with flex lines and to clean up
    /// contours. It defaults to DistEpsilon.
    /// </summary>
    private readonly double mE;

    /// <summary>
    /// The width of the thin strip that CreateDummyPlaneContour builds along each windward line.
    /// </summary>
    private const double OffsetDist = 0.01;
    /// <summary>
    /// The absolute tolerance for matching points and y levels in the bend-region and cutout code.
    /// </summary>
    private const double DistEpsilon = 0.01;
    private readonly List<DLDPlane> mPlanes = new();
    /// <summary>
    /// Planes built for bends where no flex of the operation has a windward entity. Their UIDs are
    /// flex UIDs, not plane UIDs.
    /// </summary>
    private readonly List<DLDPlane> mDummys = new();
    private readonly List<DLDFlex> mFlexes = new();
    private readonly bool mSimplifyGraphics;

    /// <summary>
    /// Builds two pose sheets that differ only in their boolean argument. mPose places entities for
    /// the flat output, and mFoldPose is used only to compare thickness directions. The constructor
    /// also edits the model's own plane contours in place.
    /// </summary>
    public DLDUnfolder(Model3 model, double e = DistEpsilon, bool simplifyGraphics = true)
    {
        mModel = model;
        mE = e;
        mSimplifyGraphics = simplifyGraphics;
        this.mModel = model;
        this.mPose = new PoseSheet(model, PoseSheet.ETech.Model, true);
        this.mFoldPose = new PoseSheet(model, PoseSheet.ETech.Model, false);

        //remove self intersecting planes
        foreach (var plane in model.Entities.OfType<E3Plane>())
        {
            for (var i = 0; i < plane.Contours.Length; i++)
            {
                var contour = plane.Contours[i];
                // Each contour is rebuilt as a Pline from its string form only to run the
                // self-intersection test. The replacement is a discretized, unlooped copy of the
                // original contour.
                var chkPline = new Pline(contour.ToString());
                if (chkPline.IsSelfIntersecting)
                {
                    plane.Contours[i] = PlineUnlooper.Unloop(contour.DiscretizeP(DistEpsilon));
                }
            }
        }
    }

    /// <summary>
    /// Real plane groups come first, then dummy planes.
    /// </summary>
    public IEnumerable<DLDPlane> Planes => mPlanes.Concat(mDummys);

    public List<DLDFlex> Flexes => mFlexes;
    /// <summary>
    /// Packs a flex UID and a bump step into one plane ID. For example, flex 7 at step 2 gives
    /// 7002.
    /// </summary>
    public static int GetBumpID(int uid, int stepNo) => uid * 1000 + stepNo;

    /// <summary>
    /// Builds a debug drawing of the flex line sets in colour, with end labels (LP/WP/BP with 1/2),
    /// and each group in mPlanes in green with its Name. Text height is 1/800 of the diagonal of
    /// the planes' overall bound, and plane names are drawn 8 times larger. Dummy planes are not
    /// drawn.
    /// </summary>
    [Used]
    internal Drawing2 DumpDrawing()
    {
        var builder = new DwgBuilder();
        var bound =
            new Bound2(mPlanes.SelectMany(a => a.Planes).SelectMany(a => a));

        var size = bound.Diagonal / 800;
        foreach (var flex in mFlexes)
        {
            builder.Add(flex.WindwardLines, Color32.Blue);
            builder.Add(flex.LeewardLines, Color32.Red);
            builder.Add(flex.BendRegions, Color32.Yellow);
            builder.Add(flex.BendLines, Color32.Magenta);

            // Regions are numbered BR1, BR2 and so on only when a flex has more than one.
            if (flex.BendRegions.Length > 1)
            {
                for (var index = 0; index < flex.BendRegions.Length; index++)
                {
                    var pline = flex.BendRegions[index];
                    builder.AddText(pline.Bound.Midpoint, $"BR{index + 1}", size, Color32.Red);
                }
            }
        }

        mFlexes.SelectMany(a => a.LeewardLines).ForEach(a =>
        {
            builder.AddText(a.P1, $"LP1", size, Color32.Red);
            builder.AddText(a.P2, $"LP2", size, Color32.Red);
        });

        mFlexes.SelectMany(a => a.WindwardLines).ForEach(a =>
        {
            builder.AddText(a.P1, $"WP1", size, Color32.Blue);
            builder.AddText(a.P2, $"WP2", size, Color32.Blue);
        });

        mFlexes.SelectMany(a => a.BendLines).ForEach(a =>
        {
            builder.AddText(a.P1, $"BP1", size, Color32.Magenta);
            builder.AddText(a.P2, $"BP2", size, Color32.Magenta);
        });
        foreach (var child in mPlanes)
        {
            builder.Add(child.Planes.SelectMany(a => a), Color32.Green);
            builder.AddText(new Bound2(child.Planes.SelectMany(a => a)).Midpoint, child.Name,
                size * 8,
                Color32.Black);
        }

        return builder.Dwg;
    }

    /// <summary>
    /// Picks the group holding one of the flex's windward entities that is not already part of the
    /// leeward group. When there is none, it can fall back to the root group.
    /// </summary>
    private DLDPlane? GetWindwardPlane(DLDPlane leeward, E3Flex eflex, BendOp op)
    {
        var windwardPlane = mPlanes.FirstOrDefault(a =>
            eflex.Windward.Where(et => !leeward.UIDs.Contains(et.UID)).Any(b => a.UIDs.Contains(b.UID)));

        // Special case, if by any chance the model does not have a bend on bend, the op reports the 
        // first windward plane belonging to the flex as the post bend rather than the pre bend.
        // the following if type of patches the model to assign the correct plane.
        if (windwardPlane == null)
        {
            // The fallback applies only if the operation bends off the root (leeward UID 1), the
            // given leeward is not the root group, and the root group has several planes. In that
            // case the root group is returned as the windward side.
            var eFloorFlex = op.Flexes.FirstOrDefault(a => a.Leeward.UID == 1);
            var leewardPlaneGroup = mPlanes.First(a => a.UIDs.Contains(1));
            if (eFloorFlex != null && !leeward.IsRootPlane && leewardPlaneGroup.IsGroupPlane)
            {
                windwardPlane = leewardPlaneGroup;
            }
        }

        return windwardPlane;
    }

    /// <summary>
    /// Rejects a model without bend data, with loops, that is disjoint, or that has no E3Thick
    /// entity, before touching any state.
    /// </summary>
    public EResult Process()
    {
        if (mModel.Owner.BendTech == null)
        {
            return EResult.NotSheetMetalModel;
        }

        if (mModel.HasLoops())
        {
            return EResult.ModelHasLoops;
        }

        if (mModel.IsDisjoint())
        {
            return EResult.ModelDisjoint;
        }

        if (!mModel.Entities.OfType<E3Thick>().Any())
        {
            return EResult.NotSheetMetalModel;
        }

        // This order is required. GatherFlexes looks up groups in mPlanes. Contour creation reads
        // mFlexes to split edges, and CreateDummyPlaneContour attaches dummy planes to flexes. The
        // cutout step edits finished contours.
        GatherPlanes();
        GatherFlexes();

        // Bump-step planes already have contours from GatherBumpFlexes, so CreatePlaneContour
        // skips them.
        foreach (var plane in mPlanes)
        {
            CreatePlaneContour(plane);
        }

        foreach (var plane in mDummys)
        {
            CreateDummyPlaneContour(plane);
        }

        CreateCutoutForRadiusBend();
        // This runs last because it replaces plane objects and repoints flexes to the merged
        // groups.
        GroupBumpBendPlanes();
        return EResult.OK;
    }

    private void GroupBumpBendPlanes()
    {
        // Merging happens only when the root plane belongs to a multi-plane group.
        if (mPlanes.FirstOrDefault(a => a.IsRootPlane)?.IsGroupPlane != true)
        {
            return;
        }

        var tech = mModel.Owner.BendTech;
        // Only bumping operations with at least one flex leaving the root plane are merged.
        var bumpOps = tech.Ops.Where(op => op.IsBumping && op.Flexes.Any(f => f.Leeward.UID == 1));
        foreach (var bumpOp in bumpOps)
        {
            //get all the planes associated with a particular step
            for (int i = 0; i < bumpOp.BumpSteps; i++)
            {
                // This collects, for step slot i, the windward plane of every flex of the
                // operation. An unflipped flex at Step i has bump plane i as Windward. A flipped
                // flex is read at Step BumpSteps-i, whose Windward (the former Leeward) is bump
                // plane BumpSteps-i-1. For example, with BumpSteps 3 and i 0, that is bump plane
                // 2.
                var all = mFlexes.Where(a => bumpOp.Flexes.Any(b => b.UID == a.UID))
                    .Where(a => a.Step == (a.Flip ? (bumpOp.BumpSteps - i) : i))
                    .Select(a => a.Windward).ToList();
                //clean up the planes, remove all the reference for the bubbles planes and create a
                //new DLD plane having all of the bubble plane UIDs

                if (all.None())
                {
                    continue;
                }

                // The merged group concatenates the source UIDs and contour slots in the order of
                // all. Its Name becomes, for example, "7000+8002".
                var dldPlane = new DLDPlane
                {
                    UIDs = all.SelectMany(a => a.UIDs).ToArray(),
                    Planes = all.SelectMany(a => a.Planes).ToArray()
                };

                mPlanes.RemoveRange(all);
                //Add the group plane
                mPlanes.Add(dldPlane);

                //loop for Leeward
                foreach (var plane in all)
                {
                    // Flexes are repointed by Name rather than by reference, so any flex whose
                    // side has the same UID string moves to the merged group.
                    mFlexes.Where(a => a.Leeward.Name == plane.Name).ForEach(a => a.Leeward = dldPlane);

                    //loop for Windward
                    mFlexes.Where(a => a.Windward?.Name == plane.Name).ForEach(a => a.Windward = dldPlane);
                }
            }
        }
    }


    /// <summary>
    /// For every bump bend, this moves the leeward plane edge at step 0 and the windward plane edge
    /// at the last step from the full bend region's border out to the edge of the first or last
    /// bend strip.
    /// </summary>
    void CreateCutoutForRadiusBend()
    {
        var ops = mModel.Owner.BendTech.Ops.Where(a => a.IsBumping);

        // This searches every contour for a straight segment that matches actual in either
        // direction within DistEpsilon, and rebuilds the contour with that edge moved to expected.
        // If no contour in any slot matches, it instead replaces each contour with the first piece
        // of its intersection with bendRegion.
        void ModifyPlane(List<Pline>[] planes, Pline actual, Pline expected, Pline bendRegion)
        {
            bool changed = false;
            foreach (var plane in planes)
            {
                for (var i = 0; i < plane.Count; i++)
                {
                    var pline = plane[i];
                    var segNo = -1;
                    bool reversed = false;
                    var segs = pline.Segs.ToList();
                    // Only the first matching segment per contour is used, and reversed records
                    // that it runs P2 to P1, so that the expected points are swapped to keep the
                    // edge's direction.
                    for (var d = 0; d < segs.Count; d++)
                    {
                        var seg = segs[d];
                        if (seg.A.EQ(actual.P1, DLDUnfolder.DistEpsilon) &&
                            seg.B.EQ(actual.P2, DLDUnfolder.DistEpsilon))
                        {
                            segNo = d;
                            break;
                        }

                        if (seg.A.EQ(actual.P2, DLDUnfolder.DistEpsilon) &&
                            seg.B.EQ(actual.P1, DLDUnfolder.DistEpsilon))
                        {
                            segNo = d;
                            reversed = true;
                            break;
                        }
                    }

                    if (segNo != -1)
                    {
                        var p1 = expected.P1;
                        var p2 = expected.P2;
                        if (reversed)
                        {
                            p1 = expected.P2;
                            p2 = expected.P1;
                        }

                        var shifted = GetShiftedPline(pline, segNo, p1, p2);
                        plane[i] = shifted;
                        changed = true;
                    }
                }
            }

            if (changed == false)
            {
                foreach (var plane in planes)
                {
                    for (var i = 0; i < plane.Count; i++)
                    {
                        var pline = plane[i];
                        var newPlines = PlineBoolean
                            .DoOperation(PlineBoolean.EOp.Intersection, new[] { pline, bendRegion }).ToList();
                        if (newPlines.Count > 0)
                        {
                            plane[i] = newPlines.First().Cleanup(true, DistEpsilon);
                        }
                    }
                }
            }
        }

        // Copies the contour vertex by vertex. The start of segment segNo becomes p1, and the
        // start of the following segment (the end of segNo) becomes p2. Arcs on the following
        // segment keep their centre and direction. For example, with 4 segments and segNo 3,
        // vertex 0 becomes p2 and vertex 3 becomes p1.
        Pline GetShiftedPline(Pline p, int segNo, Point2 p1, Point2 p2)
        {
            var newP = new Pline { IsClosed = p.IsClosed };
            var segs = p.Segs.ToList();
            for (var i = 0; i < segs.Count; i++)
            {
                var seg = segs[i];
                if (i == segNo)
                {
                    // The edge being moved must be straight. A curved match throws.
                    if (seg.IsCurved)
                    {
                        throw new UnexpectedException("Bend line segment cannot be curved");
                    }

                    newP.Add(p1);
                }
                else if (i == (segNo + 1) % p.Count)
                {
                    if (seg.IsCurved)
                    {
                        newP.Add(p2, seg.Center, seg.IsCCW);
                    }
                    else
                    {
                        newP.Add(p2);
                    }
                }
                else if (seg.IsCurved)
                {
                    newP.Add(seg.A, seg.Center, seg.IsCCW);
                }
                else
                {
                    newP.Add(seg.A);
                }
            }

            return newP;
        }


        // This uses the leeward or windward line pairs as asked, index-aligned with BendRegions,
        // so the region at index i bounds the fallback intersection for pair i.
        void ChangePlane(DLDPlane dldPlane, DLDFlex flex, bool leeward)
        {
            var actual = flex.ActualLeewardLines;
            var expected = flex.LeewardLines;
            var bendRegions = flex.BendRegions;
            if (leeward == false)
            {
                actual = flex.ActualWindwardLines;
                expected = flex.WindwardLines;
            }

            for (var i = 0; i < actual.Length; i++)
            {
                var bendRegion = bendRegions[i];
                ModifyPlane(dldPlane.Planes, actual[i], expected[i], bendRegion);
            }
        }

        // The plane chosen is always the one on the original side. For a flipped flex, the
        // original leeward is now Windward and its lines sit in the Windward arrays, which is why
        // the leeward flag is the inverse of Flip for the start flex and equals Flip for the end
        // flex.
        foreach (var op in ops)
        {
            var eflexes = op.Flexes;
            foreach (var ef in eflexes)
            {
                // First throws unless GatherBumpFlexes created flexes for both step 0 and step
                // BumpSteps of this flex.
                var startFlex = mFlexes.First(a => a.UID == ef.UID && a.Step == 0);
                var endFlex = mFlexes.First(a => a.UID == ef.UID && a.Step == op.BumpSteps);
                ChangePlane(startFlex.Flip ? startFlex.Windward : startFlex.Leeward,
                    startFlex, startFlex.Flip == false);
                ChangePlane(endFlex.Flip ? endFlex.Leeward : endFlex.Windward, endFlex,
                    endFlex.Flip);
            }
        }
    }


    /// <summary>
    /// UIDs are sorted so that the Name does not depend on the order of the flexes.
    /// </summary>
    void AddDummyPlane(IEnumerable<E3Flex> flexes)
    {
        mDummys.Add(new DLDPlane { UIDs = flexes.Select(a => a.UID).Sorted().ToArray() });
    }

    /// <summary>
    /// Attaches this dummy plane as the Windward of every flex whose UID it lists, and gives each
    /// one contour list. Each list holds a closed strip, OffsetDist wide, along every windward
    /// line.
    /// </summary>
    void CreateDummyPlaneContour(DLDPlane plane)
    {
        var flexes = mFlexes.Where(a => plane.UIDs.Contains(a.UID)).ToArray();
        plane.Planes = new List<Pline>[flexes.Length];
        for (var j = 0; j < flexes.Length; j++)
        {
            var eflex = flexes[j];
            eflex.Windward = plane;

            var planes = new List<Pline>();
            var bound = new Bound2(eflex.BendRegions);
            var midPt = Geo.P2(bound.Midpoint.X, bound.Midpoint.Y);
            foreach (var pline in eflex.WindwardLines)
            {
                var newPline = new Pline { IsClosed = true };
                var dir = pline.P1.AngleTo(pline.P2);
                // The strip direction is turned a quarter turn from the line's direction. The sign
                // depends on whether the bend region's centre is left of the line, so with
                // counter-clockwise angles the strip lies on the side away from the region's
                // centre.
                dir += (midPt.LeftOf(pline.P1, pline.P2) ? -1 : 1) * Math.PI / 2;
                //draw the floor cutout pline
                newPline.Add(pline.P1).Add(pline.P2);
                //move from p2 and p1
                newPline.Add(pline.P2.RadialMove(OffsetDist, dir));
                //complete the rectangle
                newPline.Add(pline.P1.RadialMove(OffsetDist, dir));
                planes.Add(newPline);
            }

            plane.Planes[j] = planes;
        }
    }

    bool TryAddPlanes(IList<E3Plane> planes)
    {
        if (CanGroup(planes) == false)
        {
            return false;
        }

        mPlanes.Add(new DLDPlane { UIDs = planes.Select(a => a.UID).Sorted().ToArray() });
        return true;
    }

    /// <summary>
    /// An empty list cannot be grouped, and a single plane always can. Several planes can be
    /// grouped only if each plane's thickness vector, placed by mFoldPose, has a cosine of 1 (by
    /// EQ) with the first plane's vector, which means they point the same way.
    /// </summary>
    bool CanGroup(IList<E3Plane> planes)
    {
        if (planes.None())
        {
            return false;
        }

        if (planes.Skip(1).Any() == false)
        {
            return true;
        }

        var plane = planes.First();
        var vec = plane.ThickVector * mFoldPose[plane].Xfm;
        return planes.All(a => (a.ThickVector * mFoldPose[a].Xfm).CosineTo(vec).EQ(1.0));
    }

    void CreatePlaneContour(DLDPlane plane)
    {
        // A non-null Planes means the contours were built elsewhere, as with bump-step planes.
        // Those UIDs are not E3Plane UIDs, and GetPlaneContour would fail on them.
        if (plane.Planes != null)
        {
            return;
        }

        plane.Planes = GetPlaneContour(plane, Matrix3.Identity, true);
    }

    /// <summary>
    /// Maps each plane of the group into 2D through its own Xfm, its mPose placement and transform.
    /// When forOutput is set, it splits straight edges where flex lines begin or end along them. It
    /// returns one contour list per UID, in UID order.
    /// </summary>
    List<Pline>[] GetPlaneContour(DLDPlane plane, Matrix3 transform, bool forOutput = false)
    {
        var flexIndex = plane.UIDs.Length;
        var result = new List<Pline>[flexIndex];
        for (var i = 0; i < flexIndex; i++)
        {
            var plane3 = mModel.Entities.OfType<E3Plane>().First(a => a.UID == plane.UIDs[i]);
            // GetSegsAlongBendEdge passes a flex's inverse transform here, so the same contours
            // can be produced in that flex's local frame.
            var xfm = plane3.Xfm * mPose[plane3].XfmToMC * transform;

            //simplify contours only if contours are too many
            var simplify = plane3.Contours.Length > 20 && mSimplifyGraphics;

            // Outer contours are always kept. Inner ones that CanIgnoreForNC accepts are dropped
            // only when there are more than 20 contours and simplification is on. Slits are
            // removed, and forming or marking contours are always dropped.
            var selectedContours = plane3.Contours
                .Where(a => a.IsOuter || simplify == false ||
                            a.CanIgnoreForNC(mModel.Owner.Thickness) == false)
                .Select(a => a.Clone().RemoveSlits(1e-6))
                .Where(a => a.IsConForming == false && a.IsConMarking == false).ToArray();

            // The fixes are the leeward lines of flexes whose Leeward is this group and the
            // windward lines of flexes whose Windward is this group, matched by reference.
            var fixes = Enumerable.Empty<Pline>();
            if (forOutput)
            {
                fixes = mFlexes.Where(a => a.Leeward == plane)
                    .SelectMany(a => a.LeewardLines)
                    .Concat(mFlexes.Where(a => a.Windward == plane)
                        .SelectMany(a => a.WindwardLines));

                // GetLines has already mirrored the flex lines when FlipInX is set. Mirroring them
                // again undoes that, so they share the unmirrored frame of a and b, which are
                // mirrored only at the end of this method.
                if (FlipInX)
                {
                    fixes = fixes.Select(a => a.Clone().Xform(DLDUnfolder.FlipXfm));
                }
            }

            var resultPline = fixes.ToList();
            var lieOnPos = new List<double>();
            var plinesPostFirst = new List<Pline>();
            var sqr = mE * mE;
            foreach (var pline in selectedContours)
            {
                var p = new Pline();
                foreach (var seg in pline.Segs)
                {
                    var a = (seg.A * xfm).ToPoint2();
                    var b = (seg.B * xfm).ToPoint2();
                    if (seg.IsCurved)
                    {
                        // Arcs are added through their mapped midpoint and are never split.
                        p.Add(a, (seg.Midpoint * xfm).ToPoint2(), b);
                    }
                    else
                    {
                        p.Add(a);
                        lieOnPos.Clear();
                        //calculate the lie on position of all the fixes end points projected along a&b
                        foreach (var plineOverlap in resultPline)
                        {
                            var p1 = plineOverlap.P1;
                            var p2 = plineOverlap.P2;
                            // A fix is used only if both ends of this edge lie within mE of the
                            // fix's infinite line, which means the edge is collinear with it.
                            if (a.DistToLineSq(p1, p2) > sqr)
                            {
                                continue;
                            }

                            if (b.DistToLineSq(p1, p2) > sqr)
                            {
                                continue;
                            }

                            // The fix's ends are taken as parameters along a to b, and those
                            // strictly inside the edge are kept. For example, for an edge
                            // (0,0)-(10,0) and a fix (2,0)-(6,0), the parameters are 0.2 and 0.6,
                            // and vertices are inserted at (2,0) and (6,0).
                            var posP1 = p1.LieOn(a, b);
                            var posP2 = p2.LieOn(a, b);
                            BA.Sort(ref posP1, ref posP2);
                            var line1 = p1.DistTo(p2);
                            // This product uses the fix's own length, not the edge's length. The
                            // result must be above 1e-3 for a parameter to be kept.
                            var dist = line1 * (posP1 - 0);
                            if (posP1.Between(0, 1) && dist > 1e-3)
                            {
                                lieOnPos.Add(posP1);
                            }

                            dist = line1 * (1f - posP2);
                            if (posP2.Between(0, 1) && dist > 1e-3)
                            {
                                lieOnPos.Add(posP2);
                            }
                        }

                        if (lieOnPos.Count > 0)
                        {
                            lieOnPos.Sort();
                            // Sorting keeps the inserted vertices in order from a to b. Parameters
                            // equal to 0 or 1 would duplicate a or b and are skipped.
                            lieOnPos.Where(lie => !lie.EQ(0.0) && !lie.EQ(1.0))
                                .ForEach(lie => p.Add(Point2.Along(a, b, lie)));
                        }

                        p.Add(b);
                    }
                }

                //interpolate the plines falling between these and add them back
                p.IsClosed = pline.IsClosed;
                p.Cleanup(false, mE);
                // Contours are made counter-clockwise before the optional mirror.
                if (p.Winding == EWinding.CW)
                {
                    p.Reverse();
                }

                if (forOutput && FlipInX)
                {
                    p.Xform(FlipXfm);
                }

                plinesPostFirst.Add(p);
            }

            result[i] = plinesPostFirst;
        }

        return result;
    }

    /// <summary>
    /// Assigns every E3Plane to a group in mPlanes. done holds both flex and plane UIDs that have
    /// been handled. Bending operations come first: open flexes group their leeward planes or get a
    /// dummy plane, and planes next to the root that face the same way are grouped with it. Any
    /// plane still left over is then grouped with its sibling windward planes, or placed alone.
    /// </summary>
    void GatherPlanes()
    {
        var done = new HashSet<int>();
        var tech = mModel.Owner.BendTech;
        var root = mModel.Entities.OfType<E3Plane>().First(a => a.UID == 1);
        if (tech != null)
        {
            foreach (var ef in mModel.Entities.OfType<E3Flex>())
            {
                // Each flex is handled once. Later flexes can also be skipped because the grouping
                // below adds the operation's flex UIDs to done.
                if (done.Add(ef.UID) == false)
                {
                    continue;
                }

                var op = tech.Ops.FirstOrDefault(a => a.Flexes.Any(f => f.UID == ef.UID));
                if (op == null)
                {
                    continue;
                }

                // An operation with any flex that has no windward entity takes this path, and its
                // leeward planes that are not yet done are grouped.
                if (op.Flexes.Any(a => a.Windward.None()))
                {
                    var planes = GetPendingLeewardPlanes(done, op);
                    // If those leeward planes include the root along with others, the code looks
                    // through other operations. For each one, it takes the windward planes of the
                    // flexes whose leeward is a plane hanging off the root, and tries to group
                    // them with the root. The first success ends the search.
                    if (planes.Any(a => a.UID == 1) && planes.Count > 1)
                    {
                        foreach (var op1 in tech.Ops.Where(a => a.UID != op.UID))
                        {
                            var winPlanes = op1.Flexes.Where(a => a.Leeward.UID == 1)
                                .SelectMany(a => a.Windward);
                            var planes1 = op1.Flexes.Where(a => winPlanes.Any(b => a.Leeward.UID == b.UID))
                                .SelectMany(a => a.Windward).OfType<E3Plane>()
                                .Where(a => done.Contains(a.UID) == false)
                                .ToList();
                            if (planes1.Count > 0)
                            {
                                planes1.Add(root);
                                if (TryAddPlanes(planes1))
                                {
                                    done.AddRange(planes1.Select(a => a.UID));
                                    break;
                                }
                            }
                        }
                    }
                    else if (TryAddPlanes(planes))
                    {
                        done.AddRange(op.Flexes.Select(a => a.UID)
                            .Concat(planes.Select(a => a.UID)));
                    }

                    //if all the flexes are open, then we need to create a whole new group
                    if (op.Flexes.All(a => a.Windward == null || a.Windward.None()))
                    {
                        // If every flex of the operation is open, a dummy plane stands in for the
                        // missing windward side, and this flex needs no further work.
                        AddDummyPlane(op.Flexes);
                        continue;
                    }

                    // This follows the leeward chain from the first pending plane to the operation
                    // that bends it, grouping that operation's pending leeward planes each time.
                    // It stops when no operation is found, when all of that operation's flexes
                    // share one leeward, or when grouping fails.
                    while (planes.Count > 1)
                    {
                        var el = planes[0];
                        var tmpFlex = el.Leeward as E3Flex;
                        var nextOp = tech.Ops.FirstOrDefault(a => a.Flexes.Any(f => f.UID == tmpFlex?.UID));
                        // op keeps the last operation found, and the root check below uses that
                        // value.
                        op = nextOp ?? op;

                        if (nextOp == null || op.Flexes.All(a => a.Leeward == op.Flexes[0].Leeward))
                        {
                            break;
                        }

                        planes = GetPendingLeewardPlanes(done, op);

                        if (TryAddPlanes(planes) == false)
                        {
                            break;
                        }

                        done.AddRange(op.Flexes.Select(a => a.UID)
                            .Concat(planes.Select(a => a.UID)));
                    }
                }

                // When the operation bends off the root, the windward planes of root flexes that
                // are not yet done and face the same way as the root are grouped together with the
                // root. Only the first successful group is added.
                if (op.Flexes.Any(a => a.Leeward.UID == 1))
                {
                    var vec = root.ThickVector * mFoldPose[root].Xfm;
                    foreach (var flex1 in mModel.Entities.OfType<E3Flex>()
                                 .Where(a => a.Leeward.UID == 1))
                    {
                        var planes = flex1.Windward.OfType<E3Plane>()
                            .Where(a => done.Contains(a.UID) == false)
                            .Where(a => (a.ThickVector * mFoldPose[a].Xfm).CosineTo(vec).EQ(1.0))
                            .ToList();
                        if (planes.Count > 0)
                        {
                            planes.Add(root);
                            if (TryAddPlanes(planes))
                            {
                                done.AddRange(planes.Select(a => a.UID));
                                break;
                            }
                        }
                    }
                }
            }
        }


        foreach (var plane in mModel.Entities.OfType<E3Plane>())
        {
            var planes = new List<E3Plane>
            {
                plane
            };
            // Marking the plane done here comes before grouping, so that the single-plane fallback
            // below adds no second entry.
            if (done.Add(plane.UID) == false)
            {
                continue;
            }

            // A plane hanging from a flex is grouped with all of that flex's windward planes,
            // including itself, when they can be grouped.
            if (plane.Leeward is E3Flex flex)
            {
                planes = flex.Windward.OfType<E3Plane>().ToList();
            }

            if (TryAddPlanes(planes))
            {
                done.AddRange(planes.Select(a => a.UID));
            }
            else
            {
                mPlanes.Add(new DLDPlane { UIDs = new[] { plane.UID } });
                done.Add(plane.UID);
            }
        }
    }

    /// <summary>
    /// Returns the operation's leeward entities that are planes, not yet in added, and distinct by
    /// UID, in the order of the operation's flexes.
    /// </summary>
    internal static List<E3Plane> GetPendingLeewardPlanes(HashSet<int> added, BendOp op)
    {
        return op.Flexes.Select(a => a.Leeward).OfType<E3Plane>()
            .Where(a => added.Contains(a.UID) == false)
            .DistinctBy(a => a.UID)
            .ToList();
    }

    /// <summary>
    /// Builds one DLDFlex per ordinary flex that belongs to an operation. Bump bends go to
    /// GatherBumpFlexes. Both paths need mPlanes to be filled already.
    /// </summary>
    void GatherFlexes()
    {
        foreach (var ef in mModel.Entities.OfType<E3Flex>())
        {
            if (ef.Kind == E3Flex.EKind.BumpBend)
            {
                GatherBumpFlexes(ef);
                continue;
            }

            // xfm maps the flex's socket frame into flat model coordinates, and its inverse takes
            // plane contours into the socket frame, where GetBendRegions works. xfm2 uses the
            // operation's ZeroPoseSheet and only feeds the left-shift values.
            var xfm = Matrix3.To(ef.Socket) * mPose[ef].XfmToMC;
            var invXfm = xfm.GetInverse();
            var op = mModel.Owner.BendTech.Ops.FirstOrDefault(a =>
                a.Flexes.Select(b => b.UID).Contains(ef.UID));
            if (op == null)
            {
                continue;
            }

            var xfm2 = Matrix3.To(ef.Socket) * op.ZeroPoseSheet[ef].XfmToMC;

            double right = 0;
            double minXpos = Double.MaxValue;

            var leewardPlane =
                mPlanes.FirstOrDefault(a => a.UIDs.Contains(ef.Leeward.UID));
            var windwardPlane = GetWindwardPlane(leewardPlane!, ef, op);
            var flip = false;
            // When the windward side is the root group, the two sides are swapped so that the root
            // stays the leeward side, and flip records this.
            if (windwardPlane?.IsRootPlane == true)
            {
                flip = true;
                (leewardPlane, windwardPlane) = (windwardPlane, leewardPlane);
            }

            var bendRegions = new List<Pline>();
            var bendLines = new List<Pline>();
            var leewardLines = new List<Pline>();
            var windwardLines = new List<Pline>();
            var doneTrims = new List<Pline>();

            foreach (var trim in ef.OuterTrims)
            {
                // A trim whose bound lies inside the bound of an earlier trim is skipped.
                if (doneTrims.Any(a => a.Bound.Contains(trim.Bound)))
                {
                    continue;
                }

                // GetBendRegions is given the sides in their original orientation, undoing the
                // swap.
                var leeward = flip ? windwardPlane : leewardPlane;
                var windward = flip ? leewardPlane : windwardPlane;
                foreach (var rect in GetBendRegions(trim, leeward, windward, invXfm))
                {
                    var bnd = rect.Bound;

                    // The left shift kept is the one from the region with the smallest mapped X.
                    var r = GetLeftPosandOffset(trim.Bound, bnd, xfm2);
                    if (r.Item1 < minXpos)
                    {
                        minXpos = r.Item1;
                        right = r.Item2;
                    }

                    var re = GetLines(bnd, xfm);

                    bendRegions.Add(re.Item1);
                    bendLines.Add(re.Item4);
                    leewardLines.Add(re.Item2);
                    windwardLines.Add(re.Item3);
                }

                doneTrims.Add(trim);
            }

            // Actual lines are not set for ordinary flexes. Leeward is non-null only if the
            // leeward plane's UID was grouped in mPlanes.
            var flex = new DLDFlex
            {
                WindwardLines = windwardLines.ToArray(),
                LeewardLines = leewardLines.ToArray(),
                BendRegions = bendRegions.ToArray(),
                Flex = ef,
                BendLines = bendLines.ToArray(),
                Leeward = leewardPlane!,
                Windward = windwardPlane,
                LeftShiftInBendLine = Tuple.Create(minXpos, right)
            };

            if (flip)
            {
                (flex.LeewardLines, flex.WindwardLines) = (flex.WindwardLines, flex.LeewardLines);
                (flex.ActualLeewardLines, flex.ActualWindwardLines) =
                    (flex.ActualWindwardLines, flex.ActualLeewardLines);
                flex.BendLines = flex.BendLines.Select(a => a.Reverse()).ToArray();
                flex.Flip = true;
            }

            mFlexes.Add(flex);
        }
    }

    /// <summary>
    /// Uses DRange's * operator to combine two ranges. Callers drop empty results.
    /// </summary>
    internal static DRange IntersectRanges(DRange range, DRange range2) => range * range2;

    /// <summary>
    /// Finds bend strips in the trim's local frame. The trim must span y from 0 to its bound
    /// height. A strip is an x range where the trim's bottom edge overlaps a leeward plane edge at
    /// y=0 and its top edge overlaps a windward plane edge at that height. For example, floor
    /// [0,10] with leeward edge [2,12] gives [2,10], and ceiling [0,10] with windward edge [0,8]
    /// gives [0,8], so the strip is x 2..8.
    /// </summary>
    IEnumerable<Pline> GetBendRegions(Pline trim, DLDPlane leewardPlane,
        DLDPlane windwardPlane, Matrix3 xfm)
    {
        //2 step process to get the bend regions
        //1. Find the overlapping lengths of bottom line segments with that of the floor line(in y=0)
        //2. Find the overlapping lengths of bottom line segments with that of the curved line
        //Intersect the two ranges.

        var bnd = new Bound2(new[] { trim });
        var xrange = new DRange(bnd.XMin, bnd.XMax);

        var cloned = trim.Clone();
        if (cloned.Winding == EWinding.CW)
        {
            cloned.Reverse();
        }

        var floorRanges = cloned.Segs.Where(a => a.A.Y.EQ(0, DistEpsilon) && a.B.Y.EQ(0, DistEpsilon))
            .Select(a => new DRange(a.A.X, a.B.X)).ToList();

        var ceilRanges = cloned.Segs.Where(a => a.A.Y.EQ(bnd.Height, DistEpsilon) && a.B.Y.EQ(bnd.Height, DistEpsilon))
            .Select(a => new DRange(a.A.X, a.B.X)).ToList();

        List<DRange> leewardRanges;
        List<DRange> windwardRanges;
        // Without a plane on a side, the trim's own edge on that side stands in for it, so only
        // the trim limits that side.
        if (leewardPlane != null)
        {
            leewardRanges = GetSegsAlongBendEdge(leewardPlane, xfm, 0, xrange)
                .Select(a => new DRange(a.A.X, a.B.X)).ToList();
        }
        else
        {
            leewardRanges = floorRanges;
        }

        if (windwardPlane != null)
        {
            windwardRanges = GetSegsAlongBendEdge(windwardPlane, xfm, bnd.Height, xrange)
                .Select(a => new DRange(a.A.X, a.B.X)).ToList();
        }
        else
        {
            windwardRanges = ceilRanges;
        }

        var bottomRanges = floorRanges.SelectMany(a =>
                leewardRanges.Select(r => IntersectRanges(r, a)).Where(c => c.IsEmpty == false)).ToList();

        var topRanges = ceilRanges.SelectMany(a =>
                windwardRanges.Select(r => IntersectRanges(r, a)).Where(c => c.IsEmpty == false))
            .ToList();

        // Overlaps of 0.1 units or less are dropped. If nothing remains, the method throws.
        var checkedRanges = bottomRanges.SelectMany(a =>
                topRanges.Select(r => IntersectRanges(r, a)).Where(c => c.Length > 0.1)).ToList();

        if (checkedRanges.Count == 0)
        {
            throw new UnexpectedException("Bend region not overlapping");
        }

        return checkedRanges.Select(a => Pline.MakeRectangle(a.Min, 0, a.Max, bnd.Height));
    }

    /// <summary>
    /// Returns the straight edges of the plane's contours, mapped by xfm, that lie on the
    /// horizontal y=yPos within DistEpsilon and overlap bendRange in x.
    /// </summary>
    IEnumerable<Segment> GetSegsAlongBendEdge(DLDPlane plane, Matrix3 xfm, double yPos,
        DRange bendRange)
    {
        var pline = GetPlaneContour(plane, xfm).SelectMany(a => a).SelectMany(a => a.Segs)
            .Where(a => a.IsCurved == false).Where(a => a.A.Y.EQ(yPos, DistEpsilon) && a.B.Y.EQ(yPos, DistEpsilon))
            .Where(a => new DRange(a.A.X, a.B.X).Overlaps(bendRange));
        return pline;
    }

    /// <summary>
    /// Maps the left and right ends of the bend rectangle and of the trim at y=0 into model
    /// coordinates, and compares their X ranges. For example, a trim at X 100..150 and a bend at
    /// 105..140 give (105, 5), with the offset rounded to 3 decimals.
    /// </summary>
    static Tuple<double, double> GetLeftPosandOffset(Bound2 trimCurve, Bound2 modifiedTrimCurve,
        Matrix3 mcXfm)
    {
        Point3 temp;
        temp = new Point2(modifiedTrimCurve.XMin, 0) * mcXfm;
        var first1 = new Point3(temp.X, temp.Y, temp.Z);
        temp = new Point2(modifiedTrimCurve.XMax, 0) * mcXfm;
        var first2 = new Point3(temp.X, temp.Y, temp.Z);
        var rangeBend = new DRange(first1.X, first2.X);

        temp = new Point2(trimCurve.XMin, 0) * mcXfm;
        var first4 = new Point3(temp.X, temp.Y, temp.Z);
        temp = new Point2(trimCurve.XMax, 0) * mcXfm;
        var first5 = new Point3(temp.X, temp.Y, temp.Z);
        var rangeEx = new DRange(first4.X, first5.X);
        return Tuple.Create((double)rangeBend.Min, ((rangeBend.Min - rangeEx.Min).Round(3)));
    }

    /// <summary>
    /// Returns (region rectangle, bottom line, top line, middle line), which callers use as the
    /// bend region, leeward line, windward line and bend line. In the local frame the bottom and
    /// middle lines run right to left, and the top line runs left to right.
    /// </summary>
    Tuple<Pline, Pline, Pline, Pline> GetLines(Bound2 b, Matrix3 xfm)
    {
        var yMid = (b.YMin + b.YMax) / 2.0f;
        var midLine = MakeLine(Geo.P2(b.XMax, yMid), Geo.P2(b.XMin, yMid), xfm);
        var bottomLine = MakeLine(Geo.P2(b.XMax, b.YMin), Geo.P2(b.XMin, b.YMin), xfm);
        var topLine = MakeLine(Geo.P2(b.XMin, b.YMax), Geo.P2(b.XMax, b.YMax), xfm);
        var rect = MakeRectangle(b, xfm);

        // If the transform turns the rectangle clockwise, the lines are reversed too, so that
        // their direction stays consistent with the rectangle.
        if (rect.Winding == EWinding.CW)
        {
            bottomLine.Reverse();
            topLine.Reverse();
            midLine.Reverse();
        }

        // The mirror is applied to all four shapes, but only the lines are reversed afterwards.
        if (FlipInX)
        {
            bottomLine.Xform(FlipXfm);
            topLine.Xform(FlipXfm);
            rect.Xform(FlipXfm);
            midLine.Xform(FlipXfm);

            bottomLine.Reverse();
            topLine.Reverse();
            midLine.Reverse();
        }

        return Tuple.Create(rect, bottomLine, topLine, midLine);
    }

    /// <summary>
    /// Splits a bump bend into BumpSteps planes and BumpSteps+1 flexes. Step 0 runs from the real
    /// leeward plane to bump plane 0, and step i from bump plane i-1 to bump plane i. The last step
    /// runs to the real windward plane. For example, with 2 steps and flex 7, the steps are L→7000,
    /// 7000→7001 and 7001→W.
    /// </summary>
    void GatherBumpFlexes(E3Flex ef)
    {
        var xfm = Matrix3.To(ef.Socket) * mPose[ef].XfmToMC;
        var invXfm = xfm.GetInverse();

        // Unlike GatherFlexes, this uses First, so a bump flex outside every operation throws. op1
        // below is found with the same test, so both refer to the same operation.
        var op = mModel.Owner.BendTech.Ops.First(a =>
            a.Flexes.Select(b => b.UID).Contains(ef.UID));

        var xfm2 = Matrix3.To(ef.Socket) * op.ZeroPoseSheet[ef].XfmToMC;

        double right = 0;
        double minXpos = Double.MaxValue;

        var leewardPlane =
            mPlanes.FirstOrDefault(a => a.UIDs.Contains(ef.Leeward.UID));

        var windwardPlane = GetWindwardPlane(leewardPlane, ef, op);
        var tech = mModel.Owner.BendTech;

        var op1 = tech.Ops.First(a => a.Flexes.Any(f => f.UID == ef.UID));

        //add planes as per the steps
        var bumpPlanes = new List<DLDPlane>();

        // All trims are used here, with no skipping of contained trims. size counts every region
        // across all trims, and each bump plane and flex array has one slot per region, indexed by
        // index.
        var regionRectangles = ef.OuterTrims.Select(a => GetBendRegions(a, leewardPlane, windwardPlane, invXfm).ToArray()).
            ToList();

        var size = regionRectangles.Sum(a => a.Length);

        for (int i = 0; i < op1.BumpSteps; i++)
        {
            var plane = new DLDPlane
            {
                UIDs = new[] { DLDUnfolder.GetBumpID(ef.UID, i) },
                Planes = new List<Pline>[size]
            };

            mPlanes.Add(plane);
            bumpPlanes.Add(plane);
        }

        var tflexes = new List<DLDFlex>();

        //add flexes as per steps
        for (var i = 0; i <= op1.BumpSteps; i++)
        {
            var flex = new DLDFlex
            {
                Step = i,
                Flex = ef,
                BendLines = new Pline[size],
                BendRegions = new Pline[size],
                LeewardLines = new Pline[size],
                WindwardLines = new Pline[size],
                ActualLeewardLines = new Pline[size],
                ActualWindwardLines = new Pline[size],
                Leeward = i == 0
                    ? leewardPlane
                    : mPlanes.FirstOrDefault(a =>
                        a.UIDs.Contains(DLDUnfolder.GetBumpID(ef.UID, i - 1))),
                Windward = i == op1.BumpSteps
                    ? windwardPlane
                    : mPlanes.FirstOrDefault(a =>
                        a.UIDs.Contains(DLDUnfolder.GetBumpID(ef.UID, i)))
            };
            mFlexes.Add(flex);
            tflexes.Add(flex);
        }

        //handle the flexes

        var index = 0;

        for (int j = 0; j < regionRectangles.Count; j++)
        {
            var trim = ef.OuterTrims[j];
            var regionRectangle = regionRectangles[j];

            for (int i1 = 0; i1 < regionRectangle.Length; i1++)
            {
                var rect = regionRectangle[i1];
                var bnd = rect.Bound;
                var r = GetLeftPosandOffset(trim.Bound, bnd, xfm2);
                if (r.Item1 < minXpos)
                {
                    minXpos = r.Item1;
                    right = r.Item2;
                }

                //now add sub planes in the rect as per bumping steps
                var xMin = bnd.XMin;
                var xMax = bnd.XMax;

                // With L = lineLength and H = boundHeight, each region of height n·H is split into
                // L-high strips centred on both of its borders, 2L-high strips between steps, and
                // planes filling the rest. For example, with n=2 the flex strips span [-L/2, L/2],
                // [H-L, H+L] and [2H-L/2, 2H+L/2], and the planes span [L/2, H-L] and [H+L,
                // 2H-L/2].
                var bendRadius = ef.Spine.Angle / op.BumpSteps;
                //-The fold line curvature length is half the karaft factor * bend Radius (2D)

                var lineLength = bendRadius / 2 * ef.KFactor * (op1.UsedPunch?.Radius ?? 1);
                var boundBubbleEdge = lineLength * 2;
                var boundHeight = bnd.Height / op.BumpSteps;
                var boundMidVeryEdge = boundHeight - lineLength / 2 - boundBubbleEdge / 2;
                var boundMidEdge = boundHeight - boundBubbleEdge;

                var yPos = -lineLength / 2;

                for (var i = 0; i < op1.BumpSteps; i++)
                {
                    var plane = bumpPlanes[i];
                    // Each step advances past the preceding flex strip: L/2 of it beyond y=0 for
                    // the first plane, and the full 2L for the others. The first and last planes
                    // are L/2 shorter because only half of their outer flex strip lies inside the
                    // region.
                    yPos += i == 0 ? lineLength : boundBubbleEdge;
                    var curHeight = (i == 0 || i == op1.BumpSteps - 1) ? boundMidVeryEdge : boundMidEdge;
                    var rectangle = new Bound2(xMin, yPos, xMax, yPos + curHeight);
                    yPos += curHeight;
                    var finalPline = MakeRectangle(rectangle, xfm);
                    if (FlipInX)
                    {
                        finalPline.Xform(FlipXfm);
                    }

                    if (finalPline.Winding != EWinding.CCW)
                    {
                        finalPline.Reverse();
                    }

                    plane.Planes[index] = new List<Pline> { finalPline };
                }

                yPos = -lineLength / 2;
                for (var i = 0; i <= op1.BumpSteps; i++)
                {
                    var curHeight = (i == 0 || i == op1.BumpSteps) ? lineLength : boundBubbleEdge;
                    var rectangle = new Bound2(xMin, yPos, xMax, yPos + curHeight);
                    var flex = tflexes[i];
                    // Step 0 records the full region's bottom edge, and the last step records its
                    // top edge. CreateCutoutForRadiusBend looks for these edges in the real
                    // planes' contours and moves them to the strip edges at y = -L/2 and y = n·H +
                    // L/2.
                    if (i == 0)
                    {
                        flex.ActualLeewardLines[index] = GetLines(bnd, xfm).Item2;
                    }
                    else if (i == op1.BumpSteps)
                    {
                        flex.ActualWindwardLines[index] = GetLines(bnd, xfm).Item3;
                    }

                    var re = GetLines(rectangle, xfm);
                    flex.BendLines[index] = re.Item4;
                    flex.BendRegions[index] = re.Item1;
                    flex.WindwardLines[index] = re.Item3;
                    flex.LeewardLines[index] = re.Item2;
                    // This is assigned once per region, so after the last region every step flex
                    // holds the overall minimum.
                    flex.LeftShiftInBendLine = Tuple.Create(minXpos, right);

                    yPos += curHeight + ((i == 0 || i == op1.BumpSteps - 1) ? boundMidVeryEdge: boundMidEdge);
                }

                index++;
            }
        }

        //if it is the flipped flex then switch the leeward and the windward, and reverse the bend
        //lines so that their direction follows the new leeward side
        if (windwardPlane?.IsRootPlane ?? false)
        {
            // The bump planes keep their numbering. Only each step's sides and lines are swapped,
            // as in GatherFlexes.
            foreach (var flex in tflexes)
            {
                (flex.Leeward, flex.Windward) = (flex.Windward, flex.Leeward);
                (flex.LeewardLines, flex.WindwardLines) = (flex.WindwardLines, flex.LeewardLines);
                (flex.ActualLeewardLines, flex.ActualWindwardLines) =
                    (flex.ActualWindwardLines, flex.ActualLeewardLines);
                flex.BendLines = flex.BendLines.Select(a => a.Reverse()).ToArray();
                flex.Flip = true;
            }
        }
    }

    /// <summary>
    /// Corners are added left-bottom, right-bottom, right-top, left-top, which is counter-clockwise
    /// before xfm is applied.
    /// </summary>
    static Pline MakeRectangle(Bound2 bnd, Matrix3 xfm)
    {
        var rect = new Pline { IsClosed = true };
        var left = bnd.XMin;
        var right = bnd.XMax;

        var bottom = bnd.YMin;
        var top = bnd.YMax;

        rect.Add((Geo.P2(left, bottom) * xfm).ToPoint2())
            .Add((Geo.P2(right, bottom) * xfm).ToPoint2());
        rect.Add((Geo.P2(right, top) * xfm).ToPoint2()).Add((Geo.P2(left, top) * xfm).ToPoint2());
        return rect;
    }

    static Pline MakeLine(Point2 p1, Point2 p2, Matrix3 xfm)
    {
        var line = new Pline();

        line.Add((p1 * xfm).ToPoint2()).Add((p2 * xfm).ToPoint2());
        return line;
    }

    /// <summary>
    /// When the model's base plane is flipped, output geometry is mirrored with FlipXfm.
    /// </summary>
    bool FlipInX => mModel.Baseplane.IsFlipped;
    static Matrix2 FlipXfm => Matrix2.HMirror;

}
