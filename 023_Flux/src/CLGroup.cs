/*
 * Turns a list of placed parts into laser cuts that share lines between neighbouring parts.
 * ComputeNodes shrinks each part's outer contours by half the kerf and builds a node and route
 * graph from them. ComputePaths walks that graph into CLLaserCut steps, either as loops plus open
 * lines (ComputeTIO) or part by part (ComputePartWise or ComputePartwiseSafe). It also clones
 * every part's inner features into this drawing, with one array per placement. Results are built
 * lazily: mDirty stays true until ComputePaths runs, the step-listing members call ComputePaths
 * first, and Dirty tears everything down when a watched setting or a child's tooling changes.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Numerics;
using System.Windows;

namespace Flux;

public class CLGroup : IStepCollection, ICompositeFlatTech
{
    #region Fields

    /// <summary>
    /// Length of lead-in kept past a shared line. ComputePartWise trims lead-in segments to this
    /// length, and getSegToPrecut leaves this much overlap at a precut end.
    /// </summary>
    public const double OVERCUT = 1.25;
    /// <summary>
    /// Length of a precut. traverse1 stops a part-outline cut once it passes this length. Segments
    /// longer than 3 * PRECUT = 39 get only a partial cut of 14.25 (PRECUT + OVERCUT).
    /// </summary>
    public const double PRECUT  = 13;

    /// <summary>
    /// Placements in caller order. Their index is the part index carried by routes and
    /// CLLaserCut.PartIdx, and the index into mInnerCEs2.
    /// </summary>
    private       List<Placement>          mChildren;
    /// <summary>
    /// Scratch list reused by every GetSortedTurns call. Each call clears it and returns a fresh
    /// array, so callers can keep a result while calling again, including recursively.
    /// </summary>
    private       List<VTuple<CLRoute,double>> _data = new();

    /// <summary>
    /// True until ComputePaths has built the cuts. Dirty sets it back, and Contains and
    /// CollectPlines pick different sources depending on it.
    /// </summary>
    private       bool                     mDirty     = true;
    /// <summary>
    /// One entry per twin-line entity (loop, open line or host pline) with its immutable step list.
    /// Add and Remove replace entries wholesale. ComputeTIO leaves the outer loop as the last
    /// entry.
    /// </summary>
    private List<CLEntity> mOuters = new();

    /// <summary>
    /// Cloned inner cut entities, one array appended per placement by AddInnerCutEntities, so index
    /// k belongs to mChildren[k]. Dirty clears it.
    /// </summary>
    private List<CutEntity[]> mInnerCEs2 = new();

    /// <summary>
    /// Lazily built node graph, read through Nodes. It is reset to null only by Dirty.
    /// </summary>
    private List<CLNode> _nodes;

    /// <summary>
    /// Lookup caches of node positions, scaled by 1e6 and truncated to long, filled on first query
    /// and cleared by Dirty.
    /// </summary>
    private HashSet<(long, long)> _entombedPoints;
    private HashSet<(long, long)> _onOuterPoints;
    private HashSet<(long, long)> _junctionPoints;
    /// <summary>
    /// Set by PostLoad when inner entities cannot be cloned yet because child drawings are not
    /// loaded. RedoInnerCEs consumes it.
    /// </summary>
    private             bool                     _redoInnerCEs = false;

    /// <summary>
    /// True when the outer contour runs clockwise. Nodes are then built in vertically mirrored
    /// space, and traced polylines are mirrored back before use.
    /// </summary>
    private bool mMirrored;

    #endregion

    #region Constructors

    /// <summary>
    /// Keeps the caller's list instance, not a copy, so later changes to that list show through
    /// Children and all computations.
    /// </summary>
    public CLGroup(CutConfig config, List<Placement> pcmts) : base(new(), config)
    {
        mChildren = pcmts;
    }

    // For *deep* cloning
    private CLGroup() { }

    #endregion

    #region Own Methods

    /// <summary>
    /// Runs after deserialization. It converts the old "OuterCEs" extra data (object version below
    /// 3) into CLEntity entries. For versions below 4 with computed paths, it rebuilds the inner
    /// cut entities, which were not stored.
    /// </summary>
    [PostLoad]
    private void PostLoad(Dictionary<string, object> extra)
    {
        // The group drawing is cut loose from any owner on load.
        Dwg.Owner = null;

        // For each old CutEntity, the pline entity is kept and its atoms' steps become the
        // CLEntity step list.
        if (AuType.ObjVersion < 3 && extra != null && extra.TryGetValue("OuterCEs", out var value))
        {
            if (value is List<CutEntity> outerCEs)
            {
                mOuters = outerCEs.Select(a => new CLEntity(a.Entity as E2Pline, a.Atoms.Select(b => b.Step).ToIArray()))
                                   .ToList();
            }
        }
        
        // Base loading may change mDirty, so the version-4 check below has to read it afterwards.
        PostLoad();                 // this must be done before checking mDirty below

        if (AuType.ObjVersion < 4 && !mDirty)
        {
            // Child drawings may not be ready yet. Cloning is then deferred through _redoInnerCEs
            // instead of reading a null drawing.
            if (mChildren.Any() && mChildren[0].Tech.Dwg == null)
            {
                _redoInnerCEs = true;
                return;
            }
            
            AddInnerCutEntities();
        }
    }

    /// <summary>
    /// Finishes the inner-entity rebuild that PostLoad deferred, once child drawings exist. It does
    /// nothing when no rebuild is pending.
    /// </summary>
    internal void RedoInnerCEs()
    {
        if (_redoInnerCEs)
        {
            AddInnerCutEntities();
            _redoInnerCEs = false;
        }
    }

    /// <summary>
    /// Yields the entity plines of mOuters first. Only when a CommonLine CLLaserCut exists does it
    /// then yield each step's own cut path: the CLLaserCut path or the PlineCut trace on the host.
    /// </summary>
    public IEnumerable<Pline> AllTwinlinePaths
    {
        get
        {
            foreach (var e in mOuters)
                yield return e.E2P.Pline;

            // IsTIO reads AllTwinlineSteps, which runs ComputePaths, so the step paths yielded
            // below are current.
            if (IsTIO)          // this also makes sure path info is computed
            {
                foreach (var s in AllTwinlineSteps)
                {
                    if (s is CLLaserCut clc)
                        yield return clc.Path;
                    else if (s is PlineCut pc)
                        yield return pc.TraceOnHost;
                }
            }
        }
    }

    /// <summary>
    /// Steps of the twin-line entities only. Inner cut entities are excluded, unlike AllSteps.
    /// </summary>
    public IEnumerable<CutStep> AllTwinlineSteps
    {
        get
        {
            ComputePaths();

            return mOuters.SelectMany(a => a.Steps);
        }
    }

    public IEnumerable<Placement> Children => mChildren;

    public ECLCStrategy Strategy
    {
        get => Config.SettingsLaserCAM.CLCStrategy;
        set => Config.SettingsLaserCAM.CLCStrategy = value;
    }

    public bool UseTIOIfNoIslands
    {
        get => Config.SettingsLaserCAM.UseTIOWhenNoIslands;
        set => Config.SettingsLaserCAM.UseTIOWhenNoIslands = value;
    }

    /// <summary>
    /// Built on first access from the current mMirrored value, which ComputePaths sets before any
    /// graph walk.
    /// </summary>
    public List<CLNode> Nodes => _nodes ??= ComputeNodes();
    
    #endregion

    #region Overriden Methods

    /// <summary>
    /// Adds the step to the CLEntity whose pline has the same UID as the step's entity, then
    /// registers it with the base collection. When no CLEntity matches, only the base receives the
    /// step.
    /// </summary>
    public override void Add(CutStep step)
    {
        for (int k = 0, i = mOuters.Count; k < i; ++k)
        {
            var clEntity = mOuters[k];

            if (clEntity.E2P.UID == step.Entity.UID)
            {
                var steps = clEntity.Steps.Add(step);       // OK even if step also an existing one

                // auto-sort if feasible
                
                if (steps.Length > 1 && steps.All(a => a is PlineCut))
                {
                    int mul = ((PlineCut) steps[0]).ClockwiseCut ? -1 : 1;

                    steps = steps.Sort((a, b) => ((PlineCut) a).StartLie.CompareTo(((PlineCut) b).StartLie) * mul);
                }

                // CLEntity is an immutable struct, so the list entry is replaced with a new one
                // holding the new array.
                mOuters[k] = new CLEntity(clEntity.E2P, steps);
                break;
            }
        }

        base.Add(step);
    }

    /// <summary>
    /// Lists inner entity steps (atom by atom) before the twin-line steps. ComputePaths runs first,
    /// so the lists are filled.
    /// </summary>
    public override IEnumerable<CutStep> AllSteps
    {
        get
        {
            ComputePaths();

            return mInnerCEs2.SelectMany(a => a.SelectMany(b => b.Atoms.Select(c => c.Step)))
                             .Concat(mOuters.SelectMany(a => a.Steps));
        }
    }

    /// <summary>
    /// Approach moves never get space checked in a group. The method always answers false.
    /// </summary>
    protected override bool CheckSpaceForMovingApproach(CutAtom atom) => false;

    protected override IEnumerable<Pline> CollectPartCutOutlines()
    {
        foreach (var a in Dwg.E2PlinesStd.Where(a => a.Pline.IsClosed && a.Pline.IsOuter))
            yield return a.Pline;
    }

    /// <summary>
    /// While dirty, each child's plines are returned transformed by its placement; a zero
    /// minHoleSize takes the child's Plines unfiltered. Once computed, only part-geometry contours
    /// come from the children, and the rest comes from the base except its own part contours.
    /// </summary>
    public override IEnumerable<PlineItem> CollectPlines(double minHoleSize = 0)
    {
        if (mDirty)
        {
            foreach (var pcmt in mChildren)
            {
                Matrix2 xfm = pcmt.Xfm;

                foreach (var item in minHoleSize == 0 ? pcmt.Tech.Plines : pcmt.Tech.CollectPlines(minHoleSize))
                    yield return item.XFormed(xfm);
            }
        }
        else
        {
            foreach (var pcmt in mChildren)
            {
                Matrix2 xfm = pcmt.Xfm;

                // Each contour is cloned before transforming, so the child's own pline stays
                // untouched.
                foreach (var item in pcmt.Tech.Plines.Where(a => a.IsPartContour && a.ContourType == EContourType.PartGeo))
                    yield return new PlineItem(item.Pline.Clone().Xform(xfm), true, true, EContourType.PartGeo);
            }

            foreach (var item in base.CollectPlines(minHoleSize))
            {
                if (!item.IsPartContour)
                    yield return item;
            }
        }
    }

    /// <summary>
    /// The group outline is the union of every child's nest contours, each moved by its placement
    /// transform. The group's own cut geometry is not used.
    /// </summary>
    internal override NestOutline ComputeNestOutline(bool partGapOffset, bool kerfWidthOffset, bool includeTooling)
    {
        var ct = new List<NestContour>();

        foreach (var pcmt in mChildren)
        {
            Matrix2 xfm = pcmt.Xfm;

            ct.AddRange(pcmt.Tech.ComputeNestOutline(partGapOffset, kerfWidthOffset, includeTooling)
                                 .Contours.Select(a => a.Xformed(xfm)));
        }

        return new NestOutline(ct);
    }

    /// <summary>
    /// Before paths exist there are no group outer plines, so the base test is used instead.
    /// </summary>
    public override bool Contains(Point2 pt)
    {
        if (mDirty)
            return base.Contains(pt);

        return Dwg.OuterPlinesStd.Any(x => x.QContains(pt));
    }

    /// <summary>
    /// Produces the entities for sequencing. In TIO strategy without a remaining CommonLine cut,
    /// everything goes into one GroupStep. Otherwise the outer atoms form one group entity and each
    /// inner entity is yielded separately, registered as an immediate inner of it. The inner
    /// entities come first and the group last.
    /// </summary>
    internal override IEnumerable<CutEntity> GatherEntities(bool iSplitPierceAndCut)
    {
        ComputePaths();

        if (Strategy == ECLCStrategy.TIO && !IsTIO)
        {
            // Part indices whose inner entities are already placed, so each part's inner atoms
            // appear exactly once.
            var doneParts = new HashSet<int>();
            var atoms = new List<CutAtom>();
            var outerAtoms = new List<CutAtom>();

            foreach (var atom in mOuters.Select(ce => new CutEntity(this, ce.Steps, false)).SelectMany(ce => ce.Atoms))
            {
                // When an outer cut carries a valid part index, that part's inner atoms go in just
                // before this cut. A part index of 0xFFFF fails the Count check and is skipped.
                if (atom.Step is CLLaserCut clc && !doneParts.Contains(clc.PartIdx) && clc.PartIdx >= 0 && clc.PartIdx < mInnerCEs2.Count)
                    addPart(clc.PartIdx, outerAtoms);

                atom.Flags |= CutAtom.EFlags.Grouped;
                outerAtoms.Add(atom);
            }

            // Parts never referenced by an outer cut are cut first, ahead of all outer atoms.
            foreach (int a in IntExtensions.Generate(mInnerCEs2.Count))
            {
                if (!doneParts.Contains(a))
                    addPart((ushort) a, atoms);
            }

            if (atoms.Count == 0)
                atoms = outerAtoms;
            else
                atoms.AddRange(outerAtoms);

            // These lines assume at least one atom. The first and last atoms mark the bounds of
            // the group.
            atoms[0].Flags |= CutAtom.EFlags.GroupStart;
            atoms[^1].Flags |= CutAtom.EFlags.GroupEnd;

            yield return new CutEntity(this, new[] { new GroupStep(atoms) }, false);

            // Copies the part's inner entities as atoms into the given list and marks the part as
            // done.
            void addPart(ushort partIdx, List<CutAtom> list)
            {
                foreach (var ce in mInnerCEs2[partIdx])
                    list.AddRange(new CutEntity(ce, false).Atoms);

                doneParts.Add(partIdx);
            }
        }
        else
        {
            var atoms = mOuters.Select(ce => new CutEntity(this, ce.Steps, false))
                               .SelectMany(ce => ce.Atoms)
                               .ToList();

            foreach (var atom in atoms)
                atom.Flags |= CutAtom.EFlags.Grouped;

            atoms[0].Flags |= CutAtom.EFlags.GroupStart;
            atoms[^1].Flags |= CutAtom.EFlags.GroupEnd;

            var outerCE = new CutEntity(this, new[] { new GroupStep(atoms) }, false);

            foreach (var ce in mInnerCEs2.SelectMany(a => a))
            {
                var inner = new CutEntity(ce, false);
                outerCE.AddImmediateInner(inner);
                yield return inner;
            }

            yield return outerCE;
        }
    }

    public override IEnumerable<CutStep> GetAllStepsOf(Entity2 ent)
    {
        return AllSteps.Where(a => a.Entity == ent);
    }

    /// <summary>
    /// Outer direction, strategy and the TIO-fallback flag change the traced graph, so they discard
    /// all computed cuts. Other settings go to the base handling.
    /// </summary>
    protected override void OnSettingsChanged(SH sh)
    {
        switch (sh)
        {
            case SH.OuterCCW:
            case SH.CLCStrategy:
            case SH.UseTIOWhenNoIslands:
                Dirty();
                break;

            default:
                base.OnSettingsChanged(sh);
                break;
        }
    }

    /// <summary>
    /// Mirror of Add: the step is removed from the matching CLEntity's array, which is replaced,
    /// and then from the base collection.
    /// </summary>
    public override void Remove(CutStep step)
    {
        for (int k = 0; k < mOuters.Count; ++k)
        {
            var clEntity = mOuters[k];

            if (clEntity.E2P.UID == step.Entity.UID)
            {
                mOuters[k] = new CLEntity(clEntity.E2P, clEntity.Steps.Remove(step));
                break;
            }
        }

        base.Remove(step);
    }

    // This must be called rigorously ahead of any other TT method requiring:
    //  - AllFullSteps
    //  - AllSteps
    //  - AllActiveSteps
    //  - AllActiveFullSteps
    private void ComputePaths()
    {
        // Paths are computed at most once per dirty cycle.
        if (!mDirty)
            return;

        // A clockwise outer is handled by tracing in mirrored space. Nodes read mMirrored, so it
        // has to be set before Nodes is first used below.
        mMirrored = !Config.SettingsLaserCAM.OuterCCW;

        // TIO strategy always tries both scans. For the other strategies ComputeTIO always runs
        // first, because of the short-circuit order. Its result is thrown away for part-wise cuts
        // when it found islands, when TIO fallback is off, or when any CLLaserCut has warnings.
        if (Strategy == ECLCStrategy.TIO)
            ComputeTIO(mMirrored, 2);
        else if (ComputeTIO(mMirrored, UseTIOIfNoIslands ? 1 : 0)
               || !UseTIOIfNoIslands
               || mOuters.SelectMany(a => a.Steps.OfType<CLLaserCut>())
                         .Any(a => a.Warnings != CLLaserCut.EWarnings.None))
        {
            // The last entry is the outer loop from ComputeTIO. It is kept as the host pline for
            // the part-wise cuts.
            var lastOuterCe = mOuters[^1].E2P;

            // Open plines created by the TIO scan are removed from the drawing. Closed ones and
            // the host stay.
            for (int a = mOuters.Count - 2; a >= 0; --a)
            {
                var poly = mOuters[a].E2P;
                if (!poly.Pline.IsClosed)
                    Dwg.Entities.Remove(poly);
            }

            foreach (var a in mOuters.SelectMany(a => a.Steps))
                base.Remove(a);

            mOuters.Clear();
            // Clears the Taken flags so the part-wise walk can pass over routes the TIO scan used.
            ResetRoutes();

            if (Strategy == ECLCStrategy.PartwiseSafe)
                ComputePartwiseSafe(mMirrored, lastOuterCe);
            else
                ComputePartWise(mMirrored, lastOuterCe);
        }

        // Every twin-line pline is marked covered, because the group's own steps cut it.
        foreach (var e2p in Dwg.E2PlinesStd)
            SetCoverageStatus(e2p, EEntityCoverage.MarkedAsCovered);
        
        List<Contour> islandContours = new();
        
        // Fix limitations from nano-referencing (CLLaserCut uses path, which may be regenerated).
        // Also, gather islands so that finishings on host can be determined.
        
        for (int a = mOuters.Count - 1; a >= 0; --a)
        {
            var clEntity = mOuters[a];

            // A CommonLine or Island cut without warnings that is the only step of its entity is
            // swapped for an ordinary PlineCut. The swapped Island cuts are collected for
            // finishing rules.
            if (clEntity.Steps.Length == 1)
            {
                if (clEntity.Steps.First() is CLLaserCut clc)
                {
                    if (clc.Type == CLLaserCut.EType.CommonLine || clc.Type == CLLaserCut.EType.Island)
                    {
                        if (clc.Warnings == CLLaserCut.EWarnings.None)
                        {
                            var pc = clc.ReplaceWithPlineCut(this);     // this assumes the ce is entirely cut by clc

                            // When the replacement cut lives on a different pline entity, the
                            // CLEntity is rebuilt around that pline.
                            if (clEntity.E2P.UID != pc.Entity.UID)
                                mOuters[a] = new CLEntity(pc.EntityPline, ImmutableArray.Create<CutStep>(pc));

                            if (clc.Type == CLLaserCut.EType.Island)
                                islandContours.Add(new Contour(this, pc.EntityPline, pc));
                        }
                    }
                }
            }
        }
        
        // Inner entities are recloned here, after Dirty has emptied mInnerCEs2.
        AddInnerCutEntities();
        Dwg.SetReadyForCAM();
        PlinesDirty();
        OutlineDirty();
        // Cleared before the microjoint code below, because MakeOnePiece and GetNanojointCount
        // read AllTwinlineSteps, which would otherwise run ComputePaths again.
        mDirty = false;

        // When any child outer pline has wirejoints, the nanojoint count from MakeOnePiece(true,
        // false) is compared with a rebuild from MakeOnePiece(false, true). If the first count is
        // lower, the bound-to-sheet version is rebuilt. Island finishing rules only run when no
        // child outer has wirejoints.
        if (mChildren.Any(a => a.Tech.Dwg.E2PlinesStd.Any(e => e.Pline.IsOuter && a.Tech.HasWirejoints(e))))
        {
            // There's at least one existing microjoint that would have been created with direct referencing of host geometry.
            // Now, loss of this reference has an impact if there is only partial microjoint:

            MakeOnePiece(true, false);
            int newCount = GetNanojointCount();
            MakeOnePiece(false, true);

            if (newCount < GetNanojointCount())
            {
                // So pre existing partial microjoints require fixing for the effect to remain the same
                MakeOnePiece(true, true);
            }
        }
        else if (islandContours.Count > 0)
        {
            ApplyFinishingRules(islandContours);
        }
    }

    /// <summary>
    /// Each placement's outer plines are transformed into group space and offset by minus half the
    /// standard kerf, keeping the piece with the largest bounding area. They are mirrored when
    /// needed, tagged with the placement index, and passed to CLGrapher. For example, a kerf of 0.3
    /// gives an offset of -0.15. The index advances per placement even when a placement has no
    /// outer pline.
    /// </summary>
    List<CLNode> ComputeNodes()
    {
        var ppcs = new List<(ushort, Pline)>();
        double toolR = Config.LaserPage.StdKerfWidth / 2;
        ushort part = 0;

        foreach (var pcmt in mChildren)
        {
            foreach (var pl in pcmt.Tech.Dwg.E2PlinesStd.Select(a => a.Pline))
            {
                if (pl.IsOuter)
                {
                    var pl1 = pl.Clone().Xform(pcmt.Xfm).Offset(-toolR).MaxBy(a => a.Bound.Area);

                    if (mMirrored)
                        pl1.Xform(Matrix2.VMirror);

                    ppcs.Add((part, pl1));
                }
            }

            part++;
        }

        var grapher = new CLGrapher();
        return grapher.GetNodes(ppcs);
    }
    
    /// <summary>
    /// Traces the graph in two scans. Scan 0 walks closed loops with rightmost turns and skips
    /// shared routes: the first loop is the outer, and later loops are islands. Scan 1 walks open
    /// lines with straightest turns. forEndUse 2 always runs scan 1, 1 runs it only when no islands
    /// were found, and 0 never does. The return value says whether islands were found.
    /// </summary>
    private bool ComputeTIO(bool mirrored, int forEndUse)
    {
        bool outerAdded = false;
        bool hasIslands = false;
        var res = new[] {new List<CLEntity>(), new List<CLEntity>()};
        bool tryBoth = true;
        
        for (int scanType = 0; scanType < 2; ++scanType)
        {
            while (true)
            {
                // startSlope only needed when scanning for CTC lines
                double     startSlope = Geo.HalfPI;
                // Scan 0 keeps the rightmost turn, so each loop follows the outside of its region.
                // Scan 1 keeps the straightest turn, so lines carry on through crossings.
                ETurnCriteria tc = scanType == 0 ? ETurnCriteria.Rightest : ETurnCriteria.Straightest;
                CLNode? startNode = null;

                if (scanType == 0)            // prefer starting from where there's no islands
                {
                    // Scan 0 starts at a node that still has a free, non-shared route. When no
                    // such node is left, the scan stops.
                    startNode = Nodes.FirstOrDefault(a => a.Routes.Any(b => !b.Taken && !b.CommonLined));
                }
                else
                {
                    // first prefer the dead ends for CTC lines

                    startNode = Nodes.FirstOrDefault(a => a.Routes.Count(b => !b.Taken) == 1);

                    // if there are multiple CTC lines, cannot use these dead ends

                    startNode ??= Nodes.FirstOrDefault(a => a.Routes.Any(b => !b.Taken));
                }

                if (startNode == null)      // no passable routes anywhere
                    break;

                var node = startNode;
                var pl = new Pline();
                float ctcInAngle = float.NaN, ctcOutAngle = float.NaN;
                bool isOpen = false;

                if (scanType == 1)
                    ctcInAngle = node.OutAngle;

                do
                {
                    // Only nodes on the first loop, the outer, get marked as on the outer. After
                    // that loop, outerAdded is true.
                    if (!outerAdded)
                        node.OnOuter = true;

                    var turn = GetNextTurn(node, startSlope, tc, scanType == 0);

                    // No free turn means the line ends here: the last point closes the open pline.
                    // At a junction the last segment is tagged; otherwise the node's OutAngle
                    // becomes the line's exit angle.
                    if (turn == null)
                    {
                        // this is the last loop pass reached outerAdded == true

                        pl.Add(node.Pt);

                        if (node.IsJunctionNode && (scanType == 0 || node.Routes.Where(a => a.CommonLined && a.Taken).Skip(1).Any()))
                        {
                            pl.TagLastSegment();        // add it backwards just to flag the junction point - we want the same shape in both directions
                            // no need to modify slopes - this only happens at the end of loop
                        }
                        else
                            ctcOutAngle = node.OutAngle;

                        if (mirrored)
                            pl.Xform(Matrix2.VMirror);

                        isOpen = true;
                        break;
                    }
                    else
                    {
                        pl.Add(node.GetSegment(turn));

                        // Junction segments are tagged in scan 0. In scan 1 they are tagged only
                        // when the node has at least two taken shared routes.
                        if (node.IsJunctionNode && (scanType == 0 || node.Routes.Where(a => a.CommonLined && a.Taken).Skip(1).Any()))
                        {
                            pl.TagLastSegment();

                            // if finding TTC lines, modify slopes (outer CCW only - others handled within this function).

                            if (scanType == 0 && node != startNode)
                                node.OutAngle = OuterSlope(startSlope, node.GetSegment(turn).GetSlopeAt(0.1), ref outerAdded) * (mirrored ? -1 : 1);
                        }
                        
                        // The end slope of this segment is the incoming slope for choosing the
                        // next turn.
                        startSlope = node.GetSegment(turn).GetSlopeAt(0.9);     // for next corner

                        node = turn.Target;     // move along next route to next node

                        // Marking the route stops any later walk in either scan from taking it
                        // again.
                        turn.Taken = true;      // routes we go through shall not be taken again
                    }
                } while (scanType != 0 || node != startNode);

                if (!isOpen)
                {
                    if (node.IsJunctionNode)
                        node.OutAngle = OuterSlope(startSlope, pl[0].GetSlopeAt(0.1), ref outerAdded) * (mirrored ? -1 : 1);

                    if (mirrored)
                        pl.Xform(Matrix2.VMirror);

                    pl.Close();
                }

                if (scanType == 0)
                {
                    if (outerAdded)
                    {
                        hasIslands = true;
                    }
                    else
                        pl.IsOuter = outerAdded = true;
                }

                // Each traced pline becomes a drawing entity with one CLLaserCut. Scan 0 cuts
                // carry the part index 0xFFFF, and scan 1 cuts take their in and out angles.
                var e2p = new E2Pline(pl);
                Dwg.Entities.Add(e2p);
                    
                var cl = scanType == 0
                              ? new CLLaserCut(e2p, Config, pl, pl.IsOuter ? CLLaserCut.EType.CommonLine : CLLaserCut.EType.Island, 0xFFFF, this)     // TIO does not have Part info
                              : new CLLaserCut(e2p, Config, pl, ctcInAngle, ctcOutAngle, this);                           // CTC may have Part info

                Add(cl);
                res[scanType].Add(new CLEntity(e2p, ImmutableArray.Create<CutStep>(cl)));
            }

            if (scanType == 0)
            {
                tryBoth = forEndUse == 2 || (forEndUse == 1 && !hasIslands);

                if (!tryBoth)
                    break;
            }
        }

        // The order becomes open lines first, then islands, then the outer loop last (res[0][0]).
        // ComputePaths relies on the outer loop being the last entry.
        mOuters.AddRange(res[1]);       // CTCs always first
        
        if (res[0].Count > 1)
            mOuters.AddRange(res[0].Skip(1));

        mOuters.Add(res[0][0]);         // TIOs last, so that cut order from ends is correct

        // Approach trims are set only when both scans ran.
        if (tryBoth)    // so not necessarily cutting a real PCMT outer
        {
            new CLAppTrimmer().SetAppTrims(mOuters.SelectMany(a => a.Steps).OfType<CLLaserCut>());
        }

        return hasIslands;

        // Returns a direction halfway into the corner gap between the in and out slopes, with half
        // = (PI - |turn|) / 2. Example: in 0 and out PI/2 give half PI/4. That yields -PI/4 while
        // no outer exists yet, and 3*PI/4 once it does.
        static float OuterSlope(double slopeIn, double slopeOut, ref bool outerAdded)
        {
            double turnAngle = Geo.NormalizeAngle(slopeOut - slopeIn);
            double half = (Math.PI - Math.Abs(turnAngle)) * 0.5;

            if (outerAdded)
                return (float) Geo.NormalizeAngle(turnAngle > 1e-6 ? slopeOut + half : slopeIn + half);

            return (float) Geo.NormalizeAngle(turnAngle > 1e-6 ? slopeIn - half : slopeOut - half);
        }
    }

    /// <summary>
    /// Breadth-first part-wise tracing. Each queued restart walks the highest-angle turn at every
    /// node until it returns to its start. It cuts untaken routes and jumps over taken ones, so a
    /// walk can yield several cuts. All cuts of one restart become one CLEntity on the host pline.
    /// </summary>
    private void ComputePartWise(bool mirrored, E2Pline host) // computes UI for Partwise strategy
    {
        var cuts = new List<CLLaserCut>();
        var Q = new Queue<RestartData>();
        
        // The walk starts at the first node, on its rightmost free non-shared route.
        Q.Enqueue(new RestartData { Node = Nodes[0], Route = GetNextTurn(Nodes[0], Geo.HalfPI, ETurnCriteria.Rightest, true) });

        while (Q.Count > 0)
        {
            var rd = Q.Dequeue();
            
            // Restarts queued earlier may point at routes already cut by then.
            if (rd.Route.Taken)
                continue;

            // Stays ushort.MaxValue until the walk passes a route that is not shared, which sets
            // the part index.
            ushort partIdx = ushort.MaxValue;
            Pline pline = new();
            var startNode = rd.Node;
            var node = startNode;

            // A restart begun from a shared line starts with the short reversed lead-in, so the
            // cut overlaps the shared line.
            if (rd.StartSeg != null)
            {
                pline.Add(rd.StartSeg.Value);
            }

            double inSlopeAtNode;
            CLRoute prevRoute;

            context(rd.Route);
            
            do
            {
                var turns = GetSortedTurns(node, inSlopeAtNode, prevRoute);
                var nextRoute = turns[^1];
                
                // At a shared route, every other untaken turn here is queued with a lead-in. The
                // lead-in is the first OVERCUT of the shared segment, reversed; segments of up to
                // OVERCUT + 0.001 are used whole.
                if (nextRoute.CommonLined)
                {
                    var rightSeg = node.GetSegment(nextRoute);

                    if (rightSeg.Length > OVERCUT + 0.001)
                        rightSeg = GetSegmentPart(rightSeg, OVERCUT, false);

                    rightSeg = rightSeg.Reversed();

                    for (int a = 0, i = turns.Length - 1; a < i; ++a)           // don't do this for the last one; loop ends or jumps anyway
                    {
                        var r = turns[a];

                        if (!r.Taken)
                            Q.Enqueue(new RestartData { Node = node, Route = r, StartSeg = rightSeg });
                    }
                }

                // A taken route is not cut again: the open pline so far is ended at this node as
                // its own cut, and the walk moves on without cutting.
                if (nextRoute.Taken)        // islands are the target of CommonLined stuff; skip them
                {
                    if (pline != null)
                    {
                        pline.Add(node.Pt);

                        if (mirrored)
                            pline.Xform(Matrix2.VMirror);
                        
                        cuts.Add(new CLLaserCut(host, Config, pline, CLLaserCut.EType.Partwise, partIdx, this));
                    }

                    jumpTo(nextRoute);
                }
                else
                    context(nextRoute);

            } while (node != startNode);
          
            // When the walk is cutting as it closes, the pline is closed if it started here. When
            // it began with a lead-in it stays open as PartIslandWithGap.
            if (pline != null)                  // closed shape
            {
                if (rd.StartSeg != null)
                    pline.Add(node.Pt);

                if (mirrored)
                    pline.Xform(Matrix2.VMirror);
            
                if (rd.StartSeg == null)
                    pline.Close();

                cuts.Add(new CLLaserCut(host, Config, pline, rd.StartSeg != null ? CLLaserCut.EType.PartIslandWithGap : CLLaserCut.EType.Partwise, partIdx, this));
            }
            
            foreach (var clc in cuts)
                base.Add(clc);

            // One CLEntity per processed restart, holding that restart's cuts. The list is cleared
            // at the end of each pass.
            mOuters.Add(new CLEntity(host, cuts.ToIArray<CLLaserCut, CutStep>(c => c)));
            
            // Appends the route's segment, moves to its target, records the incoming slope and
            // previous route, and marks the route taken. The part index is taken from non-shared
            // routes only.
            void context(CLRoute route)
            {
                pline ??= new();

                var seg = node.GetSegment(route);
                pline.Add(seg);
                
                node = route.Target;
                inSlopeAtNode = seg.GetSlopeAt(0.9);
                prevRoute = route;
                route.Taken = true;

                if (!route.CommonLined)
                    partIdx = route.PartIndex;
            }

            // Moves along the route without cutting. It drops the current pline, so the next cut
            // step starts a new one.
            void jumpTo(CLRoute route)
            {
                var seg = node.GetSegment(route);
                node = route.Target;
                inSlopeAtNode = seg.GetSlopeAt(0.9);
                prevRoute = route;

                if (pline != null)
                    pline = null;
            }

            cuts.Clear();
        }
    }

    /// <summary>
    /// Part-wise tracing that leaves short precuts instead of whole lines. Restarts sit in a deque:
    /// traverse1 puts them at the back for Partwise cuts and at the front otherwise. cuts is never
    /// cleared, so every cut goes into one CLEntity on the host, and only the very first restart is
    /// typed Partwise.
    /// </summary>
    private void ComputePartwiseSafe(bool mirrored, E2Pline host)
    {
        var cuts = new List<CLLaserCut>();
        var Q = new LinkedList<RestartData>();
        
        Q.AddFirst(new RestartData { Node = Nodes[0], Route = GetNextTurn(Nodes[0], Geo.HalfPI, ETurnCriteria.Rightest, true) });

        while (Q.Count > 0)
        {
            var rd = Q.First!.Value;
            Q.RemoveFirst();

            traverse(rd.Node, rd.Route, cuts.Count == 0 ? CLLaserCut.EType.Partwise : CLLaserCut.EType.PartIslandWithGap, false);

            // Finishes a pline at ptEnd and mirrors it back when needed. When it starts where the
            // last cut ended, it is appended to that cut, which keeps its type; otherwise it
            // becomes a new cut.
            void add(Pline pline, Point2 ptEnd, CLLaserCut.EType type)
            {
                pline.Add(ptEnd);

                if (mirrored)
                    pline.Xform(Matrix2.VMirror);

                if (cuts.Count > 0 && cuts[^1].Path.P2.EQ(pline.P1))
                {
                    var last = cuts[^1];
                    var combined = last.Path.Clone();
                    combined.Append(pline);
                    cuts[^1] = new CLLaserCut(host, Config, combined, last.Type, 0xFFFF, this);     // Part info not needed - if it was Partwise cut, then this was too precut, so already done
                }
                else
                    cuts.Add(new CLLaserCut(host, Config, pline, type, 0xFFFF, this));
            }

            // Recursive function looking for an end of wire

            void traverse(CLNode node, CLRoute route, CLLaserCut.EType type, bool onIsland)
            {
                // Follows a wire, taking the last (highest-angle) sorted turn at each node until a
                // precut end is reached or the wire ends. At a node with other free, non-precut
                // turns, the path so far is flushed once and each branch is traced recursively.
                // The main direction then goes on in a fresh traverse.
                if (route.Taken)
                    return;
           
                var pline = new Pline();
                var (seg, precut) = getSegToPrecut(node, route);
            
                pline.Add(seg);
                route.Taken = true;

                while (!precut)                         // otherwise keep going along route until precut reached
                {
                    node = route.Target;
                    var turns  = GetSortedTurns(node, seg.GetSlopeAt(0.9), route);

                    if (turns.Length == 0)              // end of wire (route is internally copy of routes1[0]; this is not dead-code)
                        break;

                    var rightTurn = turns[^1];          // Turn to the rightmost
                    bool done = false;

                    for (int a = 0, i = turns.Length - 1; a < i; ++a)
                    {
                        var t = turns[a];

                        if (!t.IsPrecut && !t.Taken)
                        {
                            if (!done)
                            {
                                add(pline, node.Pt, type);
                                done = true;
                            }

                            // Branches at nodes off the outer that are not shared are islands or
                            // holes and are traced with traverse. The rest are part outlines: the
                            // part side is the rightmost turn's shared flag XOR onIsland.
                            if (!node.OnOuter && !t.CommonLined)
                                traverse(node, t, CLLaserCut.EType.ContinueAfterPrecut, true); // island, hole, other wire
                            else
                                traverse1(node, t, rightTurn.CommonLined ^ onIsland, onIsland ? CLLaserCut.EType.ContinueAfterPrecut : CLLaserCut.EType.PartIslandWithGap, 0);     // due connected part or twin line
                        }
                    }

                    if (done)
                    {
                        traverse(node, rightTurn, CLLaserCut.EType.ContinueAfterPrecut, onIsland);
                        return;
                    }

                    // The main direction is already cut, so the pline ends at the current
                    // segment's end.
                    if (rightTurn.Taken)
                        break;

                    (seg, precut) = getSegToPrecut(node, rightTurn);

                    pline.Add(seg);
                    rightTurn.Taken = true;
                    route = rightTurn;
                }

                add(pline, seg.B, type);
            }

            // Recursive function following the cut outer contour of a part, which is (partially?) lost

            void traverse1(CLNode node, CLRoute route, bool isPartOnLeft, CLLaserCut.EType type, double doneLength = 0)
            {
                if (route.Taken || route.IsPrecut)
                    return;

                var pline = new Pline();
                var todo = new List<RestartData>();
                Segment seg;

                while (true)
                {
                    if (route.Taken || route.IsPrecut)
                    {
                        add(pline, node.Pt, type);      // straight corner
                        break;
                    }
                    
                    // Example: after a 20-long segment, doneLength 20 exceeds 12.999, so the cut
                    // ends at this node. The remaining route is queued when a part lies on its
                    // left or it is shared.
                    if (doneLength > PRECUT - 0.001)
                    {
                        add(pline, node.Pt, type);      // curved corner
                        
                        if (isPartOnLeft || route.CommonLined)      // if the node is joint between two parts and so not the end of cut
                        {
                            if (type == CLLaserCut.EType.Partwise)  // traverse this ASAP so that a closed shape cut is generated
                                Q.AddLast(new RestartData { Node = node, Route = route });
                            else
                                Q.AddFirst(new RestartData { Node = node, Route = route });
                        }

                        break;
                    }

                    seg = node.GetSegment(route);
                    double segLength = seg.Length;

                    // Example: a 50-long segment exceeds 39, so only its first 14.25 is cut and
                    // the route is marked precut. getSegToPrecut later shortens the rest.
                    if (segLength > 3 * PRECUT - 1e-6)
                    {
                        seg = GetSegmentPart(seg, 14.25, false);

                        pline.Add(seg);
                        route.IsPrecut = true;          // required as we start from same node - don't allow traverses along node dead ends again
                        add(pline, seg.B, type);        // straight corner
                        
                        if (isPartOnLeft || route.CommonLined)      // this can happen only when above we exited via || route.IsPrecut
                        {
                            if (type == CLLaserCut.EType.Partwise)  // traverse this ASAP so that a closed shape cut is generated
                                Q.AddLast(new RestartData { Node = node, Route = route });
                            else
                                Q.AddFirst(new RestartData { Node = node, Route = route });
                        }

                        break;
                    }
                    
                    pline.Add(seg);
                    doneLength += segLength;
                    route.Taken = true;

                    var nodeRoutes = GetSortedTurns(route.Target, seg.GetSlopeAt(0.9), route);

                    if (nodeRoutes.Length ==  0)        // end of wire, but only if there were no islands at the (end of the) part
                    {
                        add(pline, seg.B, type);
                        break;
                    }

                    // When the part is on the left, the walk continues on the highest-angle turn;
                    // otherwise on the lowest. The other turns are queued. FlipPartSide is taken
                    // from whether the chosen route is shared.
                    if (isPartOnLeft)                   // this corner is external to the part. Inspect all of this node's other routes...
                    {
                        node = route.Target;
                        route = nodeRoutes[^1];

                        for (int a = nodeRoutes.Length - 2; a >= 0; --a)
                        {
                            var r = nodeRoutes[a];
                            var rev = !route.CommonLined;
                            
                            todo.Add(new RestartData {Node = node, Route = r, FlipPartSide = rev});
                        }
                    }
                    else
                    {
                        node = route.Target;
                        route = nodeRoutes[0];

                        for (int a = 1; a < nodeRoutes.Length; ++a)
                        {
                            var r = nodeRoutes[a];
                            var rev = !route.CommonLined;

                            todo.Add(new RestartData {Node = node, Route = r, FlipPartSide = rev});
                        }
                    }
                }

                foreach (var rd1 in todo)
                {
                    if (rd1.Node.OnOuter || rd1.Route.CommonLined)
                        traverse1(rd1.Node, rd1.Route, rd1.FlipPartSide ? !isPartOnLeft : isPartOnLeft, CLLaserCut.EType.ContinueAfterPrecut);
                    else
                        traverse(rd1.Node, rd1.Route, CLLaserCut.EType.ContinueAfterPrecut, true);
                }
            }

            // Returns the segment of the route, shortened at precut ends, and whether its end is precut

            static (Segment, bool) getSegToPrecut(CLNode node, CLRoute route)
            {
                var seg = node.GetSegment(route);
                double length = seg.Length;
                bool startPrecut = route.IsPrecut;
                bool endPrecut = route.Buddy.IsPrecut;

                if (!startPrecut && !endPrecut)
                    return (seg, false);

                if (length < 3 * PRECUT)
                    Except.Unexpected();

                var ptA = startPrecut ? seg.GetPointAt((PRECUT - OVERCUT) / length) : seg.A;
                var ptB = endPrecut ? seg.GetPointAt(1 - (PRECUT - OVERCUT) / length) : seg.B;

                if (seg.IsCurved)
                    return (new Segment(ptA, seg.Center, ptB, seg.IsCCW), endPrecut);

                return (new Segment(ptA, ptB), endPrecut);
            }
        }

        foreach (var cut in cuts)
            base.Add(cut);

        mOuters.Add(new CLEntity(host, cuts.ToIArray<CLLaserCut, CutStep>(a => a)));
    }

    /// <summary>
    /// For each placement, every non-auxiliary point and non-outer pline is cloned into group
    /// space. The original steps on it are converted onto the clone and added to the base, and they
    /// are wrapped into CutEntities. One array per placement is appended to mInnerCEs2, so part
    /// indices stay aligned.
    /// </summary>
    private void AddInnerCutEntities()
    {
        var entMap = new Dictionary<Entity2, Entity2>();
        var cuts2 = new List<CutEntity>();
        
        foreach (var pcmt in mChildren)
        {
            Matrix2 xfm = pcmt.Xfm;
            
            // The map and list are reused for each placement, so they are cleared per placement.
            entMap.Clear();
            cuts2.Clear();
            
            foreach (var e in pcmt.Tech.Dwg.Entities)
            {
                // Outer plines are left out, because the group's twin-line cuts replace them.
                if (!e.Layer.Auxiliary && !(e is E2Pline a && a.Pline.IsOuter))
                {
                    var e2 = CloneEnt(e, xfm);

                    if (e2 != null)
                    {
                        Dwg.Entities.Add(e2);
                        entMap.Add(e, e2);
                    }
                }
            }
            
            // Clone the CE's with their steps

            var cthreshStd = Config.SettingsLaserSeq.RouteSmallHoleThreshold;

            foreach (var kvp in entMap)
            {
                var steps = pcmt.Tech.GetAllStepsOf(kvp.Key)
                                .Select(a => convert(a, kvp.Value, entMap, pcmt))
                                .ToList();
                
                if (steps.Count > 0)
                {
                    foreach (var a in steps)
                        base.Add(a);

                    var cutEnt = new CutEntity(this, steps, false);

                    // Closed, cut entities wider or taller than the small-hole threshold are
                    // marked to be routed around.
                    if (cutEnt.IsClosedPline && cutEnt.IsCut)
                    {
                        var size = cutEnt.Size;
                        cutEnt.RouteAround = size.X > cthreshStd || size.Y > cthreshStd;
                    }

                    cuts2.Add(cutEnt);
                }
            }

            // Sort them so that they would be burned with route-around shapes outmost for better coolability
 
            if (cuts2.Count > 1 && Strategy == ECLCStrategy.TIO)     // All steps in same group, so no need for sorting them (TIO relies on that)
            {
                // Under TIO strategy, entities of one placement are sorted with CutEntitySorter,
                // because they all end up in one group. Otherwise they keep map order.
                mInnerCEs2.Add(new CutEntitySorter(cuts2, Point2.Zero, new Point2(0, 99999)).Sort().ToArray());
            }
            else
                mInnerCEs2.Add(cuts2.ToArray());
        }
        
        return;
        
        // Only plines and points are transformed copies; every other entity type gives null and is
        // skipped.
        Entity2 CloneEnt(Entity2 ent, Matrix2 xfm)
        {
            switch (ent)
            {
                case E2Pline e: return new E2Pline(e.Pline.Clone().Xform(xfm));
                case E2Point e: return new E2Point(e.Pt * xfm);
                default:        return null;
            }
        }
        
        // Rebuilds one step on the cloned entity. An auto-movable PlineCut gets its approach
        // pinned to its old StartLie. A StitchCut gets its trace transformed and its plines mapped
        // through entMap. LaserText is rotated by the placement angle.
        CutStep convert(CutStep step, Entity2 ent, Dictionary<Entity2, Entity2> entMap, Placement pcmt)
        {
            if (step is PlineCut pc && pc.CanAutoMoveApp && !pc.IsToolingWithinPartGap)
            {
                var startLie = pc.StartLie;
                var pl = (PlineCut) step.Clone(ent);
                pl.FixedApproachLie = startLie;     // new Part orientation may cause gap to be other than at PCMT outer Start Lie. So fix at that
                return pl;
            }

            if (step is StitchCut sc)
            {
                return new StitchCut(sc.Trace.Xformed(pcmt.Xfm), sc.Config, sc.E2Plines.Select(e2p => entMap[e2p] as E2Pline));
            }

            if (step is LaserText)
            {
                var txt = (LaserText) step.Clone(ent);
                txt.Angle += pcmt.Angle;
                return txt;
            }

            return step.Clone(ent);		// keep clone calls within this method so that we don't risk recursion loops
        }
    }

    /// <summary>
    /// Throws away every computed step, entity and cache, then signals a tooling change.
    /// ResetRoutes runs before _nodes is nulled, because it skips work when no graph exists.
    /// </summary>
    private void Dirty()
    {
        if (mDirty)
            return;

        // A snapshot is taken first, since AllSteps is built from the lists cleared below.
        foreach (var step in AllSteps.ToList())
            base.Remove(step);

        Dwg.Entities.Clear();
        mOuters.Clear();
        mInnerCEs2.Clear();
        ResetRoutes();
        _nodes = null;
        _entombedPoints = null;
        _onOuterPoints = null;
        _junctionPoints = null;
        mDirty = true;
        PFire(EProp.Tooling);
    }

    /// <summary>
    /// Picks a free route by its normalized angle relative to inSlope, measured at 0.1 along the
    /// segment. Rightest keeps the smallest angle, Leftest the largest, and Straightest the
    /// smallest absolute angle. When skipCommonlines is set, shared routes are ignored. It returns
    /// null when no route qualifies.
    /// </summary>
    private CLRoute GetNextTurn(CLNode node, double inSlope, ETurnCriteria tc, bool skipCommonlines)
    {
        double bestAngle = tc == ETurnCriteria.Leftest ? double.MinValue : double.MaxValue;
        CLRoute bestRoute = null;

        foreach (var r2 in node.Routes)
        {
            if (r2.Taken || (skipCommonlines && r2.CommonLined))
                continue;

            double angle = Geo.NormalizeAngle(node.GetSegment(r2).GetSlopeAt(0.1) - inSlope);

            if (tc == ETurnCriteria.Straightest)
                angle = Math.Abs(angle);

            switch (tc)
            {
                case ETurnCriteria.Rightest:
                case ETurnCriteria.Straightest when angle < bestAngle:
                    if (angle < bestAngle)
                    {
                        bestAngle = angle;
                        bestRoute = r2;
                    }

                    break;

                case ETurnCriteria.Leftest:
                {
                    if (angle > bestAngle)
                    {
                        bestAngle = angle;
                        bestRoute = r2;
                    }

                    break;
                }
            }
        }

        return bestRoute;
    }
    
    // Useful for removing TIO precuts or calculating trim borders
    
    private static Segment GetSegmentPart(Segment segment, double distAlong, bool after)
    {
        var pt = segment.GetPointAt(distAlong / segment.Length);
        
        if (segment.IsCurved)
        {
            return after ? new Segment(pt, segment.Center, segment.B, segment.IsCCW)
                         : new Segment(segment.A, segment.Center, pt, segment.IsCCW);
        }
        else
        {
            return after ? new Segment(pt, segment.B)
                         : new Segment(segment.A, pt);
        }
    }

    /// <summary>
    /// Returns all routes of the node except the way back (inRoute's buddy), sorted by ascending
    /// normalized turn angle. Taken routes are included; callers check them.
    /// </summary>
    private CLRoute[] GetSortedTurns(CLNode node, double inSlope, CLRoute? inRoute)
    {
        _data.Clear();
        
        foreach (var r2 in node.Routes)
        {
            if (inRoute != null && r2 == inRoute.Buddy)    
                continue;

            double angle = Geo.NormalizeAngle(node.GetSegment(r2).GetSlopeAt(0.1) - inSlope);
            _data.Add(new VTuple<CLRoute, double>(r2, angle));
        }

        return _data.OrderBy(a => a.Item2)
                    .Select(a => a.Item1)
                    .ToArray();
    }

    /// <summary>
    /// A change to a child's intersections or center discards the group's cuts.
    /// </summary>
    private void OnPartToolingChanged(object sender, EProp prop)
    {
        if (EProp.IntersectsWith == prop || prop == EProp.Center)
            Dirty();
    }
    
    private void ResetRoutes()
    {
        if (_nodes == null)
            return;
        
        foreach (var node in Nodes)
            foreach (var route in node.Routes)
                route.ResetTaken();
    }

    /// <summary>
    /// Each distinct child tech is watched or unwatched once, even when several placements share
    /// it.
    /// </summary>
    internal void TrackChangesToTechs(bool untrackInstead)
    {
        if (untrackInstead)
            foreach (var a in mChildren.Select(a => a.Tech).Distinct())
                a.PUnwatch(OnPartToolingChanged);
        else
            foreach (var a in mChildren.Select(a => a.Tech).Distinct())
				a.PWatch(OnPartToolingChanged);
	}


	// Following commands form an atomic way to remove and re-add exactly the same steps via undo/redo. Editing api's
	// use such methods. ApplyStdFinishingRules() computes fully new set and thus is not included.

	public bool AddMicrojointAt(Point2 pt)
    {
        foreach (var step in AllTwinlineSteps)
        {
            if (step is CLLaserCut clc)
            {
	            var dist = MistAndTwinline_PathDistTo(clc.Path, pt);
				if (dist < 0)
					continue;

				if (clc.NanojointPts.Any(a => a.EQ(pt)))
                    continue;

                clc.AddNanojoint(dist);
                return true;
            }
            
            if (step is PlineCut pc)
            {
                var dist = MistAndTwinline_PathDistTo(pc.TraceOnHost, pt);    // full cut? pc.EndLie is -1

                // The distance measures along the trace, so a point at its very start does not
                // count as on the cut.
                if (dist > 1e-6)
                {
                    if (pc.IsFullCut && !pc.EndJoint)
                    {
                        pc.EndJoint = true;
                        pc.FixedApproachLie = (float) MistAndTwinline_PathDistTo(pc.EntityPline.Pline, pt);
                    }
                    else 
                    {
                        dist = MistAndTwinline_PathDistTo(pc.EntityPline.Pline, pt);
                        pc.Split((float)dist, Add, Remove).ToList();
                        RedoStepChain(pc.EntityPline);
                    }

                    return true;
                }
            }
        }

        return false;
    }
    
    /// <summary>
    /// Clears all finishings and applies the island rules again. Islands here are the single-step
    /// PlineCuts on non-outer plines that ComputePaths swapped in.
    /// </summary>
    public void ApplyStdFinishingRules()
    {
        ClearAllFinishings();
        
        List<Contour> islandContours = new();

        foreach (var clEntity in mOuters)
        {
            if (clEntity.Steps.Length == 1 && clEntity.Steps.First() is PlineCut { EntityPline.Pline: { IsOuter: false } } dc)
            {
                islandContours.Add(new Contour(this, dc.EntityPline, dc));
            }
        }

		if (islandContours.Count > 0)
            ApplyFinishingRules(islandContours);
	}

    /// <summary>
    /// Chooses by step shape: a CLLaserCut first step loses its nanojoints, and an entity with
    /// several steps loses its wirejoints. A single PlineCut loses its end joint and is unscrapped.
    /// A snapshot is iterated, so the calls may change mOuters.
    /// </summary>
    public void ClearAllFinishings()
    {
        foreach (var clEntity in mOuters.ToList())
        {
            if (clEntity.Steps.Length > 0)
            {
                if (clEntity.Steps.First() is CLLaserCut clc)
                {
                    clc.ClearNanojoints();                                          // TIO or manually cut CTC
                }
                else if (clEntity.Steps.Length > 1)
                {
                    RemoveWirejoints(clEntity.E2P);                                 // PCMT outer
                }
                else if (clEntity.Steps.First() is PlineCut pc)
                {
                    pc.EndJoint = false;                                            // TIO or CTC
                    Unscrap(clEntity.E2P);
                }
            }
        }
    }

    /// <summary>
    /// Compares placements pairwise in order, so the same parts in another order are not equal.
    /// </summary>
    public bool EQ(CLGroup other)
    {
        if (mChildren.Count != other.mChildren.Count)
            return false;

        for (int a = 0; a < mChildren.Count; a++)
        {
            if (!mChildren[a].EQ(other.mChildren[a]))
                return false;
        }

        return true;
    }
    
    /// <summary>
    /// Yields CLLaserCut nanojoint points and the end points of trace cuts that have an end joint.
    /// </summary>
    public IEnumerable<Point2> GetTwinlineMicrojointPoints()
    {
        foreach (var step in AllTwinlineSteps)
        {
            if (step is CLLaserCut c)
            {
                foreach (var a in c.NanojointPts)
                    yield return a;
            }
            else if (step is TraceCut { EndJoint: true } pc)
            {
                yield return pc.EntityPline.Pline.GetPointAt(pc.EndLie);
            }
        }
    }
    
    public int GetNanojointCount()
    {
        return AllTwinlineSteps.OfType<CLLaserCut>().Sum(a => a.NanojointPts.Count());
    }

    /// <summary>
    /// Returns the nearest point on any twin-line path. When no path exists, pt comes back
    /// unchanged.
    /// </summary>
    public Point2 GetClosestPointOnTwinlinePath(Point2 pt)
    {
        var closest = pt;
        double minDist = double.MaxValue;

        foreach (var path in AllTwinlinePaths)
        {
            var pt1 = path.GetClosestPoint(pt);
            double dist = pt.DistTo(pt1);

            if (dist < minDist)
            {
                closest = pt1;
                minDist = dist;
            }
        }

        return closest;
    }

    /// <summary>
    /// Keys truncate toward zero: X = 1.2345678 gives 1234567. Query points are mirrored into node
    /// space first when the graph is mirrored.
    /// </summary>
    internal bool IsEntombedNode(Point2 pt)
    {
        // Points are keyed to 1e-6 units in integer form so that node lookups are exact.
        _entombedPoints ??= Nodes.Where(a => a.IsEntombed)
                                 .Select(a => ((long)(a.Pt.X * 1e6), (long)(a.Pt.Y * 1e6)))
                                 .ToHashSet();

        if (mMirrored)
            pt *= Matrix2.VMirror;

        return _entombedPoints.Contains(((long)(pt.X * 1e6), (long)(pt.Y * 1e6)));
    }

    /// <summary>
    /// Same keying and mirroring as IsEntombedNode, over nodes marked on the outer during the TIO
    /// scan.
    /// </summary>
    internal bool IsOuterNode(Point2 pt)
    {
        _onOuterPoints ??= Nodes.Where(a => a.OnOuter)
                                 .Select(a => ((long)(a.Pt.X * 1e6), (long)(a.Pt.Y * 1e6)))
                                 .ToHashSet();

        if (mMirrored)
            pt *= Matrix2.VMirror;

        return _onOuterPoints.Contains(((long)(pt.X * 1e6), (long)(pt.Y * 1e6)));
    }

    /// <summary>
    /// Same keying and mirroring as IsEntombedNode, over junction nodes.
    /// </summary>
    internal bool IsJunctionPoint(Point2 pt)
    {
        _junctionPoints ??= Nodes.Where(a => a.IsJunctionNode)
                                 .Select(a => ((long)(a.Pt.X * 1e6), (long)(a.Pt.Y * 1e6)))
                                 .ToHashSet();

        if (mMirrored)
            pt *= Matrix2.VMirror;

        return _junctionPoints.Contains(((long)(pt.X * 1e6), (long)(pt.Y * 1e6)));
    }
    
    /// <summary>
    /// False once every CommonLine CLLaserCut has been replaced by a PlineCut in ComputePaths.
    /// Reading it runs ComputePaths.
    /// </summary>
    public bool IsTIO => AllTwinlineSteps.OfType<CLLaserCut>().Any(a => a.Type == CLLaserCut.EType.CommonLine);
    
    /// <summary>
    /// CommonLine cuts get automatic nanojoints. PlineCuts are split into twin-line pieces, but
    /// outer plines only when boundToSheet is set. Iterating an array copy lets splitting replace
    /// steps safely.
    /// </summary>
    public          void MakeOnePiece(bool boundToSheet, bool needsPreCleanup = true)
    {
        if (needsPreCleanup)
            ClearAllFinishings();
     
        foreach (var step in AllTwinlineSteps.ToArray())
        {
            if (step is CLLaserCut { Type: CLLaserCut.EType.CommonLine } clc)
            {
                clc.AutoNanjoints(true, !boundToSheet);
            }
            else if (step is PlineCut pc)
            {
                if (boundToSheet || !pc.EntityPline.Pline.IsOuter)
                {
                    pc.SplitForTwinlineContour(Add, Remove);
                    RedoStepChain(pc.EntityPline);
                }
            }
        }
    }

    /// <summary>
    /// Only closed non-outer twin-line plines without wirejoints get them. Islands that already
    /// have joints are left as they are.
    /// </summary>
    public void MicrojointAllIslands()
    {
        foreach (var clEntity in mOuters)
        {
            if (!clEntity.E2P.Pline.IsOuter && clEntity.E2P.Pline.IsClosed)
            {
                if (!HasWirejoints(clEntity.E2P))
                    IncreaseWirejoints(clEntity.E2P, false);
            }
        }
    }
    
    /// <summary>
    /// Removes the first joint found at pt. A PlineCut end joint on a full cut is cleared along
    /// with its fixed approach. On a partial cut, the step starting at that lie is removed, and
    /// this cut takes over its end lie.
    /// </summary>
    public bool RemoveMicrojointAt(Point2 pt)
    {
		foreach (var step in AllTwinlineSteps)
        {
            if (step is CLLaserCut clc)
            {
	            if (clc.RemoveNanojoint(pt))
                    return true;
	            
                continue;
            }
            
            if (step is PlineCut pc)
            {
                if (pc.EndJoint && pt.EQ(pc.EntityPline.Pline.GetPointAt(pc.EndLie)))
                {
                    if (pc.IsFullCut)
                    {
                        pc.EndJoint = false;
                        pc.FixedApproachLie = float.NaN;
                    }
                    else
                    {
                        var dummy = GetAllStepsOf(pc.Entity).OfType<PlineCut>()
                                                            .FirstOrDefault(a => a.StartLie.EQ(pc.EndLie));
                        
                        if (dummy != null)
                        {
                            pc.FixedEndLie = dummy.EndLie;
                            Remove(dummy);						// the step is auto-split
							RedoStepChain(pc.EntityPline);
                        }
                    }
                    
                    return true;
                }
            }  
        }

        return false;
    }
    
    /// <summary>
    /// Returns the segment index plus the lie within that segment, so a closest point at lie 0.25
    /// on segment 2 gives 2.25. Returns -1 when pt is not on the pline.
    /// </summary>
    private static double MistAndTwinline_PathDistTo(Pline pline, Point2 pt)
    {
        var closestPt = pline.GetClosestPoint(pt, out var segIdx);
        return closestPt.EQ(pt) ? segIdx + pline[segIdx].GetLie(closestPt) : -1;
    }

    #endregion
    
    #region Properties

    /// <summary>
    /// Sum of the child drawing areas; overlaps and placement are ignored.
    /// </summary>
    public double PartArea
    {
        get { return mChildren.Sum(a => a.Tech.DwgArea); }
    }

    public int PartCount
    {
        get { return mChildren.Count; }
    }

    /// <summary>
    /// Converts each placement to the arranger's placement type with the same tech, point, angle
    /// and mirror flag.
    /// </summary>
    public List<FlatArranger.Placement> PartPlacements
    {
        get { return mChildren.Select(a => new FlatArranger.Placement(a.Tech, a.Pt, a.Angle, a.Mirrored)).ToList(); }
    }


	#endregion
	
	#region Child Classes

	/// <summary>
	/// Places a part's step collection with a point, an angle and a mirror flag. Points are row
	/// vectors, so Xfm applies the mirror first, then the rotation, then the translation.
	/// </summary>
	public class Placement
	{
		private double        mAngle;
		private Point2        mPt;
		private bool          miMirrored;
		private IStepCollection mTech;

		public          Placement(IStepCollection tech, Point2 pt, double angle, bool mirrored)
		{
			// Only in the developer build: the tech must be a FlatTech whose drawing has an owner.
			if (BA.DeveloperMC)
	            if (tech is not FlatTech || tech.Dwg.Owner is null)
		            Except.Unexpected();

            mTech      = tech;
			mPt        = pt;
			mAngle     = angle;
			miMirrored = mirrored;
		}

		/// <summary>Does nothing.</summary>
		private Placement() { }

		public double Angle => mAngle;
		public Point2 Pt => mPt;
		public bool Mirrored => miMirrored;
		public IStepCollection Tech => mTech;
		
		public  Matrix2 Xfm
		{
			get
			{
				var mat = Matrix2.Identity;

				if (miMirrored)
				{
					var center = (Point2) Tech.Bound.Center;
					// The mirror flips about the horizontal line through the tech's bounding-box
					// center, so the part stays in place while flipping.
					mat *= Matrix2.Mirror(center, center + Vector2.XAxis);
				}

				return mat * Matrix2.Rotation(Angle) * Matrix2.Translation((Vector2)Pt);
			}
		}

		public  Matrix2 InvXfm
		{
			get
			{
				// Undoes Xfm in reverse order: translation, then rotation, then mirror.
				var mat = Matrix2.Translation(new Vector2(-Pt.X, -Pt.Y)) * Matrix2.Rotation(-Angle);

				if (miMirrored)
				{
					var center = (Point2) Tech.Bound.Center;
					mat *= Matrix2.Mirror(center, center + Vector2.XAxis).GetInverse();
				}

				return mat;
			}
		}

        public bool EQ(Placement other)
        {
	        // Points match within 0.001. Techs match by drawing owner, not by instance.
	        return Pt.EQ(other.Pt, 0.001)
                && Angle.EQ(other.Angle)
	            && this.Mirrored == other.Mirrored
                && this.Tech.Dwg.Owner == other.Tech.Dwg.Owner;
        }
       
        /// <summary>
        /// Composes this placement inside an owner placement. The point is rotated by the owner
        /// angle and offset by the owner point, and the angles add. The mirror flags combine by
        /// XOR, so two mirrored levels cancel.
        /// </summary>
        public FlatArranger.Placement Prepend(FlatArranger.Placement ownerPcmt)
        {
			var pt = ownerPcmt.Angle.IsZero() ? Pt : Pt.Rotate(ownerPcmt.Angle);
			return new (Tech, new (pt.X + ownerPcmt.Pt.X, pt.Y + ownerPcmt.Pt.Y), Angle + ownerPcmt.Angle, Mirrored ^ ownerPcmt.Mirrored);
        }
    }
    
    /// <summary>
    /// Work item for the part-wise walks. StartSeg is a lead-in for ComputePartWise, and
    /// FlipPartSide swaps the part side in traverse1.
    /// </summary>
    private class RestartData
    {
        public CLNode Node;
        public CLRoute Route;
        public Segment? StartSeg;
        public bool FlipPartSide;
    }

    /// <summary>
    /// Pairs a twin-line pline entity with its steps. The array is immutable, so edits build a new
    /// CLEntity.
    /// </summary>
    public readonly struct CLEntity
    {
        public readonly E2Pline          E2P;
        public readonly ImmutableArray<CutStep> Steps;

        public CLEntity(E2Pline e2p, ImmutableArray<CutStep> steps)
        {
            E2P      = e2p;
            Steps    = steps;
        }
    }

    private enum ETurnCriteria { Rightest, Leftest, Straightest }

	#endregion
}
