/*
 * Turns a bend plan into DLD XML fragments. GetNCGraphics unfolds the model and writes a
 * WorkpieceMap of static plane components and deformable bend components. While doing so it fills
 * three dictionaries keyed by bend id: flex groups, leftmost shift positions, and left/right
 * static plane names. AddDeformation, GetLeftPosition and GetLeewardName read those dictionaries
 * per operation, so GetNCGraphics must run first. The last two index the dictionaries directly and
 * throw KeyNotFoundException for an id that was never stored. GetBumpNodes and the Is* properties
 * read the plan only.
 */
namespace Flux.API
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;
    using Flux;

    internal class DLDWriter
    {
        /// <summary>
        /// Filled by GetNCGraphics only for groups of more than one flex; maps the next op's bend
        /// id to the DC ids of every group it closes, so AddDeformation writes one Deformation per
        /// listed id instead of per flex.
        /// </summary>
        private Dictionary<int, List<int>>? mFlexMap;
        /// <summary>
        /// True only when the part is extruded and every E3Plane has exactly one contour and that
        /// contour is recognised as a rectangle; a plane with a hole (two contours) makes it false.
        /// </summary>
        public bool Is2DDrawing =>  IsExtruded && !mTech.Model.Entities.OfType<Flux.E3Plane>().Any(a => a.Contours.Length > 1 || !(new ShapeRecognizer(a.Contours[0]).IsRectangle));
        public DLDWriter(BendTech tech)
        {
            mTech = tech.Q;
            mAPITech = tech;
        }
        /// <summary>
        /// Bend id to (left static name, right static name, deforming flex), written in
        /// GetNCGraphics; GetLeewardName uses the flex's Flip together with the op's IsFlipped to
        /// choose between the two names.
        /// </summary>
        private readonly Dictionary<int, (string, string, Flux.DLDUnfolder.DLDFlex)> mStaticName = new Dictionary<int, (string, string, Flux.DLDUnfolder.DLDFlex)>();

        /// <summary>
        /// Every op must bend a single flex or be a Z-bend, and the first flex of each op must have
        /// exactly one windward plane.
        /// </summary>
        public bool IsExtruded => mTech.Model.IsExtrudedB && mTech.Ops.All(a => (a.IsZBend || a.Flexes.Length == 1) && a.Flexes[0].Windward.Count() == 1);
        public void AddDeformation(Hex.XDoc doc, BendOp op)
        {
            // The prebend flag picks the Def01DC or Def00DC name prefix, matching the names
            // GetNCGraphics gives deformations of prebent bends.
            var hasprebend = op.Q.Prebend is not null;
            // A mapped op writes the grouped DC ids that GetNCGraphics recorded for it and skips
            // the per-flex loop below.
            if (mFlexMap is not null && mFlexMap.TryGetValue(op.Q.UID, out var ids))
            {
                ids.ForEach(uid => PushPop(doc, "Deformation", DLDExporter.EUnit.Text, GetFlexName(hasprebend, uid)));
                return;
            }
            foreach (var (uid, flex) in op.Q.Flexes.Select(a => (a.UID, a)))
            {
                var id = uid;
                if (op.IsBumping)
                {
                    // A flipped op counts bump steps from the other end, e.g. BumpSteps 5 and
                    // BumpIndex 1 give index 4, so the id names the same physical strip as in the
                    // unflipped order.
                    var bpidx = op.IsFlipped ? op.Q.BumpSteps - op.BumpIndex : op.BumpIndex;
                    id = Flux.DLDUnfolder.GetBumpID(flex.UID, bpidx);
                }
                PushPop(doc, "Deformation", DLDExporter.EUnit.Text, GetFlexName(hasprebend, id));
            }
        }
        /// <summary>
        /// Uses the same filter as GetBumpNodes, so it is true exactly when that method returns a
        /// non-empty list.
        /// </summary>
        public bool HasBumpNodes => mTech.Ops.Any(a => a.IsBumping && a.Flexes.Length is 1);
        public List<XElement> GetBumpNodes()
        {
            var ret = new List<XElement>();
            // Only bumping ops with one flex get a node; other bumping ops produce nothing here.
            var bumps = mTech.Ops.Where(a => a.IsBumping && a.Flexes.Length is 1);
            foreach (var op in bumps)
            {
                var ou = new DLDExporter();
                ou.Push("Bumping");
                var angle1 = op.IntAngle;
                if (op.Flexes.First().IsMountain)
                {
                    // Mountain flexes report the supplementary angle, e.g. an internal angle of
                    // 60° is written as 120°.
                    angle1 = Math.PI - angle1;
                }
                ou.AddNode("BumpingAngle", DLDExporter.EUnit.Degrees, angle1.R2D().ToS());
                ou.AddNode("BumpingInnerRadius", DLDExporter.EUnit.MilliMeter, (op.Radius).ToS());
                ou.AddNode("BumpingEqualSizedSegments", DLDExporter.EUnit.Boolean, "Enabled");
                ou.AddNode("BumpingAngleDefinition", DLDExporter.EUnit.Boolean, "Default");
                foreach (var flex in op.Flexes)
                {
                    // For n bump steps there are n static strips (SC ids 0..n-1) and n+1
                    // deformable strips (DC ids 0..n), e.g. 3 steps give three SC names and four
                    // DC names.
                    for (var idx = 0; idx < op.BumpSteps; idx++)
                    {
                        ou.AddNode("StaticComponentName", DLDExporter.EUnit.Text, string.Format("SC{0}", Flux.DLDUnfolder.GetBumpID(flex.UID, idx)));
                    }
                    for (var idx = 0; idx <= op.BumpSteps; idx++)
                    {
                        ou.AddNode("VDeformableComponentName", DLDExporter.EUnit.Text, $"DC{Flux.DLDUnfolder.GetBumpID(flex.UID, idx)}");
                    }
                }
                ou.Pop();
                ret.Add(ou.Root);
            }
            return ret;
        }
        public XElement GetNCGraphics()
        {
            // Tolerance handed to the unfolder; the last argument controls whether holes are
            // dropped from the picture.
            const double EPS = 1.0 / 100.0;
            var dur = new Flux.DLDUnfolder(mTech.Model, EPS, mTech.Settings.Outputs.BendNCPictureNoHoles);

            dur.Process();
            var ou = new DLDExporter();
            ou.Push("WorkpieceMap");
            ou.Push("MainPlaneName");
            ou.Set(DLDExporter.EUnit.Text, "MainPlane");
            ou.Pop();
            foreach (var plane in dur.Planes)
            {
                // The plane holding the model's base plane is always called MainPlane, which
                // matches the MainPlaneName node written just above.
                var name = GetPlaneName(plane);
                ou.Push("StaticComponent");
                ou.AddNode("WorkpieceComponentName", DLDExporter.EUnit.Text, name);
                // Each entry is an outline array whose first element is the hull and whose
                // remaining elements are holes.
                foreach (var pk in plane.Planes)
                {
                    ou.Push("StaticComponentPart");
                    ou.AddNode("StaticComponentHull", DLDExporter.EUnit.Outline, DLDExporter.GetOutline(pk[0]));
                    ou.AddNode("StaticComponentHoles", DLDExporter.EUnit.Outlines, DLDExporter.GetOutlines(pk.Skip(1).ToArray(), 4));
                    ou.Pop();
                }
                ou.Pop();
            }
            // Groups unfolded flexes that must be written as one deformable component; done holds
            // FlexKey values so a flex, or a bump step of it, joins at most one group.
            List<List<Flux.DLDUnfolder.DLDFlex>> sidx = new List<List<Flux.DLDUnfolder.DLDFlex>>();
            HashSet<long> done = new HashSet<long>();
            foreach (var flex in dur.Flexes)
            {
                if (done.Add(FlexKey(flex.UID, flex.Step)))
                {
                    List<Flux.DLDUnfolder.DLDFlex> fs = new List<Flux.DLDUnfolder.DLDFlex>();
                    var op = mTech.Ops.First(a => a.Flexes.Any(f => f.UID == flex.UID));
                    // When every flex of the owning op has a windward plane, the op's flexes form
                    // one group only if there are at least two and all share the same leeward and
                    // the same windward plane names.
                    if (!op.Flexes.Any(a => !a.Windward.Any()))
                    {
                        var dflexes = op.Flexes.Select(a => dur.Flexes.First(f => f.UID == a.UID)).ToArray();
                        if (dflexes.Length > 1 && dflexes.All(a => a.Leeward.Name == dflexes[0].Leeward.Name) && dflexes.All(a => a.Windward.Name == dflexes[0].Windward.Name))
                        {
                            dflexes.Where(a => done.Add(FlexKey(a.UID, a.Step))).ForEach(a => fs.Add(a));
                        }
                    }
                    else
                    {
                        // Otherwise a bumping op joins other flexes that have the same leeward and
                        // windward names, while a non-bumping op joins its other flexes that share
                        // this flex's leeward name.
                        if (op.IsBumping)
                        {
                            var oth = dur.Flexes.Where(a => a.UID != flex.UID && !done.Contains(a.UID)).Where(a => a.Leeward.Name == flex.Leeward.Name && a.Windward.Name == flex.Windward.Name).ToList();
                            if (oth.Any())
                            {
                                done.AddRange(oth.Select(a => FlexKey(a.UID, a.Step)));
                                fs.AddRange(oth);
                            }
                        }
                        else
                        {
                            var vflexes = op.Flexes.Where(a => !(a.UID == flex.UID)).Select(a => dur.Flexes.First(f => f.UID == a.UID));
                            var mapping = vflexes.GroupBy(a => a.Leeward.Name);
                            foreach (var maping in mapping)
                            {
                                if (flex.Leeward.Name != maping.Key)
                                {
                                    continue;
                                }
                                done.AddRange(maping.Select(a => FlexKey(a.UID, a.Step)));
                                fs.AddRange(maping);
                            }
                        }
                    }
                    // The flex that opened the group is always added last, so first below is a
                    // partner flex whenever the group has more than one member.
                    fs.Add(flex);
                    sidx.Add(fs);
                }
            }
            // Ops outside the API op list whose sequence number is above the first listed op's are
            // treated as not yet bent and get flat 180° angles below.
            var lseqno = mAPITech.Ops.First().Q.SeqNo;
            var doneOps = mAPITech.Ops.Select(a => a.Q).ToList();
            foreach (var flexes in sidx)
            {
                var first = flexes.First();
                // The lowest UID in the group decides which ops are found; mainOp is the first op
                // bending it and nextOp the last, which differ for a flex bent more than once,
                // such as a prebend and its final bend.
                var flex = flexes.OrderBy(a => a.UID).First().Flex;
                var mainOp = mTech.Ops.First(a => a.Flexes.Any(f => f.UID == flex.UID));
                var nextOp = mTech.Ops.Last(a => a.Flexes.Any(f => f.UID == flex.UID));
                var isHemPre = mainOp.IsHemPrebend || mainOp.IsPrebend;
                var isHem = mainOp.IsHemPrebend;
                var nextIntAngle = nextOp.IntAngle;
                var nextLocAngle = Math.PI - nextOp.StartTurnAngle;
                var mainIntAngle = mainOp.IntAngle;
                var mainLocAngle = Math.PI - mainOp.StartTurnAngle;

                if (nextOp.IsBumping is true)
                {
                    // Each bump step bends the spine angle divided by the step count, and the two
                    // end steps bend half of that. For example, a 90° spine in 3 steps gives 30°
                    // per step and 15° at steps 0 and 3, so the internal angles are 165° at the
                    // ends and 150° between.
                    var bangle = flex.Spine.Angle / nextOp.BumpSteps;
                    var cangle = first.Step == 0 || first.Step == nextOp.BumpSteps ? bangle / 2 : bangle;
                    nextIntAngle = mainIntAngle = Math.PI - cangle;
                }

                if (flex.IsMountain)
                {
                    // Mountain bends mirror the internal angle about 360° and measure the starting
                    // angle from the other side, e.g. 150° becomes 210°.
                    nextIntAngle = Math.PI * 2 - nextIntAngle;
                    nextLocAngle = Math.PI + nextOp.StartTurnAngle;
                    mainIntAngle = Math.PI * 2 - mainIntAngle;
                    mainLocAngle = Math.PI + mainOp.StartTurnAngle;
                }

                if (!doneOps.Contains(nextOp) && nextOp.SeqNo > lseqno)
                {
                    nextIntAngle = nextLocAngle = Math.PI;
                }
                if (!doneOps.Contains(mainOp) && mainOp.SeqNo > lseqno)
                {
                    mainIntAngle = mainLocAngle = Math.PI;
                }
                var orig = flex.UID;
                var main = mainOp.UID;
                var next = nextOp.UID;

                // Bump strips get their own ids. The final step keeps the plain op UID for main
                // and next, which lines up with GetBendId keeping the plain UID at the last step.
                if (nextOp.IsBumping)
                {
                    orig = Flux.DLDUnfolder.GetBumpID(flex.UID, first.Step);
                    if (first.Step != nextOp.BumpSteps)
                    {
                        next = Flux.DLDUnfolder.GetBumpID(nextOp.UID, first.Step);
                    }
                }
                if (mainOp.IsBumping)
                {
                    if (first.Step != mainOp.BumpSteps)
                    {
                        main = Flux.DLDUnfolder.GetBumpID(mainOp.UID, first.Step);
                    }
                }
                var pid = $"DC{orig}";
                // Only multi-flex groups are mapped; single flexes fall back to AddDeformation's
                // per-flex naming.
                if (flexes.Count > 1)
                {
                    mFlexMap ??= new Dictionary<int, List<int>>();
                    if (!mFlexMap.ContainsKey(next))
                    {
                        mFlexMap[next] = new List<int>();
                    }
                    mFlexMap[next].Add(orig);
                }
                // The group's minimum shift pair is stored for both bend ids, and
                // SetLeftShiftBendPos keeps whichever call brings the smallest first value.
                var main_shift = flexes.Min(a => a.LeftShiftInBendLine);
                SetLeftShiftBendPos(next, main_shift.Item1, main_shift.Item2);
                SetLeftShiftBendPos(main, main_shift.Item1, main_shift.Item2);
                var hemorv = isHem ? "Hem" : "V";
                ou.Push($"{hemorv}DeformableComponent");
                // The transform moves the midpoint of the first bend line to the origin and
                // rotates it by an angle derived from that line, so that bend lies along a fixed
                // axis. The extra translation by the rotated regions' minimum corner puts the
                // component's bounding box at the origin.
                var curv = first.BendLines.First();
                var cura = -curv.P2.AngleTo(curv.P1) + Math.PI / 2 + Math.PI;
                var midp = curv.P1.Midpoint(curv.P2);
                var xfm = Flux.Matrix2.Translation(-midp.X, -midp.Y) * Flux.Matrix2.Rotation(cura);
                // Regions are cloned before transforming only to measure the bound; the lines and
                // regions written below are transformed by the full xfm inside the lambdas.
                var bnd = new Flux.Bound2((flexes.SelectMany(a => a.BendRegions)).Select(a => a.Clone().Xform(xfm)));
                xfm *= Flux.Matrix2.Translation(-bnd.XMin, -bnd.YMin);
                ou.AddNode("WorkpieceComponentName", DLDExporter.EUnit.Text, pid);
                ou.AddNode($"{hemorv}DeformableComponentBendLine", DLDExporter.EUnit.Outlines, DLDExporter.GetLines((flexes.SelectMany(a => a.BendLines)).Select(a =>
                {
                    a.Xform(xfm);
                    // Lines are reversed so each points in a non-negative direction, then sorted
                    // by the start point's Y coordinate.
                    if (a.P1.AngleTo(a.P2) < 0)
                    {
                        a.Reverse();
                    }
                    return a;
                }).OrderBy(a => a.P1.Y).ToArray(), 4));
                var ec = nextOp.Radius;
                if (nextOp.IsBumping)
                {
                    // Bumping bends report the punch radius, or 1 when no punch is set, instead of
                    // the op radius.
                    ec = nextOp.UsedPunch?.Radius ?? 1;
                }
                ou.AddNode(isHem is true ? "PreBendAngle" : $"{hemorv}DeformableComponentAngle", DLDExporter.EUnit.Degrees, mainIntAngle.R2D().ToS(3));
                ou.AddNode("PreferredInnerRadius", DLDExporter.EUnit.MilliMeter, ec.ToS());
                ou.AddNode("ActualInnerRadius", DLDExporter.EUnit.MilliMeter, ec.ToS());
                if (isHem is true)
                {
                    // The hem opening is written as twice the inner radius.
                    ou.AddNode("HemOpening", DLDExporter.EUnit.MilliMeter, (ec * 2).ToS());
                }
                ou.AddNode($"{hemorv}DeformableComponentHulls", DLDExporter.EUnit.Outlines, DLDExporter.GetOutlines((flexes.SelectMany(a => a.BendRegions)).Select(a =>
                {
                    a.Xform(xfm);
                    // Each hull is made counter-clockwise and rolled to start at the segment whose
                    // start point is the bound's minimum corner (tolerance 0.001), then hulls are
                    // sorted by their lowest Y.
                    if (a.Winding != Flux.EWinding.CCW)
                    {
                        a.Reverse();
                    }
                    var start = 0;
                    for (var idx = 0; idx < a.Count; idx++)
                    {
                        var seg = a[idx];
                        if (seg.A.X.EQ(a.Bound.XMin, 0.001) && seg.A.Y.EQ(a.Bound.YMin, 0.001))
                        {
                            start = idx;
                            break;
                        }
                    }
                    a.Roll(start);
                    return a;
                }).OrderBy(a => a.Bound.YMin).ToArray(), 4));

                ou.Push("LeftStaticComponent");
                var name = GetPlaneName(first.Leeward);
                ou.AddNode("StaticComponentName", DLDExporter.EUnit.Text, name);
                foreach (var line in (flexes.SelectMany(a => a.LeewardLines)))
                {
                    ou.AddNode("SideReference", DLDExporter.EUnit.Line, DLDExporter.GetLine(line.P1, line.P2));
                }
                ou.Pop();
                ou.Push("RightStaticComponent");
                // The right side takes the windward plane of the first flex in the group that has
                // one.
                var xname = GetPlaneName((flexes.First(a => !(a.Windward is null))).Windward);
                ou.AddNode("StaticComponentName", DLDExporter.EUnit.Text, xname);
                if (isHemPre is true)
                {
                    // Hems and prebends also store names under the main op id, so the prebend
                    // operation can look them up.
                    mStaticName[main] = (name, xname, first);
                }
                // For a Z-bend whose id already has names, one side is kept from the earlier flex:
                // if the op's other flex lies windward of this flex's leeward plane, the old left
                // name and new right name are kept, otherwise the new left name and old right
                // name.
                if (nextOp.IsZBend && mStaticName.TryGetValue(next, out var pr))
                {
                    var otherFlex = nextOp.Flexes.First(a => !(a.UID == flex.UID));
                    mStaticName[next] = (otherFlex.Windward.Any(a => a.UID == flex.Leeward.UID)) ? (pr.Item1, xname, first) : (name, pr.Item2, first);
                }
                else
                {
                    mStaticName[next] = (name, xname, first);
                }
                foreach (var line in (flexes.SelectMany(a => a.WindwardLines)))
                {
                    ou.AddNode("SideReference", DLDExporter.EUnit.Line, DLDExporter.GetLine(line.P1, line.P2));
                }
                ou.Pop();
                var nangle = nextOp.IntAngle;
                var mangle = mainOp.IntAngle;
                if (nextOp.IsBumping)
                {
                    var vv = flex.Spine.Angle / nextOp.BumpSteps;
                    var cc = first.Step == 0 || first.Step == nextOp.BumpSteps ? vv / 2 : vv;
                    // Recomputes the per-step bump angle with the same end-step halving as above,
                    // but without the mountain or unbent adjustments.
                    mangle = nangle = Math.PI - cc;
                }
                // Bend allowance is (K - 0.5) · thickness · (180° - angle), using the main angle
                // for hems and the next angle otherwise. For example, K 0.33, thickness 2 and a
                // 90° bend give -0.17 · 2 · π/2 ≈ -0.534.
                var bendAllowance = (flex.KFactor - 0.5) * mTech.Thickness * (Math.PI - (isHem ? mangle : nangle));

                // Prebent flexes first get a V deformation from the starting angle to the main
                // op's internal angle, named without the hem prefix.
                if (isHemPre)
                {
                    ou.Push("VBendDeformation");
                    var dname = GetFlexName(false, orig);
                    ou.AddNode("DeformationName", DLDExporter.EUnit.Text, dname);
                    ou.AddNode("AngleAfter", DLDExporter.EUnit.Degrees, mainIntAngle.R2D().ToS(4));
                    ou.AddNode("AngleBefore", DLDExporter.EUnit.Degrees, mainLocAngle.R2D().ToS(4));
                    ou.AddNode("BendAllowance", DLDExporter.EUnit.MilliMeter, bendAllowance.ToS(4));
                    ou.Pop();
                }
                // The second deformation is left out when a prebent flex's final op is skipped.
                if (!(isHemPre && nextOp.IsSkipped))
                {
                    if (isHem)
                    {
                        ou.Push("HemBendDeformation");
                        var dname = GetFlexName(true, orig);
                        ou.AddNode("DeformationName", DLDExporter.EUnit.Text, dname);
                        ou.AddNode("AngleAfter", DLDExporter.EUnit.Degrees, "0");
                        ou.AddNode("AngleBefore", DLDExporter.EUnit.Degrees, mainOp.IntAngle.R2D().ToS(4));
                        // The hem deformation takes the allowance of a full 180° fold minus what
                        // the prebend already used, so the two allowances add up to (K - 0.5) ·
                        // thickness · π.
                        bendAllowance = (flex.KFactor - 0.5) * mTech.Thickness * Math.PI - bendAllowance;
                        ou.AddNode("BendAllowance", DLDExporter.EUnit.MilliMeter, bendAllowance.ToS(4));
                        ou.Pop();
                    }
                    else
                    {
                        ou.Push("VBendDeformation");
                        var dname = GetFlexName(isHemPre, orig);
                        ou.AddNode("DeformationName", DLDExporter.EUnit.Text, dname);
                        ou.AddNode("AngleAfter", DLDExporter.EUnit.Degrees, nextIntAngle.R2D().ToS(4));
                        ou.AddNode("AngleBefore", DLDExporter.EUnit.Degrees, nextLocAngle.R2D().ToS(4));
                        ou.AddNode("BendAllowance", DLDExporter.EUnit.MilliMeter, bendAllowance.ToS(4));
                        ou.Pop();
                    }
                }
                ou.Pop();
            }
            ou.Pop();
            return ou.Root;
        }
        /// <summary>
        /// Bend id to (leftmost X, shift along the bend line), kept by SetLeftShiftBendPos.
        /// </summary>
        private readonly Dictionary<int, Tuple<double, double>> mLeftShiftInBendPos = new Dictionary<int, Tuple<double, double>>();
        public double GetLeftPosition(BendOp op)
        {
            var tuple = mLeftShiftInBendPos[GetBendId(op)];
            // The stored shift is added to the op's left X extent and clamped to the machine
            // table, e.g. XSpan.Min 10 and shift -15 give 0.
            return (op.XSpan.Min + tuple.Item2).Clamp(0, mTech.BMachine.TableLength);
        }
        public string GetLeewardName(BendOp op)
        {
            var tuple = mStaticName[GetBendId(op)];
            // XOR picks the right-hand name when exactly one of the op and the stored flex is
            // flipped, and the left-hand name when both or neither are.
            return op.IsFlipped ^ tuple.Item3.Flip ? tuple.Item2 : tuple.Item1;
        }

        private static int GetBendId(BendOp op)
        {
            var id = op.Q.UID;
            if (op.IsBumping)
            {
                // Mirrors AddDeformation's flipped step count, but keeps the plain op UID when the
                // index equals ActualBumpSteps, the same key GetNCGraphics uses for the final bump
                // step.
                var bumpidx = op.IsFlipped ? op.Q.BumpSteps - op.BumpIndex : op.BumpIndex;
                if (bumpidx != op.ActualBumpSteps)
                {
                    id = Flux.DLDUnfolder.GetBumpID(op.Q.UID, bumpidx);
                }
            }
            return id;
        }

        private static string GetFlexName(bool hem, int uid) => (hem ? "Def01DC" : "Def00DC") + uid;
        /// <summary>
        /// Planes containing the base plane get the fixed MainPlane name; all others get SC
        /// followed by the unfolder's plane name.
        /// </summary>
        private string GetPlaneName(Flux.DLDUnfolder.DLDPlane plane) => (plane.UIDs.Contains(mTech.Model.Baseplane.UID) ? "MainPlane" : "SC" + plane.Name);
        private void SetLeftShiftBendPos(int bendId, double leftXMin, double leftShiftInBendPos)
        {
            if (mLeftShiftInBendPos.ContainsKey(bendId))
            {
                var item = mLeftShiftInBendPos[bendId];
                // An existing entry is replaced only by a strictly smaller leftmost X, so on ties
                // the first stored value stays.
                if (leftXMin >= item.Item1)
                {
                    return;
                }
                mLeftShiftInBendPos[bendId] = Tuple.Create(leftXMin, leftShiftInBendPos);
                return;
            }
            mLeftShiftInBendPos[bendId] = Tuple.Create(leftXMin, leftShiftInBendPos);
        }
        private static void PushPop(Hex.XDoc doc, string name, DLDExporter.EUnit unit, string value)
        {
            doc.Push(name);
            // Writes a single element carrying unit and value attributes and closes it right away,
            // so the document's current node is unchanged.
            _ = doc.Set("unit", unit.ToString()).Set("value", value);
            doc.Pop();
        }
        /// <summary>
        /// Packs the uid into the low 32 bits and the step into the high 32. The uint cast stops a
        /// negative uid from sign-extending over the step bits. For example, uid 7 at step 2 gives
        /// (2 &lt;&lt; 32) | 7 = 8589934599.
        /// </summary>
        internal static long FlexKey(int uid, int stepNo) => (uint)uid | ((long)stepNo << 32);
        private readonly Flux.BendTech mTech;
        private readonly BendTech mAPITech;
        private const int Digit = 4;
    }
}
