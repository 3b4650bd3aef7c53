/*
 * Arranges child placements, each putting a tech (a part or a nested arranger) on a sheet at a
 * point, an angle and an optional mirror. Entities, nest contours, outlines, plines, area and
 * counts are built by transforming each child's data with its placement matrix, recursing into
 * composite children. Events from the child list, from each placement and from each child's tech
 * set dirty flags and notify registered Adapters. Pending adapter work is processed before the
 * sequence is read. Collision checks mark overlapping or contained placements, optionally on
 * background tasks, and sequence post-processing applies per-placement step swaps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Flux;

using AError = ValueTuple<Pline, EContourType>;

public partial class FlatArranger : FlatTech, ICompositeFlatTech
{
    /// <summary>
    /// The Changed handler wires owner and watchers per item. The Modified handler invalidates
    /// derived data for the list as a whole.
    /// </summary>
    private AList<Placement> mChildren;
    /// <summary>
    /// Background task ids, allocated together the first time collisions run in the background.
    /// Zero means not yet allocated.
    /// </summary>
    private int _CollisionTaskId1;
    private int _CollisionTaskId2;
    private List<Adapter> mAdapters;
    /// <summary>
    /// Caches the top-level entities gathered per non-composite tech, keyed by reference, so
    /// placements sharing a tech gather it once and copy. It is cleared at the start of each
    /// GatherEntities.
    /// </summary>
    private Dictionary<IStepCollection, List<CutEntity>> _entityMap = new();

    public FlatArranger(CutConfig config) : base(new Drawing2(), config)
    {
        mChildren = new AList<Placement>();
        mAdapters = [];
        mChildren.Changed += OnChildrenChanged;
        mChildren.Modified += OnChildrenListModified;
    }

    /// <summary>
    /// Sets only mAdapters; PostLoad subscribes to mChildren and to each item, so the list must be
    /// filled before PostLoad runs.
    /// </summary>
    protected FlatArranger() { mAdapters = []; }

    [PostLoad]
    protected void PostLoad()
    {
        // Re-registers the same watchers OnChildrenChanged adds on insertion, for the children
        // present at load.
        base.PostLoad();
        foreach (var c in mChildren)
        {
            c.PWatch(OnChildPropChanged);
            c.Tech.PWatch(OnChildTechPropChanged);
        }

        mChildren.Changed += OnChildrenChanged;
        mChildren.Modified += OnChildrenListModified;
    }

    /// <summary>
    /// Recurses into each distinct nested arranger once before clearing this arranger's own
    /// children.
    /// </summary>
    internal void Removed()
    {
        foreach (var arrId in mChildren.Select(a => a.Tech).OfType<FlatArranger>().Distinct())
        {
            arrId.Removed();
        }

        mChildren.Clear();
    }

    protected IEnumerable<Adapter> Adapters => mAdapters;
    
    private bool _codeDirty = true;
    /// <summary>
    /// Setting true always marks the arranger Modified, even when already dirty. The event fires
    /// only on an actual change.
    /// </summary>
    public bool CodeDirty
    {
        get => _codeDirty;
        set
        {
            if (value) Modified = true;
            if (value == _codeDirty) return;
            _codeDirty = value;
            PFire(EProp.CodeDirty);
        }
    }

    private bool _collisionDirty = true;
    /// <summary>
    /// The event fires only when the flag becomes true, so clearing it is silent.
    /// </summary>
    public bool CollisionDirty
    {
        get => _collisionDirty;
        set
        {
            if (value == _collisionDirty) return;
            _collisionDirty = value;
            if (value) PFire(EProp.CollisionDirty);
        }
    }

    private EditTooling _EditToolingMode;
    /// <summary>
    /// Fires on every assignment, including assigning the same value or null when a session ends.
    /// </summary>
    public EditTooling EditToolingMode { get => _EditToolingMode;
        set
        {
            _EditToolingMode = value;
            PFire(EProp.EditToolingMode);
        }
    }

    private bool _ignoreChanges;
    public bool IgnoreChanges { get => _ignoreChanges;
        set => _ignoreChanges = value; }

    /// <summary>
    /// Composite children contribute their own PartArea recursively, others their tech's DwgArea.
    /// Example: a part of area 10 plus a nested arranger holding two parts of area 5 gives 20.
    /// </summary>
    public double PartArea
    {
        get
        {
            double area = 0;
            foreach (var pcmt in mChildren)
            {
                if (pcmt.OriginalTech is ICompositeFlatTech t)
                    area += t.PartArea;
                else
                    area += pcmt.Tech.DwgArea;
            }

            return area;
        }
    }

    /// <summary>
    /// Counts parts through nesting: one direct part plus a nested arranger with three parts gives
    /// 4.
    /// </summary>
    public int PartCount
    {
        get
        {
            int c = 0;
            foreach (var pcmt in mChildren)
            {
                if (pcmt.OriginalTech is ICompositeFlatTech t)
                    c += t.PartCount;
                else
                    c++;
            }

            return c;
        }
    }

    public IEnumerable<Part> PartsOnLayout => PartPlacements.Select(pcmt => pcmt.Tech.Dwg.Owner).NonNull().Distinct();

    /// <summary>
    /// Tallies placements per drawing owner, skipping null owners. Example: placements of P, P and
    /// Q give P to 2 and Q to 1.
    /// </summary>
    public Dictionary<Part, int> PartCounts
    {
        get
        {
            var d = new Dictionary<Part, int>();
            foreach (var part in PartPlacements.Select(pcmt => pcmt.Tech.Dwg.Owner).NonNull())
            {
                if (d.TryGetValue(part, out var c))
                    d[part] = c + 1;
                else
                    d.Add(part, 1);
            }

            return d;
        }
    }

    public AList<Placement> Children => mChildren;

    /// <summary>
    /// Flattens nested arrangers. Nested entries are new Placement objects from Prepend, expressed
    /// in this arranger's frame and not members of Children.
    /// </summary>
    public List<Placement> PartPlacements
    {
        get
        {
            var list = new List<Placement>();
            foreach (var pcmt in mChildren)
            {
                if (pcmt.OriginalTech is ICompositeFlatTech t)
                {
                    foreach (var pcmt2 in t.PartPlacements)
                    {
                        list.Add(pcmt2.Prepend(pcmt));
                    }
                }
                else
                {
                    list.Add(pcmt);
                }
            }

            return list;
        }
    }

    public override double CutLength => Children.Sum(a => a.Tech.CutLength) + base.CutLength;

    /// <summary>
    /// Normalizing first makes placements with equivalent edited techs share one instance, so the
    /// reference-keyed entity cache is hit for all of them.
    /// </summary>
    internal override IEnumerable<CutEntity> GatherEntities(bool iSplitPierceAndCut)
    {
        NormalizePcmtTechs();

        _entityMap.Clear();

        var list = new List<CutEntity>();
        foreach (var pcmt in mChildren)
        {
            foreach (var ent in GatherEntitiesOf(pcmt.Tech, iSplitPierceAndCut))
            {
                // Entities arrive in the tech's own frame. They are moved to layout coordinates
                // and tagged with their placement before topology runs.
                ent.Xform(pcmt);
                ent.Pcmt = pcmt;
                list.Add(ent);
            }
        }
        
        // Topology is computed over the children's entities only. The arranger's own entities are
        // appended afterwards and do not take part.
        TopologyComputer.ComputeTopology(list);

        list.AddRange(base.GatherEntities(iSplitPierceAndCut));

        list.ForEach(a => a.IsOnLayout = true);
        return list;
    }

    /// <summary>
    /// Starts from the arranger's own contours and appends each child's contours transformed by
    /// that child's placement matrix.
    /// </summary>
    internal override NestOutline ComputeNestOutline(bool partGapOffset, bool kerfWidthOffset, bool includeTooling)
    {
        var cons = new List<NestContour>(base.ComputeNestOutline(partGapOffset, kerfWidthOffset, includeTooling)
            .Contours);
        foreach (var pcmt in mChildren)
        {
            var part = pcmt.Tech;
            var xfm = pcmt.Xfm;
            cons.AddRange(part.ComputeNestOutline(partGapOffset, kerfWidthOffset, includeTooling).Contours
                .Select(a => a.Xformed(xfm)));
        }

        return new NestOutline(cons);
    }

    protected override IEnumerable<Pline> CollectPartCutOutlines()
    {
        foreach (var pcmt in mChildren)
        {
            var xfm = pcmt.Xfm;
            foreach (var pl in pcmt.Tech.PartCutOutlines)
            {
                // Each outline is cloned before Xform, so the transform applies to the copy.
                yield return pl.Clone().Xform(xfm);
            }
        }
    }

    public override IEnumerable<IStepCollection.PlineItem> CollectPlines(double minHoleSize = 0)
    {
        foreach (var item in base.CollectPlines(minHoleSize))
        {
            yield return item;
        }

        foreach (var pcmt in mChildren)
        {
            var xfm = pcmt.Xfm;
            // A zero minimum uses the tech's Plines property; any other value recollects with that
            // minimum.
            foreach (var item in minHoleSize == 0 ? pcmt.Tech.Plines : pcmt.Tech.CollectPlines(minHoleSize))
            {
                yield return item.XFormed(xfm);
            }
        }
    }

    protected override void MarkCodeDirty()
    {
        CodeDirty = true;
    }

    /// <summary>
    /// A laser sequencing change forces atoms to be regathered. Each adapter sees the change before
    /// the base class handles it.
    /// </summary>
    protected override void OnSettingsChanged(SH sh)
    {
        if (sh == SH.LaserSeq) NeedsGatherAtoms = true;
        foreach (var adapter in mAdapters)
        {
            adapter.OnSettingChanged(sh);
        }

        base.OnSettingsChanged(sh);
    }

    public override CutAtom[] Sequence
    {
        get
        {
            // Adapter work queued by child events is applied before each read, so the base
            // sequence reflects it.
            ProcessAdapters();
            return base.Sequence;
        }
    }

    protected virtual IEnumerable<AError> GetMisclaneousCollisionPlines() => Enumerable.Empty<AError>();

    public void ProcessAdapters()
    {
        foreach (var adapter in mAdapters)
            adapter.ProcessPending();
    }

    /// <summary>
    /// The flag is cleared first, so later calls do nothing until a child event sets it again.
    /// Every placement's IsColliding is reset, then set for each index reported by the intersection
    /// or containment search.
    /// </summary>
    public virtual void RecomputeCollisions(bool canComputeInBgrd = false)
    {
        if (!CollisionDirty) return;
        CollisionDirty = false;

        // Takes the smallest width or height over all part drawing bounds and passes it to
        // CollectPlines as the minimum. Example: parts 100 by 40 and 30 by 80 give 30. With no
        // parts it stays MaxValue.
        var minDistFromCorner = double.MaxValue;
        foreach (var part in PartsOnLayout)
            minDistFromCorner = Math.Min(minDistFromCorner, Math.Min(part.Dwg.Bound.Width, part.Dwg.Bound.Height));

        // Plines are collected once per distinct tech and then cloned and transformed for each
        // placement using it.
        var geoMap = new Dictionary<IStepCollection, List<IStepCollection.PlineItem>>();

        // One group per child, in child order, then one extra group of miscellaneous plines at
        // index mChildren.Count. That is why reported indexes at or above Count are ignored below.
        var intersectionGroups = new List<List<AError>>(mChildren.Count + 6);
        // Containment only considers PartGeo contours.
        var containmentGroups = new List<List<Pline>>(mChildren.Count);
        foreach (var pcmt in mChildren)
        {
            pcmt.IsColliding = false;
            var tech = pcmt.Tech;
            if (!geoMap.TryGetValue(tech, out var plines))
                geoMap.Add(tech, plines = [.. tech.CollectPlines(minDistFromCorner)]);

            var xfm = pcmt.Xfm;
            intersectionGroups.Add(
                plines.Select(a => new AError(a.Pline.Clone().Xform(xfm), a.ContourType)).ToList());
            containmentGroups.Add(plines.Where(a => a.ContourType == EContourType.PartGeo)
                .Select(a => a.Pline.Clone().Xform(xfm)).ToList());
        }

        intersectionGroups.Add(GetMisclaneousCollisionPlines().ToList());

        // The group count is children plus one, so the background path needs at least ten children
        // as well as the caller's permission.
        if (canComputeInBgrd && intersectionGroups.Count > 10)
        {
            if (_CollisionTaskId1 == 0)
            {
                _CollisionTaskId1 = BA.GetNewBgrdTaskId();
                _CollisionTaskId2 = BA.GetNewBgrdTaskId();
            }

            BA.BgrdExec(_CollisionTaskId1, ct =>
                {
                    var pic = new PlineIntersecter();
                    foreach (var a1 in pic.GetCollisionsImp(intersectionGroups.Select(a => a.Select(b => b.Item1).ToList()).ToList(), 0, (g, p, g2, p2)
                                 => !(intersectionGroups[g][p].Item2 is EContourType.OuterCut or EContourType.InnerCut
                                      && intersectionGroups[g2][p2].Item2 is EContourType.OuterCut or EContourType.InnerCut)))
                    {
                        // On cancellation the loop stops, and flags set before that point stay
                        // set.
                        if (ct.IsCancellationRequested) return;
                        if (a1 < mChildren.Count) (mChildren[a1]).IsColliding = true;
                    }
                }
            );

            BA.BgrdExec(_CollisionTaskId2, ct =>
                {
                    var pic = new PlineIntersecter();
                    foreach (var a in pic.GetContainmentsImp(containmentGroups))
                    {
                        if (ct.IsCancellationRequested) return;
                        if (a < mChildren.Count) (mChildren[a]).IsColliding = true;
                    }
                }
            );
            // Returns while the tasks may still run, so IsColliding flags can change after this
            // call.
            return;
        }

        // Same intersection and containment searches run synchronously.
        foreach (var a in PlineIntersecter.GetCollisions(intersectionGroups.Select(a => a.Select(b => b.Item1).ToList()).ToList(), 0, (g, p, g2, p2) =>
                     !(intersectionGroups[g][p].Item2 is EContourType.OuterCut or EContourType.InnerCut
                       && intersectionGroups[g2][p2].Item2 is EContourType.OuterCut or EContourType.InnerCut)))
        {
            if (a < mChildren.Count) (mChildren[a]).IsColliding = true;
        }

        foreach (var a in PlineIntersecter.GetContainments(containmentGroups))
        {
            if (a < mChildren.Count) (mChildren[a]).IsColliding = true;
        }}

    /// <summary>
    /// Nested arrangers are handled through their own ReplacePart. A direct part is switched to the
    /// replacer's CutTech, which drops any edited wrapper on it. The copy is needed because
    /// Supplant reinserts into Children.
    /// </summary>
    public void ReplacePart(Part replacee, Part replacer)
    {
        foreach (var pcmt in mChildren.ToArray())
        {
            if (pcmt.OriginalTech is FlatArranger arr)
                arr.ReplacePart(replacee, replacer);
            else if (pcmt.OriginalTech.Dwg.Owner == replacee)
                pcmt.Supplant(replacer.CutTech);
        }
    }

    /// <summary>
    /// IDs run from 1 in child order. PartID is shared by placements with the same root tech and
    /// numbered by first appearance. Example: techs A, B, A give IDs 1, 2, 3 and PartIDs 1, 2, 1.
    /// </summary>
    public void UpdatePlacementIDs()
    {
        var map = new Dictionary<IStepCollection, ushort>();
        ushort id1 = 1, id2 = 1;
        foreach (var pcmt in mChildren)
        {
            pcmt.ID = id2++;
            var tech = pcmt.OriginalTech;
            if (!map.TryGetValue(tech, out var id3))
                map[tech] = id3 = id1++;
            pcmt.PartID = id3;
        }
    }

    /// <summary>
    /// On a cache hit, each cached top-level entity is copied without routing, and the copies with
    /// their inners are yielded in the original gather order by _gatherIndex. On a miss, entities
    /// stream from the tech, and top-level ones are cached only once enumeration reaches the end
    /// and only for non-composite techs.
    /// </summary>
    private IEnumerable<CutEntity> GatherEntitiesOf(IStepCollection tech, bool iSplitPierceAndCut)
    {
        
        if (_entityMap.TryGetValue(tech, out var list))
        {
            var copies = list.Select(a => new CutEntity(a, retainRouting: false)).ToList();

            foreach (var ent in copies.SelectMany(a => a.AllInners).Concat(copies).OrderBy(a => a._gatherIndex))
                yield return ent;

            yield break;
        }

        var ots = new List<CutEntity>(1);
        var index = 0;
        foreach (var ent in tech.GatherEntities(iSplitPierceAndCut))
        {
            if (ent.Outer == null)
                ots.Add(ent);

            ent._gatherIndex = index++;

            yield return ent;
        }

        if (tech is not ICompositeFlatTech)
            _entityMap[tech] = ots;
    }

    /// <summary>
    /// Each ModFTech is reduced once. Every later placement using that same instance gets the
    /// result and drops out of the working list. The inner loop runs backwards so removals don't
    /// shift unvisited entries, and idx-- revisits the slot now holding the next item. Example: [M,
    /// P, M] becomes [P] after the first pass, then P is checked.
    /// </summary>
    private void NormalizePcmtTechs()
    {
        var pcmts = mChildren.ToList();
        for (int idx = 0; idx < pcmts.Count; idx++)
        {
            var pcmt = pcmts[idx];
            if (pcmt.Tech is ModFTech modTech)
            {
                var red = modTech.Reduced(true);
                for (int i = pcmts.Count - 1; i >= idx; i--)
                {
                    if (pcmts[i].Tech == modTech)
                    {
                        if (red != modTech)
                            pcmts[i].Supplant(red);
                        pcmts.RemoveAt(i);
                    }
                }

                idx--;
            }
        }
    }

    private void OnChildrenChanged(object sender, AListEventArgs e)
    {
        switch (e.Action)
        {
            case AListAction.Add:
                // Owner is set before the watchers, and Remove undoes the same steps in reverse
                // order.
                mChildren[e.Index].Owner = this;
                mChildren[e.Index].PWatch(OnChildPropChanged);
                mChildren[e.Index].Tech.PWatch(OnChildTechPropChanged);
                break;

            case AListAction.Remove:
                mChildren[e.Index].Tech.PUnwatch(OnChildTechPropChanged);
                mChildren[e.Index].PUnwatch(OnChildPropChanged);
                mChildren[e.Index].Owner = null;
                break;
        }
    }

    private void OnChildrenListModified(object sender)
    {
        // Either suppression flag skips all invalidation and notification for list changes.
        if (IgnoreSeqDirtyCalls || _ignoreChanges) return;
        OutlineDirty();
        PlinesDirty();
        foreach (var adapter in mAdapters)
            adapter.OnChildAddedRemoved();
        NeedsGatherAtoms = true;
        CollisionDirty = true;
        PFire(EProp.ChildrenPlacements);
    }

    private void OnChildPropChanged(object sender, EProp prop)
    {
        // Events from a moving placement are ignored. When IsMoving turns false, the flag is
        // cleared before the event fires, so that IsMoving event passes and triggers one full
        // invalidation for the whole drag.
        if (sender is Placement pcmt && !pcmt.IsMoving)
        {
            switch (prop)
            {
                case EProp.IsMoving:
                case EProp.Transform:
                    OutlineDirty();
                    PlinesDirty();
                    foreach (var adapter in mAdapters)
                        adapter.OnChildMoved();
                    NeedsGatherAtoms = true;
                    CollisionDirty = true;
                    PFire(EProp.ChildMoved);
                    break;
            }
        }
    }

    private void OnChildTechPropChanged(object? sender, EProp prop)
    {
        switch (prop)
        {
            // A bound change only invalidates the outline and code. Pline changes also affect
            // collisions and adapters, and step changes only need atoms regathered.
            case EProp.Bound:
                OutlineDirty();
                CodeDirty = true;
                break;

            case EProp.Plines:
                PlinesDirty();
                foreach (var adapter in mAdapters)
                    adapter.OnChildToolingChanged();
                CollisionDirty = true;
                CodeDirty = true;
                break;

            case EProp.CutSteps:
                NeedsGatherAtoms = true;
                break;

            case EProp.CodeDirty:
                CodeDirty = true;
                break;
        }
    }

    /// <summary>
    /// Steps cloned in PreProcessAtom are declone through one shared map, then each child applies
    /// its registered swaps. Swapped placements with identical edited techs are made to share one
    /// instance. Example: swapped [A, B, C] with C identical to A leaves C using A's tech.
    /// Collisions are recomputed last when steps may be changed.
    /// </summary>
    protected override void PostProcessSeq(CutAtom[] seq)
    {
        base.PostProcessSeq(seq);

        var map = new List<CutStep>();
        foreach (var atom in seq)
        {
            atom.DecloneStep(map);
        }

        var swapped = new List<Placement>();
        // A copy, because ExecuteStepSwaps calls Supplant, which reinserts the placement in
        // Children.
        foreach (var pcmtId in mChildren.ToList())
        {
            if (pcmtId.ExecuteStepSwaps())
            {
                swapped.Add(pcmtId);
            }
        }

        for (int i = 0; i < swapped.Count - 1; i++)
        {
            var tech = swapped[i].Tech as ModFTech;
            if (tech != null)
            {
                for (int j = swapped.Count - 1; j > i; j--)
                {
                    var pcmt = swapped[j];
                    if (tech.IsIdentical(pcmt.Tech as ModFTech))
                    {
                        pcmt.Supplant(tech);
                        swapped.RemoveAt(j);
                    }
                }
            }
        }

        if (CanModifyStepsWhileSeqOrRouting)
            RecomputeCollisions();
    }

    protected override void PreProcessAtom(CutAtom atom)
    {
        var ls = Config.SettingsLaserSeq.LaserSeq;
        // Cloning and base pre-processing happen when the atom has no placement, when sequencing
        // is not partwise, or when the placement's tech allows recomputation and the mode is not
        // PartwiseNative. Otherwise the atom keeps the part's own step.
        if (atom.Entity.Pcmt == null || !ls.IsPartwise() || (atom.Entity.Pcmt.Tech.TryRecomputeSeqOnLayout && ls != Sheaf.ELaserSeq.PartwiseNative))
        {
            atom.CloneStep();
            base.PreProcessAtom(atom);
        }
    }
    
    /// <summary>
    /// An adapter belongs to at most one arranger: Attach throws when already attached, and Detach
    /// does nothing when not attached. The arranger calls the virtual hooks from its event handlers
    /// and before reading the sequence.
    /// </summary>
    public abstract class Adapter
    {
        private FlatArranger? mOwner;
        public FlatArranger? Owner => mOwner;

        protected virtual void Attach(FlatArranger owner)
        {
            if (mOwner != null) throw new Exception("Adapter already attached");
            mOwner = owner;
            mOwner.mAdapters.Add(this);
        }

        public virtual void Detach()
        {
            if (mOwner != null)
            {
                mOwner.mAdapters.Remove(this);
                mOwner = null;
            }
        }

        public virtual void OnChildAddedRemoved()
        {
        }

        public virtual void OnChildMoved()
        {
        }

        public virtual void OnChildToolingChanged()
        {
        }

        public virtual void OnSettingChanged(SH sh)
        {
        }

        public virtual void ProcessPending()
        {
        }
    }

    public sealed class Placement : INotifyPropChanged
    {
        /// <summary>
        /// PostLoad clears Moving, Selected and Disabled, so only Colliding, GrainMismatch and
        /// MirroredHorizontally survive a reload.
        /// </summary>
        [Flags]
        private enum EFlags
        {
            Selected = 0x01,
            Colliding = 0x02,
            Moving = 0x04,
            Disabled = 0x08,
            GrainMismatch = 0x10,
            MirroredHorizontally = 0x20,
        }

        private IStepCollection mTech;
        private Point2 mPt;
        private double mAngle;
        private FlatArranger? mOwner;
        private ushort _partID;
        private ushort _id;
        /// <summary>
        /// Swaps are stored flat as remove, add pairs. _atoms holds the atom each pair was
        /// registered at.
        /// </summary>
        private List<CutStep>? _changedSteps;
        private List<CutAtom>? _atoms;

        public Placement(IStepCollection tech, Point2 pt, double angle)
        {
            mTech = tech;
            mPt = pt;
            mAngle = Geo.NormalizeAngle(angle);
        }

        public Placement(IStepCollection tech, Point2 pt, double angle, bool iMirrored) : this(tech, pt, angle)
        {
            if (iMirrored)
                mFlags |= EFlags.MirroredHorizontally;
        }

        private Placement()
        {
        }

        [PostLoad]
        private void PostLoad()
        {
            if (mOwner != null)
            {
                if (mTech is ModFTech mt)
                    mt.Original.PWatch(OriginalTechChanged);

                if (OriginalTech is CLGroup grp)
                    grp.TrackChangesToTechs(false);
            }

            mFlags &= ~(EFlags.Moving | EFlags.Selected | EFlags.Disabled);
        }

        /// <summary>
        /// Unwraps nested wrappers to the root. Example: a ModFTech wrapping a ModFTech wrapping T
        /// gives T.
        /// </summary>
        public IStepCollection OriginalTech
        {
            get
            {
                var tech = Tech;
                while (tech is ModFTech mt) tech = mt.Original;
                return tech;
            }
        }

        public IStepCollection Tech
        {
            get => mTech;
            private set => Supplant(value);
        }

        public Point2 Pt
        {
            get => mPt;
            set
            {
                mPt = value;
                PFire(EProp.Transform);
            }
        }

        public double Angle
        {
            get => mAngle;
            set
            {
                mAngle = Geo.NormalizeAngle(value);
                PFire(EProp.Transform);
            }
        }

        public IEnumerable<Pline> PartOutlines
        {
            get
            {
                var xfm = Xfm;
                return Tech.PartOutlines.Select(a => a.Clone().Xform(xfm));
            }
        }

        /// <summary>
        /// On attach, the wrapper's Original is watched so its changes reach OriginalTechChanged;
        /// on detach, the watch is removed. A CLGroup tracks tech changes only while detached.
        /// </summary>
        public FlatArranger? Owner
        {
            get => mOwner;
            set
            {
                if (mOwner != value)
                {
                    if (mOwner != null && value != null) Except.Unexpected();

                    if (Tech is ModFTech mt)
                    {
                        if (value == null)
                            mt.Original.PUnwatch(OriginalTechChanged);
                        else
                            mt.Original.PWatch(OriginalTechChanged);
                    }

                    if (OriginalTech is CLGroup grp)
                        grp.TrackChangesToTechs(value == null);

                    mOwner = value;
                }
            }
        }

        private EFlags mFlags;

        private PropChangedHandler? mPCHandler;

        /// <summary>
        /// Mirrors across the horizontal line through the tech's bound centre, then rotates about
        /// the origin, then translates, in that order because points are multiplied on the left, as
        /// in pt *= InvXfm.
        /// </summary>
        public Matrix2 Xfm
        {
            get
            {
                var mat = Matrix2.Identity;
                if (mFlags.HasFlag(EFlags.MirroredHorizontally))
                {
                    var cen = (Point2)Tech.Bound.Center;
                    mat *= Matrix2.Mirror(cen, cen + Vector2.XAxis);
                }

                return mat * Matrix2.Rotation(Angle) * Matrix2.Translation((Vector2)Pt);
            }
        }

        /// <summary>
        /// Applies the inverse steps in reverse order: untranslate, unrotate, then undo the mirror.
        /// </summary>
        public Matrix2 InvXfm
        {
            get
            {
                var mat = Matrix2.Translation(new Vector2(-Pt.X, -Pt.Y)) * Matrix2.Rotation(-Angle);
                if (mFlags.HasFlag(EFlags.MirroredHorizontally))
                {
                    var cen = (Point2)Tech.Bound.Center;
                    mat *= Matrix2.Mirror(cen, cen + Vector2.XAxis).GetInverse();
                }

                return mat;
            }
        }

        public bool Mirrored => mFlags.HasFlag(EFlags.MirroredHorizontally);

        public bool IsColliding
        {
            get => (mFlags & EFlags.Colliding) != 0;
            set
            {
                if (value == IsColliding) return;
                if (value)
                    mFlags |= EFlags.Colliding;
                else
                    mFlags &= ~EFlags.Colliding;
                PFire(EProp.IsColliding);
            }
        }

        public bool IsSelected
        {
            get => (mFlags & EFlags.Selected) != 0;
            set
            {
                if (value == IsSelected) return;
                if (value)
                    mFlags |= EFlags.Selected;
                else
                    mFlags &= ~EFlags.Selected;
                PFire(EProp.IsSelected);
            }
        }

        public bool IsMoving
        {
            get => (mFlags & EFlags.Moving) != 0;
            set
            {
                if (value == IsMoving) return;
                if (value)
                    mFlags |= EFlags.Moving;
                else
                    mFlags &= ~EFlags.Moving;
                PFire(EProp.IsMoving);
            }
        }

        public bool IsDisabled
        {
            get => (mFlags & EFlags.Disabled) != 0;
            set
            {
                if (value == IsDisabled) return;
                if (value)
                    mFlags |= EFlags.Disabled;
                else
                    mFlags &= ~EFlags.Disabled;
                PFire(EProp.IsDisabled);
            }
        }

        public bool IsPartPlacement =>
            OriginalTech.Dwg.Owner != null && OriginalTech is not ICompositeFlatTech;

        public bool GrainMismatch
        {
            get => (mFlags & EFlags.GrainMismatch) != 0;
            internal set
            {
                if (value == GrainMismatch) return;
                if (value)
                    mFlags |= EFlags.GrainMismatch;
                else
                    mFlags &= ~EFlags.GrainMismatch;
                PFire(EProp.GrainMismatch);
            }
        }

        public ushort PartID { get => _partID; set => _partID = value; }

        public string? PartName => OriginalTech.Dwg.Owner?.Info.Name;

        public ushort ID { get => _id; set => _id = value; }

        /// <summary>
        /// Toggles the horizontal mirror. For a vertical mirror it also turns a half turn, shifting
        /// mPt by the difference of the origin rotated about the bound centre at the new and old
        /// angles, so that centre stays put. Fields are set directly, so Transform fires once.
        /// </summary>
        public void Mirror(bool iVertcal)
        {
            if (mFlags.HasFlag(EFlags.MirroredHorizontally))
                mFlags &= ~EFlags.MirroredHorizontally;
            else
                mFlags |= EFlags.MirroredHorizontally;

            if (iVertcal)
            {
                var angle = Math.PI;
                var cen = Tech.Bound.Center;
                mPt += Point2.Zero.Rotate(cen, angle + mAngle) - Point2.Zero.Rotate(cen, mAngle);
                mAngle += angle;
            }

            PFire(EProp.Transform);
        }

        /// <summary>
        /// The point is mapped into the tech's frame. dist is the smallest distance to any part
        /// outline that contains it, and the result is false when none contains it.
        /// </summary>
        public bool Contains(Point2 pt, out double dist)
        {
            pt *= InvXfm;

            dist = double.MaxValue;
            foreach (var pl in Tech.PartOutlines)
            {
                if (pl.QContains(pt))
                {
                    var dist2 = pl.DistTo(pt);
                    if (dist2 < dist)
                        dist = dist2;
                }
            }

            return dist < double.MaxValue;
        }

        /// <summary>
        /// Rounded to six decimals so EQ and ToString treat tiny floating differences as equal.
        /// </summary>
        double XRound => Math.Round(Pt.X, 6);
        double YRound => Math.Round(Pt.Y, 6);
        double AngleRound => Math.Round(Angle, 6);

        public bool EQ(Placement other) =>
            Tech == other.Tech && XRound == other.XRound && YRound == other.YRound && AngleRound == other.AngleRound;

        void OriginalTechChanged(object? sender, EProp prop)
        {
            if (prop == EProp.Plines || prop == EProp.CodeDirty)
            {
                // The cast holds because this handler is only registered while mTech is a
                // ModFTech. A source pline or code change discards the edited wrapper, with a
                // warning if it had user changes.
                var dirty = ((ModFTech)mTech).HasUserChanges;
                Supplant(OriginalTech);
                if (dirty) FX.OutNoQuickRepeats(EOut.Warning, 6026);
            }
        }

        /// <summary>
        /// Applies the queued pairs to a fresh editable wrapper, reduces it and switches to the
        /// result. Each registered atom is then pointed at an identical step in the reduced tech,
        /// or keeps its own step. Returns false when nothing was queued.
        /// </summary>
        internal bool ExecuteStepSwaps()
        {
            if (_changedSteps == null) return false;
            var tech = new ModFTech(Tech) { Editable = true };
            for (int i = 0; i < _changedSteps.Count; i += 2)
            {
                tech.Remove(_changedSteps[i]);
                tech.Add(_changedSteps[i + 1]);
            }

            _changedSteps = null;

            var red = tech.Reduced(false);
            Supplant(red);

            foreach (var atom in _atoms)
            {
                atom.Step = red.GetAllStepsOf(atom.Step.Entity).FirstOrDefault(a => a.IsIdentical(atom.Step)) ??
                            atom.Step;
            }

            _atoms = null;

            return true;
        }

        /// <summary>
        /// Uses all plines, including tooling. GetBoundSansTooling uses only part outlines, and
        /// GetNestBound uses the nest outline.
        /// </summary>
        public Bound2 GetBound() =>
            new Outline(Tech.Plines.Select(a => a.Pline)).Xform(Xfm).Bound;

        public Bound2d GetBoundExact() =>
            new Outline(Tech.Plines.Select(a => a.Pline)).Xform(Xfm).ExactBound;

        public Bound2 GetBoundSansTooling() =>
            new Outline(Tech.PartOutlines).Xform(Xfm).Bound;

        public Bound2d GetNestBound() =>
            Tech.NestOutline.OriginalOutline.Xform(Xfm).ExactBound;

        public Placement Prepend(Placement ownerPcmt)
        {
            // Composes this placement into the owner's frame. Angles add and mirrors combine by
            // XOR: angles 0.5 and 1.0 give 1.5, and mirrored in both gives not mirrored.
            var pt = ownerPcmt.Angle.IsZero() ? Pt : Pt.Rotate(ownerPcmt.Angle);
            return new Placement(Tech, new Point2(pt.X + ownerPcmt.Pt.X, pt.Y + ownerPcmt.Pt.Y),
                Angle + ownerPcmt.Angle, Mirrored ^ ownerPcmt.Mirrored);
        }

        /// <summary>
        /// Remove is appended before add, so ExecuteStepSwaps finds each pair at i and i + 1.
        /// </summary>
        internal void RegisterStepSwap(CutAtom atomAt, CutStep remove, CutStep add)
        {
            _changedSteps ??= [];
            _changedSteps.AddM(remove, add);
            _atoms ??= [];
            _atoms.Add(atomAt);
        }

        /// <summary>
        /// Returns the former index, or -1 when the placement has no owner or is not in its
        /// children.
        /// </summary>
        public int Remove()
        {
            if (Owner == null) return -1;
            var index = Owner.Children.IndexOf(this);
            if (index >= 0) Owner.Children.RemoveAt(index);
            return index;
        }

        /// <summary>
        /// The pivot is mapped into the local frame, and Pt moves by the same construction Mirror
        /// uses before the angle is added. The Angle setter normalizes the result.
        /// </summary>
        public void RotateAbout(Point2 ptAt, double angle)
        {
            var ptAt2 = ptAt * InvXfm;
            Pt += Point2.Zero.Rotate(ptAt2, angle + Angle) - Point2.Zero.Rotate(ptAt2, Angle);
            Angle += angle;
        }

        /// <summary>
        /// Ignores position: only the root tech reference and the rounded angle must match.
        /// </summary>
        public bool Similar(Placement other) =>
            OriginalTech == other.OriginalTech && AngleRound == other.AngleRound;

        /// <summary>
        /// Reinserts at the same index, so the list's change events fire for this placement as for
        /// any removal and insertion.
        /// </summary>
        public void Supplant(IStepCollection tech)
        {
            if (tech == mTech) return;
            var owner = Owner;
            var ind = Remove();
            mTech = tech;
            owner.Children.Insert(ind, this);
        }

        public override string ToString() =>
            $"{XRound},{YRound},{AngleRound}";
        
        public void PWatch(PropChangedHandler handler, [CallerFilePath] string? file = "",
            [CallerLineNumber] int line = 0)
        {
            BA.PWatch(ref mPCHandler, handler, file, line);
        }

        public void PUnwatch(PropChangedHandler handler)
        {
            BA.PUnwatch(ref mPCHandler, handler);
        }

        public void PFire(EProp prop)
        {
            mPCHandler.Fire(this, prop);
        }
    }
}
