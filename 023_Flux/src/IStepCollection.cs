/*
 * Holds the tooling steps of one drawing and turns them into an ordered, routed sequence of cut
 * atoms. It also keeps the plines, nesting outlines, part outlines and coverage states that depend
 * on those steps. Add, Remove, step events and settings events clear those caches and raise bits
 * in SeqFlags; reading Sequence then runs only the pending stages, in order: gather atoms, set
 * frames, sort, route, post-process. Raising one stage's flag also raises the flags of every stage
 * after it, and IgnoreSeqDirtyCalls is held true while the stages run, so step edits made by the
 * stages do not dirty the sequence again. CutSeqManager reorders a computed sequence by hand and
 * reroutes only the touched range, while Contour and the tipping methods judge how cut pieces rest
 * on the slats.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Collections.Concurrent;

namespace Flux
{
    /// <summary>
    /// The rest of the class reads steps only through AllSteps and GetAllStepsOf, which derived
    /// classes supply; caches and coverage states are refreshed through Add and Remove.
    /// </summary>
    public abstract class IStepCollection : INotifyPropChanged
    {
        /// <summary>
        /// Non-null only while RecomputeSeqWithPath forces a sequence; during that time
        /// DoSequencing orders atoms by where their midpoints project onto this path instead of by
        /// sort keys.
        /// </summary>
        protected Pline _seqPath;
        /// <summary>Area of the drawing that needs to be cut. Cut holes and outer area.</summary>
        private double mDwgArea;
        /// <summary>
        /// Created on the first read of CompOnce and kept for the object's life, so its
        /// point-in-pline testers are reused across calls.
        /// </summary>
        ComputeOnce _cache;
        readonly CutConfig mConfig;
        /// <summary>
        /// Set to true by MarkCodeDirty whenever a sequence stage is dirtied or CutSeqManager
        /// reroutes.
        /// </summary>
        bool _modified; // internal flag. UI doesn't access

        /// <summary>
        /// The dwg in question. 
        /// <para>SequenceMarker layer entities indicate the sequence at some place</para>
        /// <para>ApproachMarker layer entities indicate that the very next cut should be the cut on the pline containing the "marker" and that the "marker" is the approach point</para>
        /// <para>Forming tooling entities will also be in the dwg like draw tools are for laser</para>
        /// <para>If null then the tooling stream can't be produced.</para>
        /// </summary>
        private Drawing2 mDwg;

        /// <summary>
        /// The last computed sequence. While it is null, the next Sequence read resets SeqFlags to
        /// NeedsAll so every stage runs.
        /// </summary>
        CutAtom[] mSeq;

        /// <summary>
        /// While true, setting any Needs* property to true does nothing: no flag, no event and no
        /// MarkCodeDirty. Sequence and CutSeqManager.Update hold it true through PropMemo, so steps
        /// changed by preprocessing or routing do not mark the sequence dirty again while it is
        /// being computed.
        /// </summary>
        protected bool IgnoreSeqDirtyCalls;

        bool mRetainNativeSeq = !BA.Testing;

        /// <summary>
        /// Cache of CollectPlines with the default hole size, cleared by PlinesDirty.
        /// </summary>
        List<PlineItem> _plines;
        /// <summary>
        /// This outline and the part cut outlines below are rebuilt lazily, and OutlineDirty clears
        /// both.
        /// </summary>
        NestOutline _nestOutline;
        Pline[] _partCutOutlines;
        /// <summary>
        /// When allocated it holds one slot per EDir9 value, indexed by the enum's integer value;
        /// CacheDirectedSequence decides whether it exists.
        /// </summary>
        CutAtom[][] _seqCache = null;
        PropChangedHandler mPCHandler;
        protected List<ProgOutput> _outputs;
        /// <summary>
        /// Per-entity results of GetNestingPlines, cleared together with the pline cache.
        /// </summary>
        Dictionary<E2Pline, List<(Pline Pline, NestContour.EType SegType)>> _nestingPlines = new();
        /// <summary>
        /// Refilled by SetAtomSortKeys just before each sort; CompareAtom walks it in order.
        /// </summary>
        List<CutAtom.ESort> _sortKeys = new();
        /// <summary>
        /// Zero means the sequence is ready; starting at NeedsAll makes the first Sequence read run
        /// every stage.
        /// </summary>
        protected ESeqFlags SeqFlags = ESeqFlags.NeedsAll;

        #region Prog utilities
        /// <summary>
        /// Creates the report and time-study outputs only when there are none yet or regeneration
        /// is forced, so a repeat call keeps the existing outputs.
        /// </summary>
        public virtual void GenAllOutputs(bool forceRegenerate = false)
        {
            if (_outputs == null || forceRegenerate)
            {
                _outputs = new()
                {
                    new(ProgOutput.EKind.Report),
                    new(ProgOutput.EKind.Timestudy)
                };
            }
        }

        /// <summary>
        /// Yields nothing until GenAllOutputs has run.
        /// </summary>
        public IEnumerable<ProgOutput> Outputs { get { if (_outputs != null) { foreach (var op in _outputs) { yield return op; } } } }
        #endregion
        #region CoverageUtilities
        /// <summary>
        /// Works out which parts of a pline no step covers. It returns null when coverage is
        /// complete, a one-item list holding a clone of the whole pline when nothing covers it, and
        /// otherwise the uncovered pieces. Lies are positions along the pline: the integer part is
        /// the segment index and the fraction is the position within that segment.
        /// </summary>
        private List<Pline> ComputeUntooledSegs(E2Pline e2p)
        {
            var pl = e2p.Pline;
            Coverage cvrg = new(pl);
            foreach (var step in GetAllStepsOf(e2p))
            {
                // A full cut or a slug-out covers the whole contour, so the loop stops here. The
                // method then returns null without looking at other steps or at sheared margins.
                if (step.IsFullCut || (step.Flags & ESFlags.Slugout) != 0)
                {
                    cvrg.IsComplete = true; break;
                }
                switch (step)
                {
                    case TraceCut tc:
                        double t1 = tc.StartLie, t2 = tc.EndLie;
                        if (tc.ClockwiseCut) { BA.Swap(ref t1, ref t2); }
                        // A range that runs backwards wraps past the pline's end and is stored as
                        // two fragments. Example: on a four-segment contour, t1 = 3.5 and t2 = 0.5
                        // add 3.5..4 and 0..0.5.
                        if (t2 < t1)
                        {
                            cvrg.AddFrag(t1, pl.Count);
                            cvrg.AddFrag(0, t2);
                        }
                        else
                            cvrg.AddFrag(t1, t2);
                        continue;

                    // Punches cover by their outline shapes rather than by lie ranges.
                    case PunchStep ps:
                        cvrg.Cover(ps.Outline);
                        continue;
                }
            }

            // On a sheared sheet the edges within the configured margins need no cut, so those
            // stretches of the single outer contour also count as covered.
            if (Config.Settings.ShearedSheet && e2p.Pline.IsOuter && Dwg.HasOneOuterPline)
            {
                var l = CutLib.ShearedLies(e2p.Pline, Config.Settings.ShearedSheetMargins);
                // ShearedLies returns lies in start/end pairs, hence the step of two; each pair
                // wraps the same way as a trace cut range.
                for (int j = 0; j < l.Count; j += 2)
                {
                    double lie1 = l[j], lie2 = l[j + 1];
                    if (lie2 < lie1)
                    {
                        cvrg.AddFrag(lie1, pl.Count);
                        cvrg.AddFrag(0, lie2);
                    }
                    else
                        cvrg.AddFrag(lie1, lie2);
                }
            }

            if (cvrg.IsComplete)
                return null;
            if (cvrg.IsEmpty)
                return new() { pl.Clone() };
            // Inverse turns the covered fragments into the uncovered ones, which are returned as
            // pline pieces.
            return cvrg.Inverse.GetCoveredShape();
        }
        #endregion

        /// <summary>
        /// Subscribes to the config so that settings edits reach OnSettingsChanged.
        /// </summary>
        public IStepCollection(Drawing2 dwg, CutConfig config)
        {
            mDwg = dwg;
            mConfig = config;
            config.PWatch(OnSettingsChanged);
        }

        /// <summary>
        /// Builds an instance with no drawing, config or subscriptions; PostLoad adds the
        /// subscriptions afterwards.
        /// </summary>
        protected IStepCollection()
        {
        }

        #region PostLoad and Export
        /// <summary>
        /// Redoes the watches that the public constructor and Add would make: the config for
        /// settings changes and every existing step for step changes. It needs mConfig to be set by
        /// the time it runs.
        /// </summary>
        [PostLoad]
        protected void PostLoad()
        {
            mConfig.PWatch(OnSettingsChanged);
            // start watching every step for mods
            foreach (var step in AllSteps)
            {
                step.PWatch(OnStepChanged);
            }
        }

        #endregion
        #region Prop
        /// <summary>
        /// A lazily summed drawing area, where zero stands for not yet computed, so a drawing whose
        /// real area is zero is summed again on each read. Only closed plines whose steps are all
        /// LaserPathCut with CC.LaserOp 0 count, and All is true for a pline with no steps. Outers
        /// add and holes subtract: a 100 x 50 outer with a 10 x 10 hole gives 4900.
        /// </summary>
        public double DwgArea
        {
            get
            {
                if (mDwgArea == 0)
                {
                    mDwgArea = Dwg.ClosedPlines.Where(a => GetAllStepsOf(a).All(b => b is LaserPathCut { CC.LaserOp: 0 })).Sum(a => a.Pline.Area * (a.Pline.IsOuter ? 1 : -1));
                }
                return mDwgArea;
            }
        }

        public virtual double CutLength { get { return AllSteps.OfType<LaserPathCut>().Sum(s => s.CutLength); } }

        public int HitCount { get { return AllSteps.OfType<PunchStep>().Sum(a => a.HitCount); } }

        /// <summary>
        /// Overriding this to false makes PreProcessSeq do nothing, and it keeps DoRouting from
        /// flagging thin long parts or moving pierce points; the freedom check then runs without
        /// changing steps.
        /// </summary>
        protected virtual bool CanModifyStepsWhileSeqOrRouting { get { return true; } }

        /// <summary>
        /// SetupFrames passes the negation of this to ComputeNFrame, so true defers the frame
        /// decision.
        /// </summary>
        protected virtual bool RepositionLate { get { return false; } }

        public ComputeOnce CompOnce
        {
            get
            {
                if (_cache == null)
                    _cache = new ComputeOnce();
                return _cache;
            }
        }

        public CutConfig Config
        {
            get { return mConfig; }
        }

        /// <summary>
        /// Built with the part gap, the kerf width and the step tooling all included; OutlineDirty
        /// clears it.
        /// </summary>
        public NestOutline NestOutline { get { return _nestOutline ??= ComputeNestOutline(true, true, true); } }

        /// <summary>Plines of parts that will come out as parts after cutting/tooling process. Intrusion contours are not included</summary>
        public IEnumerable<Pline> PartOutlines
        {
            // Reads the cached Plines, where tooling shapes carry IsPartContour false, so only
            // real part contours remain.
            get { return Plines.Where(a => a.IsOuter && a.IsPartContour && a.Pline.IsClosed).Select(a => a.Pline); }
        }

        /// <summary>
        /// Frozen copies of CollectPartCutOutlines, cached until OutlineDirty.
        /// </summary>
        public IEnumerable<Pline> PartCutOutlines
        {
            get
            {
                if (_partCutOutlines == null)
                    _partCutOutlines = CollectPartCutOutlines().Select(a => a.Freeze()).ToArray();
                return _partCutOutlines;
            }
        }

        /// <summary>Implementations prioritise native sequencing if implemented</summary>
        public bool RetainNativeSeq { get { return mRetainNativeSeq; } set { mRetainNativeSeq = value; } }

        /// <summary>
        /// Reading Sequence here computes any pending stages; the &amp;&amp; keeps that from
        /// happening while the native sequence is retained.
        /// </summary>
        public bool TryRecomputeSeqOnLayout { get { return !mRetainNativeSeq && Sequence.Length < 500; } }

        /// <summary>
        /// Falls back to the default unit when the drawing has no owner.
        /// </summary>
        public virtual EUnit Unit { get { return mDwg.Owner?.Info.Unit ?? FX.DefaultUnit; } }

        public bool IsSequenceReady { get { return SeqFlags == 0; } }

        /// <summary>
        /// Setting it true raises all four stage flags, because newly gathered atoms invalidate
        /// frames, order and routes. Setting it false clears only its own bit.
        /// </summary>
        protected bool NeedsGatherAtoms
        {
            get { return SeqFlags.HasFlag(ESeqFlags.NeedsGatherAtoms); }
            set
            {
                if (value)
                {
                    if (!IgnoreSeqDirtyCalls)
                    {
                        SeqFlags |= ESeqFlags.NeedsAll;
                        PFire(EProp.SeqAtoms);
                        MarkCodeDirty();
                    }
                }
                else
                    SeqFlags &= ~ESeqFlags.NeedsGatherAtoms;
            }
        }

        /// <summary>
        /// Setting it true also raises sequencing and routing, which depend on frames, but leaves
        /// the gather bit as it is.
        /// </summary>
        protected virtual bool NeedsSetupFrames
        {
            get { return SeqFlags.HasFlag(ESeqFlags.NeedsSetupFrame); }
            set
            {
                if (value)
                {
                    if (!IgnoreSeqDirtyCalls)
                    {
                        SeqFlags |= ESeqFlags.NeedsSetupFrame | ESeqFlags.NeedsSequencing | ESeqFlags.NeedsRouting;
                        PFire(EProp.SeqOrder);
                        MarkCodeDirty();
                    }
                }
                else
                    SeqFlags &= ~ESeqFlags.NeedsSetupFrame;
            }
        }

        /// <summary>
        /// A new order needs new routes, so routing is raised along with sequencing.
        /// </summary>
        protected virtual bool NeedsSequencing
        {
            get { return SeqFlags.HasFlag(ESeqFlags.NeedsSequencing); }
            set
            {
                if (value)
                {
                    if (!IgnoreSeqDirtyCalls)
                    {
                        SeqFlags |= ESeqFlags.NeedsSequencing | ESeqFlags.NeedsRouting;
                        PFire(EProp.SeqOrder);
                        MarkCodeDirty();
                    }
                }
                else
                    SeqFlags &= ~ESeqFlags.NeedsSequencing;
            }
        }

        /// <summary>
        /// Routing is the last stage, so only its own bit is raised.
        /// </summary>
        protected bool NeedsRouting
        {
            get { return SeqFlags.HasFlag(ESeqFlags.NeedsRouting); }
            set
            {
                if (value)
                {
                    if (!IgnoreSeqDirtyCalls)
                    {
                        SeqFlags |= ESeqFlags.NeedsRouting;
                        PFire(EProp.SeqRouting);
                        MarkCodeDirty();
                    }
                }
                else
                    SeqFlags &= ~ESeqFlags.NeedsRouting;
            }
        }

        /// <summary>
        /// Builds a Layout for the owning part on every read. The warnings value is read as bits,
        /// and any set bit in the low 32 makes the result Error. Example: 0 gives OK, 1 &lt;&lt; 32
        /// with only high bits set gives Warning, and 1 gives Error. A drawing with no owner counts
        /// as OK.
        /// </summary>
        public EQStatus QStatus
        {
            get
            {
                if (Dwg.Owner != null)
                {
                    var layout = new Layout(Dwg.Owner, true);
                    var warnings = layout.GetWarnings();
                    if ((ulong)warnings == 0)
                        return EQStatus.OK;
                    if (((ulong)warnings & uint.MaxValue) == 0)
                        return EQStatus.Warning;
                    return EQStatus.Error;
                }
                return EQStatus.OK;
            }
        }
        #endregion

        /// <summary>
        /// Removes from a snapshot, because Remove changes the collections that AllSteps reads.
        /// </summary>
        public void ClearAllSteps()
        {
            foreach (var el in AllSteps.ToArray())
            {
                Remove(el);
            }
        }

        /// <summary>
        /// Takes a snapshot first for the same reason as ClearAllSteps.
        /// </summary>
        public void ClearStepsOf(Entity2 ent)
        {
            foreach (var el in GetAllStepsOf(ent).ToArray())
            {
                Remove(el);
            }
        }

        /// <summary>
        /// Setting true allocates a fresh, empty nine-slot cache and drops earlier results; setting
        /// false discards the cache.
        /// </summary>
        internal bool CacheDirectedSequence { get { return _seqCache != null; } set { _seqCache = value ? new CutAtom[9][] : null; } }

        /// <summary>
        /// Builds a separate sequence ordered toward the given direction. It leaves mSeq and
        /// SeqFlags alone and skips preprocessing, routing and post-processing. With the cache on,
        /// each direction is computed at most once until CacheDirectedSequence is set again.
        /// </summary>
        public CutAtom[] ComputeDirectedSequence(EDir9 direction)
        {
            // Staggered sorting ignores the requested direction; both the sort and the cache slot
            // use Right.
            if (Config.Settings.ElemSortDirection == Sheaf.EBeltSortDir.Staggered)
            {
                direction = EDir9.Right;
            }
            if (_seqCache == null || _seqCache[(int)direction] == null)
            {
                var org1 = GatherAtoms();
                SetUFrames(org1);
                SetupFrames(org1);

                DoSequencing(org1, direction);
                if (_seqCache != null)
                    _seqCache[(int)direction] = org1;
                return org1;
            }
            return _seqCache[(int)direction];
        }

        /// <summary>
        /// Only pline and point entities, then filtered by NeedToTool, which may itself assign a
        /// layer's use.
        /// </summary>
        public IEnumerable<Entity2> ToolableEntities
        {
            get
            {
                return mDwg.Entities.Where(x => x is E2Pline || x is E2Point).Where(NeedToTool);
            }
        }

        /// <summary>
        /// The bool argument is false for an added step and true for a removed one.
        /// </summary>
        public event ChildrenChanged<CutStep> CollectionChanged;

        /// <summary>
        /// Runs in this order: notify, watch the step, drop the pline caches, update the outline
        /// and coverage state, then dirty the whole sequence. A stitch cut marks each pline it
        /// joins as covered. Any other step marks its host complete when it is a full cut, and
        /// otherwise Unevaluated, so that IsCoverageComplete works the host out again.
        /// </summary>
        public virtual void Add(CutStep step)
        {
            CollectionChanged?.Invoke(this, step, false);
            step.PWatch(OnStepChanged);
            PlinesDirty();
            if (step.Entity is E2Pline ep)
            {
                // Outer contours and tooling-layer plines feed the nest and part outlines, so only
                // those invalidate them.
                if (ep.Pline.IsOuter || ep.Layer.Use == Layer2.EUse.CutTooling)
                    OutlineDirty();
                if (step is StitchCut sc)
                {
                    foreach (var e in sc.E2Plines)
                        SetCoverageStatus(e, EEntityCoverage.MarkedAsCovered);
                }
                else
                    SetCoverageStatus(ep, step.IsFullCut ? EEntityCoverage.EvaluatedAsComplete : EEntityCoverage.Unevaluated);
            }
            NeedsGatherAtoms = true;
        }

        /// <summary>
        /// Mirrors Add, and unwatches first so later changes on the removed step no longer reach
        /// this collection.
        /// </summary>
        public virtual void Remove(CutStep step)
        {
            step.PUnwatch(OnStepChanged);
            CollectionChanged?.Invoke(this, step, true);
            PlinesDirty();
            if (step.Entity is E2Pline ep)
            {
                if (ep.Pline.IsOuter || ep.Layer.Use == Layer2.EUse.CutTooling)
                    OutlineDirty();
                else if (step is StitchCut sc)
                {
                    // Plines joined by a stitch cut go back to Unevaluated only when the host is
                    // neither outer nor on the tooling layer.
                    foreach (var e in sc.E2Plines)
                        SetCoverageStatus(e, EEntityCoverage.Unevaluated);
                }
                // The host goes back to Unevaluated in either branch, since any coverage it had
                // may have come from this step.
                SetCoverageStatus(ep, EEntityCoverage.Unevaluated);
            }
            // A tooling-layer entity left with no steps is taken out of the drawing; this removes
            // the point entities that RefreshMarkings creates for marks. ModFTech keeps such
            // entities.
            if (step.Entity.Layer.Use == Layer2.EUse.CutTooling && !(this is ModFTech) && !HasSteps(step.Entity))
                Dwg.Entities.Remove(step.Entity);
            NeedsGatherAtoms = true;
        }

        #region Plines and Nesting contours
        /// <summary>Returns the plines that will end up being part contours plus the shapes of the tools</summary>
        public virtual IEnumerable<PlineItem> CollectPlines(double minHoleSize = 0)
        {
            // Inner non-tooling plines are skipped only when both their width and their height are
            // at most minHoleSize, within 1e-6. Example: with minHoleSize 5 a 4 x 6 hole stays
            // because 6 > 5, while a 4 x 4 hole is dropped. With the default of 0, only degenerate
            // holes are dropped.
            foreach (var ep in Dwg.E2PlinesStd)
            {
                if (!ep.Pline.IsOuter && ep.Layer.Use != Layer2.EUse.CutTooling && !(ep.Pline.Bound.Width > (minHoleSize - 0.000001)) && !(ep.Pline.Bound.Height > (minHoleSize - 0.000001)))
                    continue;

                // Tooling-layer plines are not part contours. Each step's tooling plines follow
                // their host, carry the host's outer flag, and are not part contours.
                yield return new PlineItem(ep.Pline, ep.Layer.Use != Layer2.EUse.CutTooling, ep.Pline.IsOuter, EContourType.PartGeo);
                foreach (var el in GetAllStepsOf(ep))
                {
                    foreach (var p in el.GetToolingPlines())
                        yield return new PlineItem(p.Item1, false, ep.Pline.IsOuter, p.Item2);
                }
            }
        }

        /// <summary>
        /// For each closed outer pline, yields the shape the part will have after cutting. With no
        /// steps it is the pline itself, and with one full trace it is that trace, closed. With
        /// partial traces, the traces and the uncovered pieces are joined, and the result is used
        /// only if it forms one closed path; otherwise the original pline stays. Punch outlines are
        /// then unioned with it, which may yield several plines.
        /// </summary>
        protected virtual IEnumerable<Pline> CollectPartCutOutlines()
        {
            foreach (var ep in Dwg.E2PlinesStd)
            {
                if (!ep.Pline.IsOuter || !ep.Pline.IsClosed)
                    continue;
                var steps = GetAllStepsOf(ep).ToList();
                if (steps.Count == 0)
                {
                    yield return ep.Pline;
                    continue;
                }

                Pline outline = ep.Pline;
                var traces = steps.OfType<TraceCut>().ToList();
                if (traces.Count > 0)
                {
                    if (traces.Count == 1 && traces[0].IsFullCut)
                        outline = traces[0].TraceOnHost.Close();
                    else
                    {
                        var cvrg = new Coverage(ep.Pline);
                        var paths = new List<Pline>();
                        foreach (var tc in traces)
                        {
                            JoinPath(tc.TraceOnHost, paths);
                            double t1 = tc.StartLie, t2 = tc.EndLie;
                            if (tc.ClockwiseCut) { BA.Swap(ref t1, ref t2); }
                            // Unlike ComputeUntooledSegs, equal start and end lies count as a wrap
                            // here. So a trace that starts and ends at lie 2 covers 2..count and
                            // 0..2, the whole contour.
                            if (t2 <= t1)
                            {
                                cvrg.AddFrag(t1, ep.Pline.Count);
                                cvrg.AddFrag(0, t2);
                            }
                            else
                                cvrg.AddFrag(t1, t2);
                        }
                        if (!cvrg.IsComplete)
                        {
                            // Uncovered stretches are joined in as they lie on the pline, so the
                            // traces plus the gaps can close up into one loop.
                            foreach (var p in cvrg.Inverse.GetCoveredShape())
                                JoinPath(p, paths);
                        }
                        // A single path whose two ends meet is taken as the closed outline.
                        if (paths.Count == 1 && paths[0].P1.EQ(paths[0].P2))
                            outline = paths[0].Close();
                    }
                }

                var punched = steps.OfType<PunchStep>().SelectMany(a => a.Outline).ToList();
                if (punched.Count > 0)
                {
                    // The outline joins the punch shapes, so the union is the part as it will be
                    // cut.
                    punched.Add(outline);
                    foreach (var p in Boolean.Union(punched))
                        yield return p;
                }
                else
                    yield return outline;
            }
        }

        /// <summary>Joins the path onto a matching end of one of the paths in the list, or adds it to the list</summary>
        internal static void JoinPath(Pline newPath, List<Pline> list)
        {
            // Each join removes the matched path and recurses with the merged one, so a piece that
            // bridges two paths merges all three. Example: with A(0→1) and B(2→3) in the list, a
            // new C(1→2) first forms A+C(0→2). On the retry its end meets B's start, leaving one
            // path 0→3. Append joins with a 1e-6 tolerance.
            for (int i = 0; i < list.Count; i++)
            {
                var p = list[i];
                if (p.P2.EQ(newPath.P1))
                {
                    list.RemoveAt(i);
                    JoinPath(p.Append(newPath, 1E-06), list);
                    return;
                }
                if (p.P1.EQ(newPath.P2))
                {
                    list.RemoveAt(i);
                    JoinPath(newPath.Append(p, 1E-06), list);
                    return;
                }
            }
            list.Add(newPath);
        }

        public virtual bool Contains(Point2 pt)
        {
            return PartOutlines.Any(o => o.QContains(pt));
        }

        /// <summary>
        /// Cached per entity until PlinesDirty clears the map.
        /// </summary>
        public IEnumerable<(Pline Pline, NestContour.EType SegType)> GetNestingPlines(E2Pline ep)
        {
            if (!_nestingPlines.TryGetValue(ep, out var res))
            {
                res = new List<(Pline, NestContour.EType)>();
                foreach (var step in GetAllStepsOf(ep))
                {
                    res.AddRange(step.GetNestingPlines());
                }
                _nestingPlines[ep] = res;
            }
            return res;
        }

        /// <summary>
        /// Builds the nesting shape of the drawing. Only entities on nesting layers count, and of
        /// those only outers, tooling-layer plines and plines reaching outside the outer bound,
        /// inflated by 0.001; holes inside the part are left out. Each false flag zeroes its offset
        /// or leaves out the step tooling.
        /// </summary>
        virtual internal NestOutline ComputeNestOutline(bool includeOffset, bool includeKerfWidthOffset, bool includeTooling)
        {
            var ls = new List<NestContour>();
            double offset = includeOffset ? mConfig.SettingsNest.PartGap : 0;
            double offsetAppPath = includeOffset ? (float)mConfig.ReqSpaceAroundAppPath : 0;
            double kerfWidth = includeKerfWidthOffset && this.mConfig.LaserPage != null ? this.mConfig.LaserPage.StdKerfWidth : 0;
            Bound2 outerBound = Dwg.OuterPlinesStd.GetBound().InflatedL(0.001);
            foreach (var ep in Dwg.E2PlinesStd)
            {
                if (!ep.Layer.UseForNesting)
                    continue;
                if (ep.Pline.IsOuter || ep.Layer.Use == Layer2.EUse.CutTooling || !outerBound.Contains(ep.Pline.Bound))
                {
                    ls.Add(new NestContour(ep.Pline, ep.Layer.Use == Layer2.EUse.CutTooling ? NestContour.EType.Tooling : NestContour.EType.PartOutline, offset, offsetAppPath, kerfWidth));
                    if (includeTooling)
                    {
                        foreach (var del in GetNestingPlines(ep))
                        {
                            ls.Add(new NestContour(del.Pline, del.SegType, offset, offsetAppPath, kerfWidth));
                        }
                    }
                }
            }
            return new NestOutline(ls);
        }

        /// <summary>
        /// Bound is derived from Plines, hence both events.
        /// </summary>
        protected void PlinesDirty()
        {
            _plines = null;
            _nestingPlines.Clear();
            PFire(EProp.Plines);
            PFire(EProp.Bound);
        }

        protected void OutlineDirty()
        {
            _nestOutline = null;
            _partCutOutlines = null;
            PFire(EProp.Outline);
        }
        #endregion

        #region Misc Mehods
        /// <summary>
        /// The path is seen by DoSequencing only during this forced computation. It is cleared
        /// right after, so later recomputations sort normally again.
        /// </summary>
        public void RecomputeSeqWithPath(Pline path)
        {
            SequenceDirty();
            this._seqPath = path;
            ComputeSequenceNow();
            this._seqPath = null;
        }

        public void RoutingDirty()
        {
            NeedsRouting = true;
        }

        public void SequenceDirty()
        {
            NeedsGatherAtoms = true;
        }

        /// <summary>
        /// Only final atoms set numbers; an entity with more than one final atom ends up with the
        /// last index.
        /// </summary>
        public void SetCutEntitySeqNumbers(CutAtom[] seq)
        {
            for (int i = 0, loopTo = seq.Length; i < loopTo; i++)
            {
                if (seq[i].IsFinal)
                    seq[i].Entity.SeqNumber = i;
            }
        }

        /// <summary>
        /// CallerFilePath and CallerLineNumber record where the watch was added.
        /// </summary>
        public void PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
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
        #endregion

        #region Callbacks
        /// <summary>
        /// Maps each step event to the work it requires. Geometry changes drop the pline caches,
        /// the outlines when the host is outer, and the routes. StepChanged reorders, and CutPath
        /// is passed on. A cut condition change or an entity change on a partial PlineCut rebuilds
        /// the chain of cuts on its pline.
        /// </summary>
        protected virtual void OnStepChanged(object sender, EProp prop)
        {
            switch (prop)
            {
                case EProp.CutGraphElem:

                    {
                        PlinesDirty();
                        if (sender is CutStep step)
                        {
                            if (step.Entity is E2Pline e2 && e2.Pline.IsOuter)
                                OutlineDirty();
                        }
                        NeedsRouting = true;
                    }
                    break;

                case EProp.StepChanged:
                    {
                        NeedsSequencing = true;
                    }
                    break;

                case EProp.CutPath:
                    {
                        PFire(EProp.CutPath);
                    }
                    break;

                case EProp.LaserCutCondChanged:
                    if (sender is PlineCut lpc && !lpc.IsFullCut)
                    {
                        lpc.Dirty();
                        RedoStepChain(lpc.EntityPline);
                    }
                    break;

                case EProp.CutEntityChanged:
                    if (sender is PlineCut pc && !pc.IsFullCut)
                    {
                        RedoStepChain(pc.EntityPline);
                    }
                    break;
            }
        }

        protected virtual void OnMachineChanged()
        {
        }

        void OnSettingsChanged(object sender, EProp prop)
        {
            // A new laser page is pushed to every laser step. A point cut whose pline is no longer
            // a tiny contour under the new page is replaced by a PlineCut. FX.Out then gets
            // EOut.Warning with one of two message ids, chosen by whether one cut or several were
            // replaced.
            if (prop == EProp.LaserPage)
            {
                // page changed while UI running.
                var broken = new List<PointCut>();
                foreach (LaserStep el in AllSteps.OfType<LaserStep>())
                {
                    el.LaserPageChanged();
                    if (el is PointCut pc && pc.Entity is E2Pline e2 && !Config.LaserPage.IsTinyContour(e2.Pline))
                        broken.Add(pc);
                }
                if (broken.Count > 0)
                {
                    foreach (var pc in broken)
                    {
                        Remove(pc);
                        Add(new PlineCut(pc.Entity as E2Pline, Config));
                    }
                    FX.Out(EOut.Warning, broken.Count == 1 ? 6465.XL() : 6464.XL(broken.Count));
                }
                OutlineDirty();
                NeedsSequencing = true;
                // The config's microjoint type is copied into the settings after the page change.
                Config.Settings.MicrojointType = Config.MicrojointType;
            }
            else if (prop == EProp.Machine)
                OnMachineChanged();
            else
            {
                // Other property names starting with "SH" have that prefix cut off, and the rest
                // is parsed as an SH member. Example: a property named SHPartGap reaches the
                // overload as SH.PartGap. Names that do not parse are ignored.
                var ks = prop.ToString();
                if (ks.StartsWith("SH"))
                {
                    string cln = ks;
                    if (Enum.TryParse(cln.Substring(2, cln.Length - 2), out SH pfp))
                        OnSettingsChanged(pfp);
                }
            }
        }



        /// <summary>
        /// Turns a setting into the stage that must run again. The part gap redoes the outline;
        /// process order and pre-pierce redo the gather; sort settings redo sequencing and route
        /// settings redo routing; output-only settings just mark code dirty. After the switch, each
        /// step gets SettingModified whatever the case was.
        /// </summary>
        protected virtual void OnSettingsChanged(SH sh)
        {
            switch (sh)
            {
                case SH.PartGap:
                    OutlineDirty();
                    break;
                case SH.LaserProcessSeq:
                    NeedsGatherAtoms = true;
                    break;
                case SH.ElementSort:
                case SH.ElemSortStart:
                case SH.ElemSortDirection:
                case SH.SliceAtEnd:
                    NeedsSequencing = true;
                    break;
                case SH.RouteMaxPenalty:
                case SH.MovePiercePts:
                case SH.RouteAroundHoles:
                case SH.RouteSmallHoleThreshold:
                case SH.RouteAllowance:
                case SH.RaiseHeadOverOuterContour:
                case SH.MovePiercePtsForTipping:
                case SH.RouteAllowanceTipping:
                case SH.MicrojointNestedHoles:
                case SH.MaxHeadDownTraverseDist:
                    NeedsRouting = true;
                    break;
                case SH.PrePiercePartwise:
                    NeedsGatherAtoms = true;
                    break;
                case SH.MarkingRules:
                    if (Dwg.Owner != null)
                        RefreshMarkings();
                    break;
                case SH.MeasureCorner:
                case SH.Vaporize:
                case SH.VaporizePtRadius:
                case SH.VaporizeMarking:
                case SH.LoadingCorner:
                    MarkCodeDirty();
                    break;
                case SH.MicrojointType:
                    // Rebuilds the chain on every pline; RedoStepChain itself skips open ones.
                    Dwg.E2Plines.ForEach(e2p => RedoStepChain(e2p));
                    break;
                case SH.ShearedSheet:
                case SH.ShearedSheetMargins:
                    // Acts only for an owned drawing with a single outer and existing steps. An
                    // existing layout is dropped and FX.Out is called. Then the outer steps are
                    // cleared and tooling is regenerated quietly, so the new margins apply.
                    if (Dwg.Owner != null && Dwg.HasOneOuterPline && AllSteps.Any())
                    {
                        if (Dwg.Owner.Layout != null)
                        {
                            Dwg.Owner.Layout = null;
                            FX.Out(EOut.Info, 6450);
                        }
                        // regenerate 
                        foreach (var ep in Dwg.E2PlinesStd.Where(a => a.Pline.IsOuter))
                        {
                            ClearStepsOf(ep);
                        }
                        Dwg.Owner.DoCutTooling(EDoFlags.Quiet);
                    }
                    break;
                case SH.OpenPlineProcess:
                    Sheaf.EOpenPlineProcess proc = Config.SettingsLaserCAM.OpenPlineProcess;
                    var opls = Dwg.E2PlinesStd.Where(a => a.Pline.IsOpen);
                    // NotProcessed removes the steps from open plines. Any other choice adds a
                    // PlineCut to each open pline that has no steps, leaving existing ones alone.
                    if (proc == Sheaf.EOpenPlineProcess.NotProcessed)
                    {
                        opls.ForEach(ClearStepsOf);
                    }
                    else
                    {
                        opls.Where(a => !HasSteps(a)).ForEach(b => Add(new PlineCut(b, Config)));
                    }
                    break;
                default:
                    break;
            }
            foreach (var step in AllSteps)
                step.SettingModified(sh, Config);
        }
        #endregion

        /// <summary>
        /// Cluster punches yield their member punches instead of themselves.
        /// </summary>
        public IEnumerable<PunchStep> AllPunches
        {
            get
            {
                foreach (var step in AllSteps)
                {
                    if (step is ClusterPunch cp)
                    {
                        foreach (var el in cp.Punches)
                            yield return el;
                    }
                    else if (step is PunchStep ps)
                        yield return ps;
                }
            }
        }

        public abstract IEnumerable<CutStep> AllSteps { get; }

        public IEnumerable<PlineItem> Plines
        {
            get
            {
                if (_plines == null)
                    _plines = CollectPlines().ToList();
                return _plines;
            }
        }

        public abstract IEnumerable<CutStep> GetAllStepsOf(Entity2 ent);

        /// <summary>Bound of all plines</summary>
        public virtual Bound2 Bound { get { return Plines.Select(a => a.Pline).GetBound(); } }

        /// <summary>
        /// Reading Sequence runs whichever stages SeqFlags still asks for.
        /// </summary>
        public void ComputeSequenceNow()
        {
            _ = Sequence;
        }

        public void DropAllTooling()
        {
            foreach (var step in AllSteps.ToArray())
            {
                Remove(step);
            }
        }

        /// <summary>
        /// Writes one line per distinct cut entity, in the order it first appears in the sequence;
        /// reading Sequence may compute the sequence first.
        /// </summary>
        public void DumpCutEntities(StringBuilder sb)
        {
            HashSet<CutEntity> fnd = new HashSet<CutEntity>();
            foreach (var c in Sequence)
            {
                var ent = c.Entity;
                if (fnd.Contains(ent)) continue;
                fnd.Add(ent);
                sb.Append("position:" + ent.Pt.ToS(2));
                sb.Append(" atom count:" + ent.AtomsCount.ToString());
                sb.Append(" atoms done:" + ent.AtomsDone.ToString());
                sb.Append(" depth:" + ent.Depth.ToString());
                sb.Append(" freedom state:" + ent.FreedomState.ToString());
                sb.Append(" inners count:" + ent.Inners.Count().ToString());
                sb.Append(" inner tooling pending?:" + ent.PendingInnerTooling.ToString());
                sb.Append(" seq number:" + ent.SeqNumber.ToString());
                sb.Append(" cut out?:" + ent.IsCutFree.ToString());
                sb.Append(" outer pline?:" + ent.IsOuterPline.ToString());
                sb.AppendLine();
            }
        }

        public void DumpSequence(StringBuilder sb)
        {
            var seq = Sequence;
            sb.AppendLine("Atom count: " + seq.Length.ToString());
            foreach (var c in seq)
            {
                sb.Append("start:" + c.Start.ToS(2));
                sb.Append(" end:" + c.End.ToS(2));
                sb.Append(" flags:" + c.Flags.ToString());
                sb.Append(" frame:" + c.NFrame.ToString());

                if (c.Waypoints != null) { sb.Append(" waypoints:"); foreach (var pt in c.Waypoints) sb.Append(pt.ToS(2) + " "); }
                sb.AppendLine();
            }
        }

        /// <summary>
        /// A trace cut counts one pierce when it has a non-marking pierce condition. A non-marking
        /// point cut counts one, and a scrap cut counts one per path. Other step kinds add nothing.
        /// </summary>
        public int GetPierceCount()
        {
            int count = 0;
            foreach (var step in AllSteps)
            {
                switch (step)
                {
                    case TraceCut st: if (st.PierceCondition != null && !st.PierceCondition.IsMarking) ++count; break;
                    case PointCut pc: if (!pc.IsMarking) ++count; break;
                    case ScrapCut sc: count += sc.PathCount; break;
                }
            }
            return count;
        }

        public bool IsScrapped(E2Pline ep)
        {
            return GetAllStepsOf(ep).OfType<PlineCut>().Any(a => a.Scrap != null||a.PieSlugout);
        }

        /// <summary>
        /// Only closed inner plines whose smaller side exceeds 1.000001 qualify, and unless forced
        /// the larger side must also exceed the scrap grid size. Example with a grid of 50: a 40 x
        /// 60 hole is scrapped, but a 40 x 45 hole only when forced. Wirejoints and any earlier
        /// scrap are cleared before the ScrapCut goes onto the host's first PlineCut; if there is
        /// no PlineCut the result is null.
        /// </summary>
        public ScrapCut Scrap(E2Pline e2p, bool forceCutEvenIfTiny)
        {
            if (e2p.Pline.IsClosed && !e2p.Pline.IsOuter
                && Math.Min(e2p.Bound.Width, e2p.Bound.Height) > 1.000001
                && (forceCutEvenIfTiny || Math.Max(e2p.Bound.Width, e2p.Bound.Height) > Config.SettingsLaserCAM.ScrapGridSize + 1E-06))
            {
                var scrap = new ScrapCut(e2p, Config);
                if (!scrap.OK)
                    return null;
                RemoveWirejoints(e2p);
                Unscrap(e2p);
                var cut = GetAllStepsOf(e2p).OfType<PlineCut>().FirstOrDefault();
                if (cut != null)
                {
                    cut.Scrap = scrap;
                    return scrap;
                }
            }
            return null;
        }

        public void Unscrap(E2Pline e2p)
        {
            foreach (var cut in GetAllStepsOf(e2p).OfType<PlineCut>())
                cut.Scrap = null;
        }

        /// <summary>
        /// Works in two passes. First, each corner override whose node its cut no longer contains
        /// is taken off and collected; then each collected override goes to a cut that does contain
        /// its node. Overrides that no cut contains are dropped. The inner loop runs backwards so
        /// that RemoveAt does not shift entries not yet visited.
        /// </summary>
        public void ReassignUserCornerOverrides(E2Pline ep)
        {
            List<CornerTreatmentOverride> cands = new List<CornerTreatmentOverride>();
            foreach (var step in GetAllStepsOf(ep).OfType<PlineCut>())
            {
                foreach (var ccn in step.CornerOverrides.ToArray())
                {
                    if (!step.ContainsNode(ccn.Node))
                    {
                        step.RemoveCornerOverride(ccn.Node);
                        cands.Add(ccn);
                    }
                }
            }

            foreach (var step in GetAllStepsOf(ep).OfType<PlineCut>())
            {
                for (int i = cands.Count - 1; i >= 0; --i)
                {
                    if (step.ContainsNode(cands[i].Node))
                    {
                        step.AddCornerData(cands[i]);
                        cands.RemoveAt(i);
                    }
                }
            }
        }
        /// <summary>Steps may be sent to and removed from Dwg as required. Marking entities go anywhere on the plan</summary>
        public void RefreshMarkings()
        {
            // Keeps rule-linked marks in line with the enabled rules that have text. A mark that
            // is not user-modified is removed when its rule is gone and placed again from the rule
            // otherwise; a user-modified mark is kept as it is. Each matched rule is consumed, and
            // each rule left over gets a new point entity on the tooling layer and a new
            // LaserText. Marks whose RuleId is empty are left alone here.
            var part = Dwg.Owner;
            var mrk = Config.SettingsLaserCAM.MarkingRules.Where(a => !a.Disabled && !string.IsNullOrWhiteSpace(a.TextExp)).ToList();

            // With the rule list emptied, the loop below removes the non-user-modified rule marks
            // and nothing new is added.
            if (Dwg.Entities.Count > 10000) // for safety, as this can be time consuming
                mrk.Clear();   
            
            foreach (LaserText mark in AllSteps.OfType<LaserText>().ToList())
            {
                if (mark.RuleId != Guid.Empty)
                {
                    var r = mrk.FirstOrDefault(a => a.Guid == mark.RuleId);
                    if (!mark.UserModified)
                    {
                        if (r == null)
                            Remove(mark);
                        else
                            ApplyMarkRule(r, mark, part);
                    }
                    if (r != null)
                        mrk.Remove(r);
                }
            }

            foreach (var r in mrk)
            {
                // The point starts at the origin; ApplyMarkRule sets the real position on the
                // text.
                var pt = new E2Point(Point2.Zero) { Layer = Dwg.GetStdLayer(Layer2.EUse.CutTooling) };
                Dwg.Entities.Add(pt);
                var lts = new LaserText(pt, Config, r.Guid);
                ApplyMarkRule(r, lts, part);

                Add(lts);
            }
        }

        /// <summary>Sets text, size, angle and position of the marking text from the rule. The text is shrunk
        /// until it fits a placement region; if it never fits the text is cleared.</summary>
        void ApplyMarkRule(TextMarkRule rule, LaserText lts, Part part)
        {
            lts.Text = part == null ? rule.TextExp : part.PlugInVariables(rule.TextExp);
            lts.FontHeight = rule.Height;
            // The reference point starts at the centre of the standard plines' bound and moves to
            // its edges according to the alignment; Center alignment leaves that axis at the
            // centre.
            Bound2 bound = Dwg.E2PlinesStd.Select(a => a.Pline).GetBound();
            Point2 ptRef = (Point2)bound.Center;
            switch (rule.HAlignment)
            {
                case EHorizontalAlignment.Left:
                    ptRef = ptRef.WithX(bound.XMin);
                    break;
                case EHorizontalAlignment.Right:
                    ptRef = ptRef.WithX(bound.XMax);
                    break;
            }
            switch (rule.VAlignment)
            {
                case EVerticalAlignment.Bottom:
                    ptRef = ptRef.WithY(bound.YMin);
                    break;
                case EVerticalAlignment.Top:
                    ptRef = ptRef.WithY(bound.YMax);
                    break;
            }

            var orientation = rule.Orientation;
            // Longest-segment orientation lays the text along the outer contour's longest straight
            // segment, at its midpoint. Without a straight segment or an outer contour it falls
            // back to horizontal. Left as LongestSegment, the switch below does not touch the
            // slope angle.
            if (orientation == TextMarkRule.ETextMarkOrientation.LongestSegment)
            {
                lts.Angle = 0;
                var outer = Dwg.SafeOuterPline;
                if (outer != null)
                {
                    var seg = outer.Segs.Where(a => !a.IsCurved).MaxByOrDefault(a => a.Length);
                    if (seg.Length == 0)
                        orientation = TextMarkRule.ETextMarkOrientation.Horizontal;
                    else
                    {
                        lts.Angle = seg.GetSlopeAt(0);
                        ptRef = seg.GetPointAt(0.5);
                    }
                }
                else
                    orientation = TextMarkRule.ETextMarkOrientation.Horizontal;
            }
            else if (orientation == TextMarkRule.ETextMarkOrientation.LongSide)
                orientation = Dwg.Size.X > Dwg.Size.Y - 1E-06 ? TextMarkRule.ETextMarkOrientation.Horizontal : TextMarkRule.ETextMarkOrientation.Vertical;
            else if (orientation == TextMarkRule.ETextMarkOrientation.ShortSide)
                orientation = Dwg.Size.X > Dwg.Size.Y - 1E-06 ? TextMarkRule.ETextMarkOrientation.Vertical : TextMarkRule.ETextMarkOrientation.Horizontal;

            switch (orientation)
            {
                case TextMarkRule.ETextMarkOrientation.Horizontal:
                    // Top-aligned horizontal text is turned by PI and left-aligned vertical text
                    // gets -PI/2; the other cases get 0 and PI/2.
                    lts.Angle = rule.VAlignment == EVerticalAlignment.Top ? Math.PI : 0;
                    break;
                case TextMarkRule.ETextMarkOrientation.Vertical:
                    lts.Angle = rule.HAlignment == EHorizontalAlignment.Left ? -Math.PI / 2 : Math.PI / 2;
                    break;
            }

            // Each failed fit shrinks the font by 10 percent, until it drops below the smaller of
            // 2 and the rule height. Example: height 10 tries 10, 9, 8.1 and so on down to about
            // 2.06, which is sixteen attempts; height 1.5 gets one attempt.
            while (lts.FontHeight >= Math.Min(2f, rule.Height))
            {
                Pline box = lts.GetBoxPline(2f);
                var regions = Dwg.GetPlacementRegions(box);
                if (regions != null && regions.Any(a => a.Area > 1E-06))
                {
                    // Shifts the reference by the offset from the box's first node to its
                    // centroid.
                    ptRef = ptRef - (box.Centroid - box.P1);
                    // A fully centred rule that is not longest-segment keeps the point when it
                    // lies inside an odd number of regions. Otherwise the text moves to the
                    // closest point on any region.
                    if (rule.HAlignment == EHorizontalAlignment.Center && rule.VAlignment == EVerticalAlignment.Center && rule.Orientation != TextMarkRule.ETextMarkOrientation.LongestSegment
                        && regions.Count(a => a.Contains(ptRef, 0) == 1) % 2 == 1)
                    {
                        lts.Position = ptRef;
                    }
                    else
                        lts.Position = regions.Select(a => a.GetClosestPoint(ptRef)).MinBy(a => a.DistTo(ptRef));
                    // A final offset of one unit in each axis, turned with the text.
                    lts.Position += new Vector2(1, 1).Rotated(lts.Angle);
                    return;
                }
                lts.FontHeight *= 0.9f;
            }
            // Null text shows that no fitting place was found.
            lts.Text = null;
        }

        /// <summary>For closed plines, undo all the current wirejoint arrangements. For open, not done at all</summary>
        public void RemoveWirejoints(E2Pline ep)
        {
            // Cuts are sorted by StartLie. When one cut ends where a later one starts, the later
            // cut is removed and the earlier one takes over its end lie and corner overrides.
            // Setting loop2 back to loop rescans after each merge, so a chain A, B, C with
            // matching ends collapses into A.
            if (ep.Pline.IsClosed)
            {
                var cuts = GetAllStepsOf(ep).OfType<PlineCut>().OrderBy(a => a.StartLie).ToList();
                for (int loop = 0; loop < cuts.Count - 1; ++loop)
                {
                    var cut1 = cuts[loop];
                    for (int loop2 = loop + 1; loop2 < cuts.Count; ++loop2)
                    {
                        var cut2 = cuts[loop2];
                        if (cut1.EndLie.EQ(cut2.StartLie))
                        {
                            Remove(cut2);
                            cuts.RemoveAt(loop2);
                            cut1.FixedEndLie = cut2.EndLie;
                            foreach (var ra in cut2.CornerOverrides.ToArray())
                            {
                                cut2.RemoveCornerOverride(ra.Node);
                                cut1.AddCornerData(ra);
                            }
                            loop2 = loop;
                        }
                    }
                }
                foreach (var step in cuts)
                    if (step.EndJoint)
                        step.EndJoint = false;

                // A lone full cut also loses its fixed approach (NaN); then the chain links are
                // rebuilt.
                if (cuts.Count == 1 && cuts[0].IsFullCut)
                    cuts[0].FixedApproachLie = float.NaN;
                RedoStepChain(ep);
            }
        }

        public bool HasWirejoints(E2Pline ep)
        {
            return GetAllStepsOf(ep).Any(a => a.IsWirejointed);
        }

        /// <summary>PlineCut steps will be set up. TraceCuts will be wiped out.</summary>
        public List<PlineCut> IncreaseWirejoints(E2Pline ep, bool iReduceInstead)
        {
            // Returns null for an open pline, for a pline with no trace cuts, or when a lone full
            // cut only toggles its end joint. Otherwise each step on the pline is replaced by one
            // PlineCut that copies the first trace cut's settings, and it is split into one piece
            // more or less than the count of wirejointed steps. Corner overrides from the old
            // PlineCuts reach Split keyed by node, and a later step's override wins.
            if (ep.Pline.IsOpen)
                return null;
            var steps = GetAllStepsOf(ep).OfType<TraceCut>().ToList();

            if (steps.Count == 0)
                return null;

            if (!ep.Pline.IsOuter)
                 Unscrap(ep);

            if (steps.Count == 1 && steps[0].IsFullCut)
            {
                // A lone full cut first toggles its end joint; only when the joint is already in
                // the requested state does the split path run.
                if (iReduceInstead && steps[0].EndJoint)
                {
                    steps[0].EndJoint = false;
                    return null;
                }
                else if (!iReduceInstead && !steps[0].EndJoint)
                {
                    steps[0].EndJoint = true;
                    return null;
                }
            }

            // Example: with two wirejointed cuts, an increase calls Split(3) and a reduce calls
            // Split(1).
            int exist = steps.Where(x => x.IsWirejointed).Count();

            ClearStepsOf(ep);
            var nw = new PlineCut(ep, Config);
            steps[0].CopySettingsTo(nw);
            Add(nw);

            var dict = new Dictionary<int, CornerTreatmentOverride>();
            foreach (var step in steps.OfType<PlineCut>())
                foreach (var votw in step.CornerOverrides)
                    dict[votw.Node] = votw;

            // Split gets Add and Remove, so the new pieces enter the collection through the normal
            // bookkeeping.
            var list = nw.Split(exist + (iReduceInstead ? -1 : +1), dict, Add, Remove);

            if (list == null)
            {
                list = new();
                list.Add(nw);
            }
            RedoStepChain(ep);
            return list;
        }

        /// <summary>Flags every turret mount whose tool is used by some step as used, all others as unused</summary>
        public void MarkUsedTools()
        {
            HashSet<PTool> used = new();
            foreach (var step in AllSteps)
            {
                if (step is ClusterPunch cp)
                {
                    cp.Punches.ForEach(a => used.Add(a.Tool));
                }
                else if (step is PunchStep ps)
                {
                    used.Add(ps.Tool);
                }
            }
            foreach (var mt in Config.Turret.Mounts)
            {
                mt.IsUsed = mt.Tool != null && used.Contains(mt.Tool);
            }
        }

        /// <summary>
        /// The lie is stored as a float. For a full PlineCut only its approach moves. For a partial
        /// one, the cut that ends where this one starts gets its end moved to the new lie; failing
        /// that, a different cut with the same start gets its approach moved. This cut's approach
        /// then moves, corner overrides are re-homed and the chain is rebuilt. A MacroCut is
        /// replaced by a PlineCut with its approach at the lie.
        /// </summary>
        public void MoveApproach(TraceCut cut, double lie)
        {
            float lif = (float)lie;

            if (cut is PlineCut pc)
            {
                if (pc.IsFullCut)
                    pc.FixedApproachLie = lif;
                else
                {
                    var pcts = GetAllStepsOf(cut.EntityPline).OfType<PlineCut>();
                    var prc = pcts.FirstOrDefault(x => x.EndLie.EQ(pc.StartLie));
                    
                    // If somebody moves the start lie, we want to move the "Preceding" cut's end
                    if (prc != null)
                        prc.FixedEndLie = lif;
                    else
                    {
                        // but if they move the end lie, it may not have a preceding cut if it's a sequential step up.
                        prc = pcts.FirstOrDefault(x => x != pc && x.StartLie.EQ(pc.StartLie));
                        if (prc != null)
                            prc.FixedApproachLie = lif;
                    }
                    pc.FixedApproachLie = lif;

                    ReassignUserCornerOverrides(cut.EntityPline);
                    RedoStepChain(cut.EntityPline);
                }
            }
            else if (cut is MacroCut mtc)
            {
                Remove(mtc);
                Add(new PlineCut(mtc.EntityPline, mtc.Config) { FixedApproachLie = lif });

            }
        }

        /// <summary>
        /// Can change the layer: a layer with use None takes the use listed for its name in the IO
        /// settings, matched ignoring case; a lookup with no match gives a LayerUse with a null
        /// Name. Marker, auxiliary, info, inner, outer, form-centre and tooling layers are not
        /// tooled, and form footprints are tooled only when footprint marking is on.
        /// </summary>
        public bool NeedToTool(Entity2 ent)
        {
            // respect what the user overrides it as.
            if (ent.Layer.Use == Layer2.EUse.None)
            {
                IOSettings iox = new IOSettings(mConfig);
                if (iox.LayerUses != null)
                {
                    LayerUse lu = iox.LayerUses.FirstOrDefault(la => la.Name.EqualsIC(ent.Layer.Name));
                    if (lu.Name != null)
                    {
                        ent.Layer.Use = lu.Use;
                    }
                }
            }

            switch (ent.Layer.Use)
            {
                case Layer2.EUse.Aux:
                case Layer2.EUse.SequenceMarker:
                case Layer2.EUse.ApproachMarker:
                case Layer2.EUse.Inner:
                case Layer2.EUse.FormCenter:
                case Layer2.EUse.CutTooling:
                case Layer2.EUse.Info:
                case Layer2.EUse.Outer:
                    return false;

                case Layer2.EUse.FormFootprint:
                    if (!Config.SettingsLaserCAM.MarkFormingFootprint)
                        return false;
                    break;
            }

            // Point entities can be excluded in two ways: all of them, or those within 0.001 of
            // any pline segment (squared distance under 1e-6).
            if (ent is E2Point e2Pt)
            {
                switch (Config.Settings.PointEntitiesToSkip)
                {
                    case Sheaf.EPtEntityToSkip.OnPlines:
                        if (Dwg.E2Plines.Any(x => x.Pline.Segs.Any(seg => seg.DistToSq(e2Pt.Pt) < 1E-06)))
                            return false;
                        break;

                    case Sheaf.EPtEntityToSkip.All:
                        return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Links the partial cuts of a closed pline into a chain. Sorted by start lie, each
        /// circular pair of neighbours is linked when one ends where the other starts, in either
        /// order, which also covers the pair that wraps from last to first. Cuts never linked as a
        /// predecessor get NextCut(null), which clears stale links. Open plines are not touched.
        /// </summary>
        public void RedoStepChain(E2Pline ep)
        {
            if (ep.Pline.IsClosed)
            {
                List<PlineCut> cuts = GetAllStepsOf(ep).OfType<PlineCut>().OrderBy(a => a.StartLie).ToList();

                var remaining = new HashSet<PlineCut>(cuts);
                if (cuts.Count > 1)
                {
                    cuts.ForEachPairCircular((cut1, cut2) =>
                    {
                        if (cut1.EndLie.EQ(cut2.StartLie))
                        {
                            cut1.NextCut(cut2);
                            remaining.Remove(cut1);
                        }
                        else if (cut2.EndLie.EQ(cut1.StartLie))
                        {
                            cut2.NextCut(cut1);
                            remaining.Remove(cut2);
                        }
                    });
                }
                foreach(var cut in remaining)
                {
                    cut.NextCut(null);
                }
            }
        }

        /// <summary>
        /// Builds the entity tree that supplies the atoms. Outer plines with steps become roots
        /// first, so each other tooled entity can try them. Each other entity with steps goes under
        /// the first root that accepts it, or becomes a root itself. Nested entities come first in
        /// the result and roots after; the last CheckAndAddInner argument is true once the drawing
        /// has more than 100 entities.
        /// </summary>
        internal virtual IEnumerable<CutEntity> GatherEntities(bool iSplitPierceAndCut)
        {
            List<CutEntity> starter = new List<CutEntity>();
            List<CutEntity> cands = new List<CutEntity>();

            // pass 1: only fill the root of the graph: just the outer plines
            foreach (var e2 in Dwg.E2PlinesStd.Where(a => a.Pline.IsOuter))
            {
                var st = GetAllStepsOf(e2);
                if (st.Any())   // by making tooling for all entities, the graph in itself will be accurate to contain everything
                {
                    starter.Add(new CutEntity(this, st, iSplitPierceAndCut));
                }
            }
            foreach (var ent in Dwg.Entities)
            {
                if (ent is E2Pline ep && ep.Pline.IsOuter) continue;
                var st = GetAllStepsOf(ent);
                if (st.Any())
                {
                    CutEntity ws = new CutEntity(this, st, iSplitPierceAndCut);
                    bool ps = false;
                    foreach (var pw in starter)
                        if (pw.CheckAndAddInner(ws, Dwg.Entities.Count > 100)) { ps = true; break; }
                    if (!ps)
                        starter.Add(ws);
                    else
                        cands.Add(ws);
                }
            }
            return cands.Concat(starter);
        }

        public virtual bool HasSteps(Entity2 ent)
        {
            return GetAllStepsOf(ent).Any();
        }
        #region Generation functions
        private CutAtom[] GatherAtoms()
        {
            // Whether pierce and cut become separate atoms follows from whether the process order
            // pre-pierces.
            var entities = GatherEntities(EnumExtensions.HasPrePierce(mConfig.SettingsLaserSeq.LaserProcessSeq));

            var seq = entities.SelectMany(a => a.Atoms).ToArray();
            // GenerationIndex records the gathered order; CompareAtom2 uses it to break ties, so
            // the sort result is deterministic.
            for (int i = 0, loopTo = seq.Length; i < loopTo; i++)
                seq[i].GenerationIndex = i;
            return seq;
        }

        /// <summary>Generate the steps the tool needs to take. Populate properly some variables used for UI display and
        /// the CutSteps for the color line. Geometry, real or tool based is not calculated. Just the information
        /// about the steps not spatial parts.
        /// The steps are implemented by having a tree structure that descends to a set of sequences
        /// then stringing the sequence elements together. The new string (graph) is sent out for
        /// CutGraph elements to be sent to tool</summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public virtual CutAtom[] Sequence
        {
            // Runs the pending stages in a fixed order and returns the cached array. PropMemo
            // holds IgnoreSeqDirtyCalls true until the using scope ends, so stage code that edits
            // steps does not raise flags again. PreProcessSeq and PostProcessSeq run whenever any
            // stage is pending, even when only routing is.
            get
            {

                bool iadded = false;
                if (mSeq == null)
                    SeqFlags = ESeqFlags.NeedsAll;

                if (SeqFlags != 0)
                {
                    using var seqIgnore = new PropMemo(this, nameof(IgnoreSeqDirtyCalls), true);
                    if (NeedsGatherAtoms)
                    {
                        mSeq = GatherAtoms();
                        iadded = true;
                    }

                    PreProcessSeq(mSeq, new NRange(mSeq.Length));


                    if (NeedsSetupFrames)
                    {
                        SetUFrames(mSeq);
                        SetupFrames(mSeq);
                    }
                    bool sequenced = false;
                    if (NeedsSequencing)
                    {
                        // Group members are folded into one atom so the sort keeps them together,
                        // and they are unfolded again after sorting. Atoms already in an earlier
                        // order are Undone first, because sequencing marks each placed atom Done;
                        // freshly gathered atoms skip this step.
                        CollapseGAtoms();
                        MarkTraverseHazards(mSeq);
                        sequenced = true;
                        if (!iadded)
                        {
                            for (int i = mSeq.Length - 1; i >= 0; --i)
                                mSeq[i].Undone();
                        }
                        DoSequencing(mSeq, EDir9.Center); // won't need UFrames set.
                        ExplodeGAtoms();
                        SetCutEntitySeqNumbers(mSeq);
                    }

                    if (NeedsRouting)
                    {
                        // Route-around flags are set before routing even when sorting did not run.
                        if (!sequenced)
                            MarkTraverseHazards(mSeq);
                        DoRouting(mSeq, new NRange(mSeq.Length));
                    }
                    PostProcessSeq(mSeq);

                    // Flags go to zero only after all stages have finished; then listeners hear of
                    // the new sequence.
                    SeqFlags = 0;
                    PFire(EProp.Sequence);
                }
                return mSeq;
            }
        }

        /// <summary>
        /// Replaces each run from a group-start atom to a group-end atom with one atom holding a
        /// GroupStep of the run, tied to the last member's entity. Example: a, g1 (start), g2, g3
        /// (end), b becomes a, G, b. A start while a group is open, or an end with no group open,
        /// calls Except.Unexpected.
        /// </summary>
        private void CollapseGAtoms()
        {
            var newSeq = new List<CutAtom>(mSeq.Length);
            List<CutAtom> cur = null;
            bool didSomething = false;
            foreach (var s in mSeq)
            {
                if (s.IsGroupStart)
                {
                    if (cur != null)
                        Except.Unexpected();
                    cur = new();
                    didSomething = true;
                }
                if (cur != null)
                {
                    cur.Add(s);
                    s.Undone();
                }
                else
                    newSeq.Add(s);

                if (s.IsGroupEnd)
                {
                    if (cur == null)
                        Except.Unexpected();
                    newSeq.Add(new CutAtom(new GroupStep(cur), cur[cur.Count-1].Entity));
                    cur = null;
                    didSomething = true;
                }
            }
            if (didSomething)
                mSeq = newSeq.ToArray();
        }
        /// <summary>
        /// Undoes CollapseGAtoms after sorting. Each distinct member entity takes the group atom's
        /// Xfm and Pcmt, the members are marked Done, and the last member inherits the group's
        /// LowZTravelAfter.
        /// </summary>
        private void ExplodeGAtoms()
        {
            var newSeq = new List<CutAtom>(mSeq.Length);
            bool didSomething = false;
            foreach (var c in mSeq)
            {
                if (c.Step is GroupStep gs)
                {
                    foreach (var e in gs.Atoms.Select(a => a.Entity).Distinct()) // the CE is inflated in Routing by autorouter holes etc.
                    {
                        e.Xfm = c.Entity.Xfm;
                        e.Pcmt = c.Entity.Pcmt;
                    }
                    foreach (var v in gs.Atoms)
                        v.Done();
                    newSeq.AddRange(gs.Atoms);
                    newSeq[newSeq.Count - 1].LowZTravelAfter = c.LowZTravelAfter;
                    didSomething = true;
                }
                else
                    newSeq.Add(c);
            }
            if (didSomething)
                mSeq = newSeq.ToArray();
        }

        
        /// <summary>
        /// Ordering is tried in turn: a forced path, then sequence markers in the drawing, then key
        /// sorting. Key sorting orders atoms by CompareAtom2 and cuts the result into blocks that
        /// CompareAtom calls equal. AtomSorter then orders each block spatially, starting where the
        /// previous block ended.
        /// </summary>
        protected virtual void DoSequencing(CutAtom[] seq, EDir9 seqDirection)
        {
            if (SequenceUsingPath(seq))
                return;
            if (SequenceUsingTextMarkers(seq))
                return;

            SetAtomSortKeys();
            Array.Sort(seq, CompareAtom2);

            Point2 startPoint, endPoint;  // Position with respect to UFrames
            GetStartEndPoints(seqDirection, out startPoint, out endPoint);

            var conf = Config.Settings;

            int start = 0;    // index current element of specified class 
            List<CutAtom> net = new(seq.Length);  // sorted result

            List<CutAtom> cur = new List<CutAtom>();  // current block

            // The loop runs one past the end so that the last block is flushed. At next 0 the atom
            // is compared with itself, so no empty block is flushed. Example: keys giving P, P, C,
            // C, C produce a block of two, then a block of three.
            for (int next = 0, loopTo = seq.Length; next <= loopTo; next++)
            {
                // AtomSorter gets the end point only for a block that ends at the last atom or
                // just before it; other blocks get none.
                if (next == loopTo || CompareAtom(seq[start], seq[next]) != 0)
                {
                    // consume the block that seq[start] is in.
                    AtomSorter atomsSorter = new(cur, net.Count > 0 ? net.Last().End : startPoint, next >= loopTo - 1 ? endPoint : Point2.Nil, conf.ElemSortDirection);
                    foreach (var ca in atomsSorter.Sort(false))
                    {
                        net.Add(ca);
                        ca.Done();
                    }

                    cur.Clear();
                    start = next;
                    if (next == loopTo)
                        break;
                }
                cur.Add(seq[next]);
            }

            // Copy results back
            for (int loop = 0, loopTo2 = seq.Length; loop < loopTo2; loop++)
                seq[loop] = net[loop];
        }

        /// <summary>
        /// Clears the thin-long marks first. Where steps may change, it then flags thin long outer
        /// parts and moves pierce points toward the next atom. Freedom problems found by
        /// CheckAndFixFreedomIssues go to FX.Out with their count, and for each problem the atom
        /// before it gets its pierce point moved; moved final atoms are then checked again without
        /// changes. Finally AutoRouter routes the range within Bound.
        /// </summary>
        internal void DoRouting(IList<CutAtom> seq, NRange range)
        {
            var laserSeqSettings = Config.SettingsLaserSeq;

            seq.ForEach(a => a.Entity.IsThinLongRect = false);

            if (CanModifyStepsWhileSeqOrRouting)
            {
                EnsureThinLongPartsSafety(seq);

                if (Config.SettingsLaserSeq.MovePiercePts)
                    MovePiercePointsToReduceTraverse(seq, range);
            }

            var problematicFreedomStates = CheckAndFixFreedomIssues(seq, Enumerable.Range(range.From, range.Count), this.CanModifyStepsWhileSeqOrRouting);
            if (problematicFreedomStates.Count > 0)
            {
                FX.Out(EOut.Info, 6148, problematicFreedomStates.Count);
                if (CanModifyStepsWhileSeqOrRouting && Config.SettingsLaserSeq.MovePiercePts)
                {
                    var cacheMap = new Dictionary<CutStep, Dictionary<Point2, object>>();
                    var morePoints = new List<int>();
                    foreach (var ind in problematicFreedomStates)
                    {
                        // Index 0 has no atom before it to move.
                        if (ind == 0) continue;
                        if (MovePiercePoint(seq, ind - 1, cacheMap))
                            if (seq[ind - 1].IsFinal) morePoints.Add(ind - 1);
                    }
                    if (morePoints.Count > 0)
                        CheckAndFixFreedomIssues(seq, morePoints, false);
                }
            }

            var router = new AutoRouter(laserSeqSettings.RouteAroundHoles, laserSeqSettings.RouteAllowance, laserSeqSettings.RouteAllowanceTipping, laserSeqSettings.RouteMaxPenalty, Config);
            router.Route(seq, range, Bound);
        }

        /// <summary>
        /// Gives each final atom of a closed pline a freedom state: Jointed when its contour is
        /// jointed, Stable for outers and FallThrough for holes. This version reports no problem
        /// indices; derived classes can return some.
        /// </summary>
        protected virtual List<int> CheckAndFixFreedomIssues(IList<CutAtom> seq, IEnumerable<int> indices, bool fix = true)
        {
            foreach (var atom in seq)
            {
                // anything closed and not jointed significantly to other cuts
                if (!atom.IsFinal || !atom.Entity.IsClosedPline)
                    continue;
                if (atom.Entity.ContourJointed)
                    atom.Entity.FreedomState = CutEntity.EFreedomStates.Jointed;
                else
                    atom.Entity.FreedomState = atom.Entity.IsOuterPline ? CutEntity.EFreedomStates.Stable : CutEntity.EFreedomStates.FallThrough;
            }
            return new List<int>();   // no issues to report by default
        }

        /// <summary>
        /// Only cut, closed plines can be routed around. Example with a threshold of 10: a 12 x 5
        /// hole is routed around, but an 8 x 8 hole is not.
        /// </summary>
        private void MarkTraverseHazards(IList<CutAtom> seq)
        {
            var laserSeqSettings = Config.SettingsLaserSeq;
            float minimum = laserSeqSettings.RouteSmallHoleThreshold;
            foreach (var ce in seq.Select(a => a.Entity).Distinct())
            {
                if (ce.IsClosedPline && ce.IsCut)
                {
                    // any hole that is bigger in either dimension than the threshold is routed around
                    var size = ce.Size;
                    ce.RouteAround = size.X > minimum || size.Y > minimum;
                }
                else
                    ce.RouteAround = false;
            }
        }

        /// <summary>
        /// For a PlineCut with a movable pierce point, PtNext and pin support are dropped so
        /// routing chooses them again. A joint that was added automatically on layout is removed.
        /// </summary>
        protected virtual void PreProcessAtom(CutAtom atom)
        {
            var mCutStep = atom.Step;
            switch (mCutStep)
            {
                case PlineCut pc:
                    if (atom.CanMovePiercePoint)
                    {
                        pc.PtNext = Point2.Nil;
                        pc.PinSupport = null;
                    }
                    if (pc.AutoJointOnLayout)
                    {
                        pc.EndJoint = false;
                        pc.AutoJointOnLayout = false;
                    }
                    break;
            }
        }

        /// <summary>
        /// Within the range, only atoms whose step reports ModifiedWhileRouting are reset.
        /// </summary>
        private void PreProcessSeq(IList<CutAtom> seq, NRange range)
        {
            if (!CanModifyStepsWhileSeqOrRouting)
                return;
            for (int loop = range.From; loop < range.ToExcluding; ++loop)
            {
                var atom = seq[loop];
                if (atom.Step.ModifiedWhileRouting)
                    PreProcessAtom(atom);
            }
        }

        /// <summary>
        /// For machines the config flags here, both approach-suppression flags are cleared on each
        /// atom. They are set again only where a PlineCut with a joint at its start directly
        /// follows the PlineCut of the same entity that ends jointed at that lie; the previous
        /// cut's microjoint type picks soft or nano. Any other atom in between breaks the run, and
        /// prevPl is non-null only after an earlier atom, so i - 1 is valid.
        /// </summary>
        protected virtual void PostProcessSeq(CutAtom[] seq)
        {
            if (Config.Machine.IsValdanoLaser)
            {
                PlineCut prevPl = null;
                for (int i = 0, loopTo = seq.Length; i < loopTo; i++)
                {
                    var c = seq[i];
                    c.Flags &= ~(CutAtom.EFlags.SuppressApproachNano | CutAtom.EFlags.SuppressApproachSoft);
                    if (c.Step is PlineCut pc && pc.AutojointAtStart)
                    {
                        if (prevPl != null && prevPl.EndJoint && pc.Entity == prevPl.Entity && pc.StartLie.EQ(prevPl.EndLie)
                            && c.Entity == seq[i - 1].Entity)
                        // correct way of jointing
                        {
                            switch (prevPl.MJType)
                            {
                                case Sheaf.EMicrojointType.Soft:
                                    c.Flags |= CutAtom.EFlags.SuppressApproachSoft;
                                    break;
                                case Sheaf.EMicrojointType.Nano:
                                    c.Flags |= CutAtom.EFlags.SuppressApproachNano;
                                    break;
                            }
                        }
                        prevPl = pc;
                    }
                    else
                        prevPl = null;
                }
            }
        }

        /// <summary>
        /// Uses sequence-marker texts only when the atom count equals the step count. Markers are
        /// taken in ascending numeric order of their text, and each claims the steps of the pline
        /// nearest to it. Atoms are written in that order only if the claimed atom count matches
        /// the total; otherwise the array is left as it was, and returning false lets normal
        /// sorting run.
        /// </summary>
        private bool SequenceUsingTextMarkers(IList<CutAtom> atoms)
        {
            // look for sequence numbers and sort using them.
            var count = AllSteps.Count();
            if (count != atoms.Count)
                return false;

            List<CutEntity> starters = new();
            var nss = mDwg.Entities.Where(a => a.Layer.Use == Layer2.EUse.SequenceMarker).OfType<E2Text>().ToArray();
            if (nss.Length == 0)
                return false;

            bool prePiercePartwise = EnumExtensions.HasPrePierce(mConfig.SettingsLaserSeq.LaserProcessSeq);

            var finds = nss.OrderBy(a => a.Text.ToInt());
            int selcount = 0; // to double check
            foreach (var s in finds)
            {
                var nearPl = mDwg.E2Plines.MinBy(a => a.DistTo(s.Pt));
                var stps = GetAllStepsOf(nearPl);
                if (stps.Any())
                {
                    var cand = new CutEntity(this, stps, prePiercePartwise);
                    starters.Add(cand);
                    selcount += cand.AtomsCount;
                }
            }

            if (selcount == count)
            {
                var n_seq = 0;
                foreach (var cand in starters)
                {
                    foreach (var atom1 in cand.Atoms)
                    {
                        atoms[n_seq++] = atom1;
                        atom1.Done();
                    }
                }
            }
            else
                return false;
            return true;
        }

        /// <summary>
        /// Each atom's key is the segment index plus the lie of the closest point on the path.
        /// Example: a closest point 40 percent along segment 2 gives 2.4. Atoms are laid out by
        /// ascending key, and ties keep their current order, since OrderBy is stable.
        /// </summary>
        private bool SequenceUsingPath(IList<CutAtom> atoms)
        {
            if (this._seqPath == null)
                return false;

            int index = 0;

            var lims = atoms.Select(atom =>
            {
                var m = _seqPath.GetClosestPoint((Point2)atom.Midpoint, out int segidx);
                var q = segidx + _seqPath[segidx].GetLie(m);
                return new VTuple<CutAtom, double>(atom, q);
            }).OrderBy(a => a.Item2);

            foreach (var idx in lims)
            {
                atoms[index++] = idx.Item1;
                idx.Item1.Done();
            }
            return true;
        }

        protected virtual bool CheckSpaceForMovingApproach(CutAtom atom)
        {
            return true;
        }

        protected void SetAtomSortKeys()
        {
            SetAtomSortKeys(_sortKeys);
        }

        /// <summary>
        /// Pierce-only atoms go first when the machine has a cut unit and the process pre-pierces,
        /// and marks go first when it pre-marks; depth comes last. For MarkPierceCut, Marking is
        /// inserted before the last key. Example: after Pierce was added, that gives Marking,
        /// Pierce, InnerOuter, while other pre-mark orders give Pierce, Marking, InnerOuter.
        /// </summary>
        protected virtual void SetAtomSortKeys(List<CutAtom.ESort> keys)
        {
            keys.Clear();
            var cmode = mConfig.SettingsLaserSeq.LaserProcessSeq;

            if (mConfig.Machine.Cut != null && EnumExtensions.HasPrePierce(cmode))
                keys.Add(CutAtom.ESort.Pierce);

            if (EnumExtensions.HasPreMark(cmode))
            {
                if (cmode == Sheaf.ELaserProcessSeq.MarkPierceCut)
                    keys.Insert(keys.Count - 1, CutAtom.ESort.Marking);
                else
                    keys.Add(CutAtom.ESort.Marking);
            }

            keys.Add(CutAtom.ESort.InnerOuter);
        }

        /// <summary>Setup the UFrame argument of the atom. The default implementation puts all
        /// atoms into frame 1 (the base frame).</summary>
        protected virtual void SetUFrames(IList<CutAtom> atoms)
        {
            // CanMoveSelection reads UFrames as a bitmask, with bit n standing for frame n.
            foreach (var a in atoms)
                a.UFrames = 1;
        }

        protected virtual void SetupFrames(IList<CutAtom> atoms)
        {
            bool decideNow = !RepositionLate;
            foreach (var atom in atoms)
                atom.ComputeNFrame(decideNow);
        }

        /// <summary>Response is +ve if a2 belongs after a1 otherwise -ve. Make sure that a1 is being
        /// moved towards the current origin</summary>
        protected int CompareAtom(CutAtom a1, CutAtom a2)
        {
            // Keys are tried in order, and the first non-zero difference decides. Pierce-only
            // atoms, marking atoms and shallower entities come first, and cut condition compares
            // CCId. Under either slicing key a remnant sheet cut goes last; slice cuts go first at
            // the start and last at the end. ToolArea returns at once, smaller tool area first, so
            // later keys are not consulted; an unknown key throws.
            foreach (var sortprop in _sortKeys)
            {
                int expr;
                switch (sortprop)
                {
                    case CutAtom.ESort.Frame:
                        expr = a1.NFrame - a2.NFrame;
                        break;

                    case CutAtom.ESort.Pierce:
                        expr = (a1.PierceOnly ? 0 : 1) - (a2.PierceOnly ? 0 : 1);
                        break;

                    case CutAtom.ESort.SheetSlicingAtStart:
                    case CutAtom.ESort.SheetSlicingAtEnd:
                        if (a1.Entity.IsRemnantSheetCut)
                            return 1;
                        if (a2.Entity.IsRemnantSheetCut)
                            return -1;
                        expr = (a1.Entity.IsSheetSliceCut ? 0 : 1) - (a2.Entity.IsSheetSliceCut ? 0 : 1);
                        if (sortprop == CutAtom.ESort.SheetSlicingAtEnd)
                            expr *= -1;
                        break;

                    case CutAtom.ESort.InnerOuter:
                        expr = a1.Entity.Depth - a2.Entity.Depth;
                        break;

                    case CutAtom.ESort.Marking:
                        expr = (a1.Step.IsMarking ? 0 : 1) - (a2.Step.IsMarking ? 0 : 1);
                        break;

                    case CutAtom.ESort.CutCondition:
                        expr = a1.Step is LaserPathCut lpc1 && a2.Step is LaserPathCut lpc2 ? lpc1.CCId - lpc2.CCId : 0;
                        break;

                    case CutAtom.ESort.ToolArea:
                        {
                            var ar1 = 0d; var ar2 = 0d; 
                            if (a1.Step is PunchStep ps)
                                ar1 = ps.Tool.Area;
                            if (a2.Step is PunchStep ps2)
                                ar2 = ps2.Tool.Area;
                            return ar1.CompareTo(ar2);
                        }

                    default:
                        throw new IncompleteException("Layout sorting key {0}", sortprop);
                }

                if (expr != 0)
                    return expr;
            }
            return 0;
        }

        /// <summary>Returns the sort order of a1 and a2. The sort order of a1 and a2. Returns 
        /// -1 if a1 falls before a2, 1 if a1 follows after a2 or 0 if a1 is equal to a2. Make sure that a1 is being
        /// moved towards the current origin</summary>
        protected int CompareAtom2(CutAtom a1, CutAtom a2)
        {
            // Ties under the keys fall back to the gathered order, which gives Array.Sort a total
            // order.
            var d1 = CompareAtom(a1, a2);
            if (d1 == 0)
            {
                return a1.GenerationIndex - a2.GenerationIndex;
            }
            return d1;
        }

        /// <summary>
        /// Center starts at the settings' start corner and has no end point. Any other direction
        /// ends at that direction's corner and starts at the opposite one; Right, for example, ends
        /// on the right.
        /// </summary>
        protected void GetStartEndPoints(EDir9 seqDirection, out Point2 startPoint, out Point2 endPoint)
        {
            Bound2 bound = Bound;
            if (seqDirection == EDir9.Center)
            {
                endPoint = Point2.Nil;
                startPoint = bound.GetCorner(Config.Settings.ElemSortStart);
            }
            else
            {
                endPoint = bound.GetCorner(seqDirection);
                startPoint = bound.GetCorner(seqDirection.Opposite());
            }
        }
        #endregion

        /// <summary>
        /// Runs only for sheets thinner than 8. It looks at non-wirejointed outer PlineCuts with a
        /// movable pierce point on a rectangle or trapezium. The part counts as thin and long when
        /// its bound is at least ten times wider than high and at least 75 percent of the sheet
        /// width, with its longest segment within 0.09 rad of horizontal. Example: on a 3000-wide
        /// sheet, a 2500 x 100 bar qualifies.
        /// </summary>
        void EnsureThinLongPartsSafety(IList<CutAtom> seq)
        {
            // thin and long near outer pline detects - slender long slats that will break if insufficient support
            if (Config.Thickness >= 8) return;

            ECorner startPoint = Config.Settings.ElemSortStart;
            Size2 sz = Config.Settings.Layout.Sheet.SheetSize;

            foreach (var atom in seq)
            {
                // closed pline and could be a (slightly) protruding thin contour?
                if (atom.CanMovePiercePoint && atom.Step is PlineCut pc && pc.EntityPline.Pline.IsOuter && !pc.IsWirejointed) // outer contours
                {
                    var pl = atom.Entity.Pline;
                    switch (pc.EntityPline.Pline.ShapeDesc.Id)
                    {
                        case ShapeId.Trapezium:
                        case ShapeId.Rectangle:
                            var bd = pl.Bound;
                            if (bd.Width < 10 * bd.Height || bd.Width < 0.75 * sz.X)
                                continue;
                            var ang = Math.Abs(pl[pl.LongestSeg].Slope);
                            if (!ang.EQ(0, 0.09) && !ang.EQ(Math.PI, 0.09))
                                continue;
                            atom.Entity.IsThinLongRect = true;
                            // The side follows OuterCCW and flips when sorting starts at a
                            // right-hand corner; InvXfm maps the mid-edge point back into step
                            // coordinates.
                            var outsideOnLeft = pc.Settings.OuterCCW;
                            if (startPoint.IsIn(ECorner.TR, ECorner.BR))
                                outsideOnLeft = !outsideOnLeft;
                            pc.PtNext = (Point2)(bd.Center.WithX(outsideOnLeft ? bd.XMin : bd.XMax) * atom.InvXfm);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Walks the range backwards, so each atom aims at the next atom's start as it currently
        /// stands.
        /// </summary>
        void MovePiercePointsToReduceTraverse(IList<CutAtom> seq, NRange range)
        {
            if (seq.Count < 2) return;
            // For optimum route we move pierce points to coincide with the approach points of the next step

            var cacheMap = new Dictionary<CutStep, Dictionary<Point2, object>>();
            for (int cind = range.ToExcluding - 1; cind >= range.From; --cind)
            {
                MovePiercePoint(seq, cind, cacheMap);
            }
        }

        /// <summary>
        /// The target is the next atom's start, or the previous atom's end for the last atom; it is
        /// mapped by InvXfm and rounded to three decimals. Atoms from the same original step share
        /// one cache dictionary for the pass. Returns true when a PlineCut was handled.
        /// </summary>
        bool MovePiercePoint(IList<CutAtom> seq, int index, Dictionary<CutStep, Dictionary<Point2, object>> cacheMap)
        {
            var atom = seq[index];
            if (!atom.CanMovePiercePoint || !CheckSpaceForMovingApproach(atom))
                return false;
            var mCutStep = atom.Step;
            switch (mCutStep)
            {
                case PlineCut pc:

                    var next = index == seq.Count - 1 ? seq[index - 1] : seq[index + 1];
                    var pt = (index == seq.Count - 1 ? next.End : next.Start) * atom.InvXfm;
                    if (atom.OriginalStep != null)
                    {
                        if (!cacheMap.TryGetValue(atom.OriginalStep, out var hst))
                        {
                            cacheMap[atom.OriginalStep] = hst = new Dictionary<Point2, object>();
                        }
                        pc.SetPtNext(pt.Round(3), hst);
                    }
                    else
                        pc.PtNext = pt.Round(3);
                    return true;
            }
            return false;
        }

        public bool IsMarkedAsCovered(E2Pline ent)
        {
            if (CoverageMap.TryGetValue(ent.UID, out var cvrg))
            {
                if (cvrg == EEntityCoverage.MarkedAsCovered)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Stored results are reused, and only Unevaluated triggers a computation. That stores the
        /// status and, for an uncovered pline, its uncovered pieces in Uncut.
        /// </summary>
        public bool IsCoverageComplete(E2Pline e2p)
        {
            var cur = GetCoverageStatus(e2p);
            if (cur == EEntityCoverage.MarkedAsCovered || cur == EEntityCoverage.EvaluatedAsComplete) 
                return true;
            else if (cur == EEntityCoverage.EvaluatedasUncovered) 
                return false;
            var cands = ComputeUntooledSegs(e2p);
            if (cands.IsBlank())
            {
                SetCoverageStatus(e2p, EEntityCoverage.EvaluatedAsComplete);
                return true;
            }
            SetCoverageStatus(e2p, EEntityCoverage.EvaluatedasUncovered);
            Uncut[e2p] = cands;
            return false;
        }

        /// <summary>
        /// Entities that need tooling and are not fully covered; enumerating this evaluates and
        /// stores coverage as a side effect.
        /// </summary>
        public IEnumerable<E2Pline> UncutEntities
        {
            get
            {
                return Dwg.E2PlinesStd.Where(a => NeedToTool(a) && !IsCoverageComplete(a));
            }
        }

        /// <summary>
        /// Uses the stored uncovered pieces, computing and storing them when missing.
        /// </summary>
        public IEnumerable<Pline> UncutSegs
        {
            get
            {
                foreach (var ep in Dwg.E2PlinesStd.Where(NeedToTool))
                {
                    if (IsCoverageComplete(ep)) continue;
                    if (!Uncut.TryGetValue(ep, out var uncutPl))
                    {
                        uncutPl = ComputeUntooledSegs(ep);
                        Uncut[ep] = uncutPl;
                    }
                    if (uncutPl.IsBlank())
                        continue;
                    foreach (var p in uncutPl)
                        yield return p;
                }
            }
        }
        /// <summary>The plines of all text entities to be tooled that are not yet covered</summary>
        public IEnumerable<Pline> UnmarkedText
        {
            get
            {
                // Text counts as done when its UID is marked covered or complete in the coverage
                // map.
                foreach (var ep in Dwg.Entities.OfType<E2Text>().Where(NeedToTool))
                {
                    if (CoverageMap.TryGetValue(ep.UID, out var coverage) && (coverage == EEntityCoverage.MarkedAsCovered || coverage == EEntityCoverage.EvaluatedAsComplete))
                        continue;
                    foreach (var p in ep.Plines)
                        yield return p;
                }
            }
        }
        #region Freedom evaluation
        private EEntityCoverage GetCoverageStatus(E2Pline ent)
        {
            if (!CoverageMap.TryGetValue(ent.UID, out var uid))
                return EEntityCoverage.Unevaluated;
            return uid;
        }
        protected void SetCoverageStatus(E2Pline ent, EEntityCoverage coverage)
        {
            CoverageMap[ent.UID] = coverage;
        }
        /// <summary>
        /// Created on first use.
        /// </summary>
        internal Dictionary<int, EEntityCoverage> CoverageMap => mCoverageMap ??= new();
        private Dictionary<E2Pline, List<Pline>> Uncut => _uncut ??= new();

        /// <summary>True if some cutting path of this tech extends beyond the bounds of any outer contour</summary>
        public bool HasCutPathOutsideOuter
        {
            // True when, for a laser path cut whose CC.LaserOp is non-zero, the bound of its host
            // pline contains the bound of some outer pline.
            get
            {
                var ops = Dwg.OuterPlines.ToList();
                foreach (var step in AllSteps.OfType<LaserPathCut>().Where(a => a.CC.LaserOp != 0))
                    if (ops.Any(a => step.EntityPline.Bound.Contains(a.Bound)))
                        return true;
                return false;
            }
        }
        /// <summary>True if some entity to be tooled is not completely covered by its steps.</summary>
        public bool HasUncutSegs
        {
            get
            {
                return UncutEntities.Any();
            }
        }

        protected Dictionary<int, EEntityCoverage> mCoverageMap;
        private Dictionary<E2Pline, List<Pline>> _uncut;

        /// <summary>
        /// Lets a caller reorder a computed sequence by hand; the constructor taking only tech
        /// reads tech.Sequence, which computes pending stages first. It keeps the original order
        /// and frames for Reset. MoveSelectionTo reorders the selected atoms, and Update redoes the
        /// done state, sequence numbers and routing on the touched range through the owning
        /// collection, with its dirty calls held off.
        /// </summary>
        public class CutSeqManager
        {
            /// <summary>
            /// Traverse time of the sequence as given to the constructor; Reset restores it.
            /// </summary>
            public readonly double TraverseTimeOriginal;
            readonly IStepCollection tech;
            readonly bool mMultiGantryLaser;
            /// <summary>
            /// From the technology being sequenced
            /// </summary>
            public CutSeqManager(IStepCollection tech) : this(tech.Sequence, tech)
            {
            }

            public CutSeqManager(CutAtom[] seq, IStepCollection tech)
            {
                // mOriginal is a separate array of the same atoms. Frames are copied apart because
                // moves change NFrame on the atoms themselves. Multi-gantry mode needs independent
                // gantries and at least one atom off frame 0.
                mSeq = seq;
                mOriginal = seq.ToArray();
                mOriginalFrames = mSeq.Select(a => a.NFrame).ToArray();
                this.tech = tech;
                TraverseTimeOriginal = TraverseTime;
                mMultiGantryLaser = tech.Config.Machine.Cut != null && tech.Config.Machine.Cut.IndependentGantries && mSeq.Any(a => a.NFrame != 0);
            }

            public IEnumerable<CutAtom> Atoms { get { return mSeq; } }
            public int Count { get { return mSeq.Length; } }

            public CutAtom this[int i]
            {
                get { return mSeq[i]; }
            }
            CutAtom[] mSeq;
            CutAtom[] mOriginal;
            bool mSeqModified;
            /// <summary>True once the sequence has been rearranged and not reset since.</summary>
            public bool Modified
            {
                get { return mSeqModified; }
            }

            short[] mOriginalFrames;

            /// <summary>Selection, if any.</summary>
            public NRange SelectionRange
            {
                // Spans from the first selected atom to the last, including unselected atoms in
                // between. Example: selections at 3 and 6 give 3..7 exclusive, and no selection
                // gives Empty.
                get
                {
                    int minind = int.MaxValue, maxind = -1;
                    for (int loop = 0; loop < mSeq.Length; ++loop)
                    {
                        if (mSeq[loop].IsSelected)
                        {
                            if (minind == int.MaxValue)
                                minind = loop;
                            maxind = loop;
                        }
                    }
                    if (minind == int.MaxValue)
                        return NRange.Empty;
                    return new NRange(minind, maxind + 1);
                }
            }

            public IStepCollection Tech { get { return tech; } }

            double mTraverseTime = double.NaN;

            /// <summary>Computes and gets the estimated time to execute the sequence plus moves</summary>
            public double TraverseTime
            {
                // Cached until Update sets it back to NaN. The first atom is reached from the
                // origin plus one Z change; each later gap is the travel from the previous end,
                // through its waypoints, to the next start. After low-Z travel only the travel
                // counts. Otherwise ping-pong lets the head moves overlap the travel, max(dist, 2
                // × overhead), and without it they add: dist 0.3 and overhead 0.2 give 0.4 or 0.7.
                get
                {
                    if (mTraverseTime.IsNaN())
                    {
                        mTraverseTime = 0;
                        CutMachine m = tech.Config.Machine;
                        var pings = m.Cut.SupportsPingPong;
                        var laser = new Leto(m);
                        double overhead = m.Cut.ZChangeTime;
                        for (int loop = 0, loopTo = mSeq.Length - 1; loop < loopTo; loop++)
                        {
                            if (loop == 0)
                                mTraverseTime += laser.ComputeTraverseTime(Point2.Zero, mSeq[loop].Start, false) + overhead;
                            else
                            {
                                double dist = 0;
                                var prev = mSeq[loop - 1];
                                var act = mSeq[loop];
                                if (prev.Waypoints == null || prev.Waypoints.Length == 0)
                                    dist = laser.ComputeTraverseTime(prev.End, act.Start, prev.LowZTravelAfter);
                                else
                                    dist = laser.ComputeTraverseTime(new Point2[] { prev.End }.Concat(prev.Waypoints.Select(x => (Point2)x)).Concat(new Point2[] { act.Start }), prev.LowZTravelAfter);

                                if (prev.LowZTravelAfter)
                                {
                                    mTraverseTime += dist;
                                }
                                else
                                {
                                    mTraverseTime += pings && !prev.PingPongOff ? Math.Max(dist, overhead * 2) : dist + overhead * 2;
                                }
                            }
                        }
                    }
                    return mTraverseTime;
                }
            }

            public enum EFrameAction
            {
                KeepFrame,
                ChangeFrame
            }

            /// <summary>
            /// null means cannot be repositioned
            /// </summary>
            public EFrameAction[] CanMoveSelection(short targetFrame, int indexToMove)
            {
                // can't move group steps out of the group
                if (indexToMove > 0 && mSeq[indexToMove - 1].IsGrouped && !mSeq[indexToMove - 1].IsGroupEnd)
                    return null;
                // Null when the insertion point falls inside a group, or when the selection cuts a
                // group apart.
                if (indexToMove < mSeq.Length && mSeq[indexToMove].IsGrouped && !mSeq[indexToMove].IsGroupStart)
                    return null;

                // A selected group member is accepted only when the selection reaches back to its
                // group's start; a group still open at the end of the selection also fails.
                var selected = mSeq.Where(a => a.IsSelected).ToList();
                var iinside = false;
                foreach (var item in selected)
                {
                    if (item.IsGroupStart)
                        iinside = true;
                    if (item.IsGrouped && !iinside)
                        return null;
                    if (item.IsGroupEnd)
                        iinside = false;
                }
                if (iinside)
                    return null;

                // A selection that is wholly in the target frame only keeps its frame. Otherwise
                // each selected atom needs bit 1 << targetFrame set in UFrames; frame 2, for
                // example, tests bit 4. If any lacks it, a multi-gantry machine cannot move the
                // selection and others may only keep the frame. A multi-gantry move must change
                // frame, while other machines get both choices.
                var found = selected.Select(a => a.NFrame).ToHashSet();
                if (found.Count == 1 && found.First() == targetFrame) return new[] { EFrameAction.KeepFrame };
                int bits = 1 << targetFrame;
                if (selected.Any(a => (a.UFrames & bits)==0))
                    return mMultiGantryLaser ? null : new[] { EFrameAction.KeepFrame };

                return mMultiGantryLaser ? new[] { EFrameAction.ChangeFrame } : new[] { EFrameAction.KeepFrame, EFrameAction.ChangeFrame };
            }

            /// <summary>
            /// Return the index of the step that have identical surroundings when the "from" step is routed.
            /// </summary>
            /// <param name="from">Step to which identical surroundings should be maintained</param>
            /// <returns>In ascending order of indices; routings around the step at the index + 1 will be the same as the given CutStep</returns>
            public IEnumerable<int> GetIdenticalRoutingSituations(CutAtom from)
            {
                // Applies only to inner atoms whose entity sits in an outer pline. For each atom
                // under that same outer pline, the steps met so far are recorded per outer entity.
                // A null goes in after an occurrence of from.Step and stops further recording for
                // that outer; the indices where from.Step occurs become candidates.
                if (from.IsInner && // from is an inner
                    from.Entity.Outer?.Entity is E2Pline opl)  // there is an outer layer
                {

                    List<int> candidates = new List<int>();
                    CutAtom to = null;
                    Dictionary<CutEntity, List<CutStep>> finishedStack = new Dictionary<CutEntity, List<CutStep>>();
                    // Stops one short of the end, since each index needs a following atom.
                    for (int i = 0; i < mSeq.Length - 1; ++i)
                    {
                        var s = mSeq[i];
                        if (s == from)
                        {
                            to = mSeq[i + 1];
                        }

                        if (s.Entity.Outer?.Entity == opl)
                        {
                            if (!finishedStack.TryGetValue(s.Entity.Outer, out var cut))
                            {
                                finishedStack[s.Entity.Outer] = cut = new();
                            }

                            if (cut.Count == 0 || cut[cut.Count - 1] != null)  // to detect if it's a slug made of multiple cut steps
                                cut.Add(s.Step);

                            if (s.Step == from.Step)
                            {
                                candidates.Add(i);
                                cut.Add(null); // mark this that that the slug is closed.
                            }
                        }
                    }

                    // A candidate is yielded only when the atom after it has the same step as the
                    // atom after from, and the recorded step histories of both outers match.
                    if (to != null && to.Entity.Outer == from.Entity.Outer)
                    {
                        foreach (var k in candidates)
                        {
                            if (mSeq[k + 1].Step == to.Step)
                            {
                                // Contours hit before hitting this point; these must be equal
                                if (finishedStack[mSeq[k].Entity.Outer].EQ(finishedStack[from.Entity.Outer]))
                                    yield return k;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Restores the order and frames, reroutes the whole sequence and restores the original
            /// traverse time; returns false when nothing was moved.
            /// </summary>
            public bool Reset()
            {
                if (mSeqModified)
                {
                    for (int i = 0; i < mSeq.Length; ++i)
                    {
                        mSeq[i] = mOriginal[i];
                        mSeq[i].NFrame = mOriginalFrames[i];
                    }
                    Update(new NRange(mSeq.Length));
                    mTraverseTime = TraverseTimeOriginal;
                    mSeqModified = false;
                    return true;
                }
                return false;
            }

            /// <summary>Move the selection, if any, to the position following `to`
            /// <para/>Returns a range that covers whatever segment was ACTUALLY modified</summary>
            public NRange MoveSelectionTo(int to, bool repeat, short targetFrame = -1)
            {
                // Moves the selection to just before index to. The range widens to take in the
                // destination: to is clamped to the length, and the range grows to include to when
                // moving up, or to - 1 when moving down. Example: a selection of 2..3 with to = 6
                // gives 2..6 exclusive.
                NRange r = SelectionRange;
                if (r.IsEmpty)
                    return r;
                if (to > mSeq.Length)
                    to = mSeq.Length;
                if (to < r.ToExcluding)
                    r.ExpandToInclude(to);
                else
                    r.ExpandToInclude(to - 1);


                List<CutAtom> selected = new();

                var mod = r;
                // With repeat and no target frame, each other window of the same length whose
                // steps match the range atom for atom, and that does not overlap it, gets the same
                // move, using the range's selection pattern. The range itself moves last, so its
                // atoms are still in place while the windows read their flags.
                if (repeat && targetFrame < 0)
                {
                    int ploop = 0, ploopTo = mSeq.Length - r.Count;
                    while (ploop <= ploopTo)
                    {
                        NRange other = new(ploop, ploop + r.Count);
                        if (other.Intersects(r))
                        {
                            ploop = r.ToExcluding;
                            continue;
                        }

                        bool mod2 = true;
                        for (int loop2 = 0; loop2 < r.Count; ++loop2)
                        {
                            if (mSeq[loop2 + r.From].Step != mSeq[loop2 + other.From].Step)
                            {
                                mod2 = false;
                                break;
                            }
                        }
                        if (mod2)
                        {
                            MoveInRange(other, r, to, selected, -1);
                            ploop = other.ToExcluding;
                            mod = mod.Union(other);
                        }
                        else
                            ++ploop;
                    }
                }
                MoveInRange(r, r, to, selected, targetFrame);

                // Update reroutes the union of all the changed windows, which is also what is
                // returned.
                Update(mod);
                mSeqModified = true;
                return mod;
            }

            /// <summary>
            /// Reads the selection pattern from refRange positions and applies it to the atoms of
            /// range. toRef - refRange.From is the insert offset, and each selected atom before it
            /// lowers the offset by one. Example: range [a, b, c, d] with a and b selected and
            /// offset 4 leaves rest c, d and offset 2, so it writes c, d, a, b.
            /// </summary>
            void MoveInRange(NRange range, NRange refRange, int toRef, List<CutAtom> selected, short targetFrame)
            {
                List<CutAtom> rest = mSeq.GetRange(range.From, range.Count).ToList();
                int irehtnt = toRef - refRange.From;
                selected.Clear();

                for (int loop = rest.Count - 1; loop >= 0; loop--)
                {
                    if (mSeq[loop + refRange.From].IsSelected)
                    {
                        var nx = rest[loop];
                        selected.Add(nx);
                        if (targetFrame >= 0)
                            nx.NFrame = targetFrame;
                        if (loop < irehtnt)
                            --irehtnt;
                        rest.RemoveAt(loop);
                    }
                }
                int i = range.From;
                for (int i2 = 0; i2 < irehtnt; ++i2)
                {
                    mSeq[i++] = rest[i2];
                }
                // selected was filled from the back, so reading it backwards restores the original
                // order.
                for (int j = selected.Count - 1; j >= 0; --j)
                {
                    mSeq[i++] = selected[j];
                }
                var loop3 = irehtnt;
                while (i < range.ToExcluding)
                {
                    mSeq[i++] = rest[loop3];
                    ++loop3;
                }
            }
            /// <summary>After the range has been changed, update the groundwork for the affected range
            /// Pline.Path may not change, but the entire sequence may need to be updated and
            /// UI may need to refresh to display new sequence nos.</summary>
            void Update(NRange range)
            {
                // Done state is undone from the end back to the range start, then redone forward,
                // so each atom from the range on sees the new order; sequence numbers are
                // rewritten along the way.
                int seqcount = mSeq.Length;
                for (int loop = seqcount - 1; loop >= range.From; --loop)
                {
                    mSeq[loop].Undone();
                }
                for (int loop2 = range.From; loop2 < seqcount; ++loop2)
                {
                    mSeq[loop2].Done();
                    if (mSeq[loop2].IsFinal)
                        mSeq[loop2].Entity.SeqNumber = loop2;
                }
                // expand the update range to include change in approach of the preceding cut
                // and closest point state of succeeding cut
                range.From = Math.Max(0, range.From - 1);
                range.ToExcluding = Math.Min(mSeq.Length, range.ToExcluding + 1);
                using (var pm = new PropMemo(tech, nameof(IgnoreSeqDirtyCalls), true))
                {
                    tech.PreProcessSeq(mSeq, range);
                    // RetainRouting false forces the widened range to be routed again;
                    // PostProcessSeq runs over the whole array because its flags depend on
                    // neighbouring atoms.
                    mSeq.GetRange(range.From, range.Count).ForEach(a => a.RetainRouting = false);    // force a recompute
                    tech.DoRouting(mSeq, range);
                    tech.PostProcessSeq(mSeq);
                }
                tech.MarkCodeDirty();
                tech.PFire(EProp.Sequence);
                mTraverseTime = double.NaN;
            }
        }

        /// <summary>
        /// The bits follow the stage order, and NeedsAll is all four of them.
        /// </summary>
        [Flags]
        protected enum ESeqFlags
        {
            NeedsGatherAtoms = 0x1,
            NeedsSetupFrame = 0x2,
            NeedsSequencing = 0x4,
            NeedsRouting = 0x8,
            NeedsAll = 0xF
        }

        public bool Modified { get { return _modified; } set { _modified = value; } }

        public Drawing2 Dwg { get { return mDwg; } protected set { mDwg = value; } }

        protected virtual void MarkCodeDirty() { Modified = true; }
        #endregion

        #region Toolables
        /// <summary>
        /// Contours are handled from the lowest Depth up, so contours with no inners go first. For
        /// each contour only the first enabled rule that matches is applied, and then the rule loop
        /// breaks. Topology is computed only when there are fewer than 500 contours.
        /// </summary>
        internal void ApplyFinishingRules(IList<Contour> contours)
        {
            Config.TippingParamsDirty();

            if (contours.Count < 500)
                FlatArranger.TopologyComputer.ComputeTopology(contours);

            var frs = new CutCAMSettings(Config);
            var maxdip = frs.MaxDipIntoSlats;
            var stitchesRequiredPerContour = frs.WirejointSpacing;
            foreach (var con0 in contours.OrderBy(a => a.Depth))
            {
                foreach (var rule in frs.FinishRules)
                {
                    if (rule.Disabled || !CutLib.CheckRule(rule, con0))
                        continue;

                    switch (rule.Action)
                    {
                        case EAfterCut.None:
                            break;

                        case EAfterCut.ScrapCut:
                            Scrap(con0.E2P, false);
                            break;

                        // Wire1 only sets the end joint; Wire2 and Wire3 then add one and two more
                        // joints.
                        case EAfterCut.Wire1:
                            con0.TCStep.EndJoint = true;
                            break;

                        case EAfterCut.Wire2:
                            con0.TCStep.EndJoint = true;
                            IncreaseWirejoints(con0.E2P, false);
                            break;

                        case EAfterCut.Wire3:
                            con0.TCStep.EndJoint = true;
                            IncreaseWirejoints(con0.E2P, false);
                            IncreaseWirejoints(con0.E2P, false);
                            break;

                        case EAfterCut.WireAuto: // Joints computation also uses the tipping data that's already computed
                            var cstep = con0.TCStep;
                            cstep.EndJoint = con0.Jointed = true;
                            var (microjoint1, microjoint2) = cstep.MicrojointPiece;
                            var (dip, tip) = CutLib.ComputeDeflection(con0.E2P.Pline, new Segment(microjoint2, microjoint1), Config, cstep.CC.KerfWidth, cstep.CC.GasPressure / 4, con0.TippingLeverage, con0.GetArea());

                            // A tip beyond maxdip, or a dip beyond 1.25 × maxdip, asks for 1 +
                            // ceil(log8(ratio)) joints. Spacing asks for perimeter ÷ spacing,
                            // rounded up through + 0.99. The larger count wins, capped at
                            // MaxMicrojoints. Example: maxdip 1 with tip 10 gives 1 + ceil(1.107)
                            // = 3, perimeter 1000 with spacing 400 gives 3, so two more joints are
                            // added.
                            var micrjointsSoFar = 1;
                            if (tip > maxdip + 1E-06)
                                micrjointsSoFar = Math.Max(micrjointsSoFar, 1 + (int)Math.Ceiling(Math.Log(tip / maxdip, 8)));
                            if (dip > maxdip * 1.25 + 1E-06)
                                micrjointsSoFar = Math.Max(micrjointsSoFar, 1 + (int)Math.Ceiling(Math.Log(dip / (maxdip * 1.25), 8)));

                            micrjointsSoFar = Math.Max((int)(con0.E2P.Pline.Perimeter / stitchesRequiredPerContour + 0.99), micrjointsSoFar);
                            micrjointsSoFar = Math.Min((int)frs.MaxMicrojoints, micrjointsSoFar);
                            for (int j = 1; j < micrjointsSoFar; ++j)
                                IncreaseWirejoints(con0.E2P, false);
                            break;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Decides how a piece pivoting on the axis and pushed at forcePt ends up. For an axis
        /// parallel to the slats, the distances from the axis to the piece's bound edges decide
        /// between locking, tipping and falling through. Any other axis uses the farthest
        /// discretised points on each side. TippingHeight only grows, so repeated calls keep the
        /// largest value.
        /// </summary>
        protected static CutEntity.EFreedomStates SetTippingHeight(
            CutEntity ce,
            Segment tippingAxis,
            Point2 forcePt,
            TippingParams tipParams)
        {
            if (tipParams.SlatsAlongX ? tippingAxis.A.Y.EQ(tippingAxis.B.Y) : tippingAxis.A.X.EQ(tippingAxis.B.X))
            {
                // Tipping axis parallel to slats
                var axisPos = tipParams.SlatsAlongX ? tippingAxis.A.Y : tippingAxis.A.X;
                var forcePos = tipParams.SlatsAlongX ? forcePt.Y : forcePt.X;
                // A force past the axis toward the positive side makes the negative side lift.
                bool negativeSideIsTippingUp = forcePos > axisPos;
                var tipDist = axisPos - (tipParams.SlatsAlongX ? ce.Pline.Bound.YMin : ce.Pline.Bound.XMin);
                var otherDist = (tipParams.SlatsAlongX ? ce.Pline.Bound.YMax : ce.Pline.Bound.XMax) - axisPos;

                var locking = Math.Max(tipDist, otherDist) < tipParams.LockingRadius * 0.9;
                if (!negativeSideIsTippingUp)
                    (tipDist, otherDist) = (otherDist, tipDist);

                if (locking
                    || (otherDist > tipParams.GapBetweenSlats * 0.95)
                    || ce.Inners.Where(a => a.IsCutFree).Where(a => negativeSideIsTippingUp
                        ? (tipParams.SlatsAlongX ? a.Pline.Bound.YMin : a.Pline.Bound.XMin) < axisPos
                        : (tipParams.SlatsAlongX ? a.Pline.Bound.YMax : a.Pline.Bound.XMax) > axisPos).Any())
                {
                    // locks at flush placement or too close to next slat or has a cutout on the other side = tipping up.
                    ce._TippingComments += locking ? " + Locking in hole due to thickness" : " + Too close to opposite slats OR has holes on up-side";
                    ce.TippingHeight = Math.Max(ce.TippingHeight, locking ? (float)tipParams.Thickness : (float)tipDist);
                    return locking ? CutEntity.EFreedomStates.Lock : CutEntity.EFreedomStates.Tipping;
                }
                // The contour is cut at its outermost crossings with the axis, and the part on the
                // tipping side is tested. If that part stays within the span, plus a kerf, and
                // runs one way along the axis, the piece falls through.
                var kerf = Math.Max(1E-3, tipParams.KerfWidth);
                var intersections = ce.Pline.GetIntersections(tippingAxis.A, tippingAxis.B, true);
                var st1 = intersections.MinBy(a => tipParams.SlatsAlongX ? a.Item1.X : a.Item1.Y);
                var en1 = intersections.MaxBy(a => tipParams.SlatsAlongX ? a.Item1.X : a.Item1.Y);
                var sted = st1.Item2 + ce.Pline[st1.Item2].GetLie(st1.Item1);
                var eded = en1.Item2 + ce.Pline[en1.Item2].GetLie(en1.Item1);

                var mid = negativeSideIsTippingUp ? ce.Pline.Slice(eded, sted) : ce.Pline.Slice(sted, eded);
                mid = mid.DiscretizeP(kerf * 0.5);
                if (tipParams.SlatsAlongX && mid.Bound.XMin > st1.Item1.X - kerf && mid.Bound.XMax < en1.Item1.X + kerf && (negativeSideIsTippingUp ? mid.Segs.All(a => a.B.X < a.A.X + 0.001) : mid.Segs.All(a => a.B.X > a.A.X - 0.001)) ||
                    !tipParams.SlatsAlongX && mid.Bound.YMin > st1.Item1.Y - kerf && mid.Bound.YMax < en1.Item1.Y + kerf && (negativeSideIsTippingUp ? mid.Segs.All(a => a.B.Y < a.A.Y + 0.001) : mid.Segs.All(a => a.B.Y > a.A.Y - 0.001)))
                {
                    // flat ends & UShape; convex side = tipping up
                    return CutEntity.EFreedomStates.FallThrough;
                }
                else
                {
                    // Other shape; convex side = tipping up
                    ce._TippingComments += " + Narrow opening OR concavities on up-side";
                    ce.TippingHeight = Math.Max(ce.TippingHeight, (float)tipDist);
                    return CutEntity.EFreedomStates.Tipping;
                }
            }
            var side = forcePt.Side(tippingAxis.A, tippingAxis.B);
            double otherSide = 0d, tipSide = 0d;
            // Points every 0.5 along the contour give the farthest reach on the force side and on
            // the other side.
            foreach (var point in ce.Pline.Discretize(0.5))
            {
                if (point.Side(tippingAxis.A, tippingAxis.B) == side)
                    tipSide = Math.Max(tipSide, tippingAxis.DistToSq(point));
                else
                    otherSide = Math.Max(otherSide, tippingAxis.DistToSq(point));
            }
            otherSide = Math.Sqrt(otherSide);
            tipSide = Math.Sqrt(tipSide);
            bool locking2 = Math.Max(otherSide, tipSide) < tipParams.LockingRadius * 0.9;
            var size = ce.Size;
            // A small piece without holes, under twice the slide space, falls through when both
            // reaches are under the slide space; otherwise it tips by the other side's reach.
            if (!locking2 && Math.Max(size.X, size.Y) < tipParams.SlideSpace * 2 && !ce.HasInners)
            {
                if (otherSide < tipParams.SlideSpace && tipSide < tipParams.SlideSpace)
                {
                    ce._TippingComments += " + Tiny and expected to fall through";
                    return CutEntity.EFreedomStates.FallThrough; // fully swings into the hole
                }
                ce._TippingComments += " + Tiny but can remain tippied";
                ce.TippingHeight = Math.Max(ce.TippingHeight, (float)otherSide); // partially swings
                return CutEntity.EFreedomStates.Tipping;
            }
            ce.TippingHeight = Math.Max(ce.TippingHeight, locking2 ? (float)tipParams.Thickness : (float)otherSide);
            return locking2 ? CutEntity.EFreedomStates.Lock : CutEntity.EFreedomStates.Tipping;
        }

        /// <summary>
        /// Pieces with an area over 100000 are declared Stable without analysis. raise keeps the
        /// highest enum value seen, so the result is the highest state over all sheet transforms.
        /// surePins gathers grid pins that support the piece under every transform.
        /// </summary>
        protected CutEntity.EFreedomStates EvaluateTipping(CutEntity ce, CutAtom finalAtom, TippingParams tipParams, List<Point2> grid, List<Matrix2> sheetInvXfm, List<Point2> surePins)
        {
            ce._TippingComments = null;
            ce.TippingHeight = 0;
            if (ce.Area > 100000)
            {
                ce._TippingComments = "Big cutout marked as stable without computation";
                return CutEntity.EFreedomStates.Stable;
            }

            var state = CutEntity.EFreedomStates.Stable;
            void raise(CutEntity.EFreedomStates s)
            {
                if (s > state)
                    state = s;
            }

            bool pinsAreSure = true;
            byte[] pinHits = surePins == null ? null : new byte[grid.Count];
            foreach (var invXfm in sheetInvXfm)
            {
                var pins = CutLib.GetSupportingPins(ce, grid, CompOnce, pinHits, invXfm);
                if (pins.Count == 0)
                {
                    pinsAreSure = false;
                    ce._TippingComments = "No pins";
                    raise(CutEntity.EFreedomStates.FallThrough);
                }
                else if (pins.Count == 1)
                {
                    if (sheetInvXfm.Count > 1 || ce.IsOuterPline)
                        pinsAreSure = false;
                    // With one pin, the weight at the centroid and the gas force at its point give
                    // a combined moment about the pin. The axis runs through the pin perpendicular
                    // to that moment, and the force point is the pin plus the moment.
                    var gas = CutLib.GetGasForce(ce, finalAtom, tipParams.GasForceFactor);
                    double weight = tipParams.MatDensity * ce.Area;
                    var moment = (ce.Centroid - pins[0]) * weight + (gas.Pt - pins[0]) * gas.Force;
                    var axis = new Segment(pins[0], pins[0] + moment.Rotated(Math.PI / 2));
                    ce._TippingComments = "One pin";
                    raise(SetTippingHeight(ce, axis, pins[0] + moment, tipParams));
                }
                else
                {
                    // Pins on one line give a hull of fewer than two nodes; the axis then joins
                    // the first and last pin.
                    var hull = new Pline(Geo.GetConvexHull((IList<Point2>)pins));
                    if (hull.Count < 2)
                    {
                        if (sheetInvXfm.Count > 1 || ce.IsOuterPline)
                            pinsAreSure = false;
                        var axis = new Segment(pins[0], pins[pins.Count - 1]);
                        var gas = CutLib.GetGasForce(ce, finalAtom, tipParams.GasForceFactor);
                        if (gas.Force.IsZero() || ce.Centroid.Side(axis.A, axis.B) == gas.Pt.Side(axis.A, axis.B))
                        {
                            ce._TippingComments = "Collinear pins. Forces on same side";
                            raise(SetTippingHeight(ce, axis, ce.Centroid, tipParams));
                            continue;
                        }
                        double gasMoment = gas.Force * axis.DistTo(gas.Pt, false);
                        double weightMoment = tipParams.MatDensity * ce.Area * axis.DistTo(ce.Centroid, false);
                        ce._TippingComments = $"Collinear pins. GasMoment={gasMoment}, WeightMoment={weightMoment}";
                        // The 0.8 factors let both sides be tried when the moments are close.
                        // Example: gas 10 and weight 11 try both, while gas 10 and weight 20 try
                        // only weight.
                        if (gasMoment > weightMoment * 0.8)
                            raise(SetTippingHeight(ce, axis, gas.Pt, tipParams));
                        if (weightMoment > gasMoment * 0.8)
                            raise(SetTippingHeight(ce, axis, ce.Centroid, tipParams));
                    }
                    else
                    {
                        hull.CloseCCW();
                        var gas = CutLib.GetGasForce(ce, finalAtom, tipParams.GasForceFactor);
                        Segment? weightAxis = CutLib.GetTippingAxis(hull, ce.Centroid);
                        Segment? gasAxis = gas.Force.IsZero() ? null : CutLib.GetTippingAxis(hull, gas.Pt);
                        if (weightAxis.HasValue)
                        {
                            pinsAreSure = false;
                            if (gasAxis.HasValue)
                            {
                                double gasMoment = gas.Force * gasAxis.Value.DistTo(gas.Pt, false);
                                double weightMoment = tipParams.MatDensity * ce.Area * weightAxis.Value.DistTo(ce.Centroid, false);
                                ce._TippingComments = $"GasMoment={gasMoment}, WeightMoment={weightMoment}";
                                if (gasMoment > weightMoment * 0.8)
                                    raise(SetTippingHeight(ce, gasAxis.Value, gas.Pt, tipParams));
                                if (weightMoment > gasMoment * 0.8)
                                    raise(SetTippingHeight(ce, weightAxis.Value, ce.Centroid, tipParams));
                            }
                            else
                            {
                                ce._TippingComments = "No gas force. Tipping towards centroid";
                                raise(SetTippingHeight(ce, weightAxis.Value, ce.Centroid, tipParams));
                            }
                        }
                        else if (gasAxis.HasValue)
                        {
                            // Signed distances give a net moment; a positive value means the gas
                            // force outweighs the weight and the piece tips.
                            double net = gas.Force * gasAxis.Value.DistTo(gas.Pt, true) - tipParams.MatDensity * ce.Area * gasAxis.Value.DistTo(ce.Centroid, true);
                            if (net > 0)
                            {
                                ce._TippingComments = "Gas tipping force more than weight stabilization";
                                raise(SetTippingHeight(ce, gasAxis.Value, gas.Pt, tipParams));
                            }
                            else
                            {
                                ce._TippingComments = "Weight stabilization more than gas tipping force.";
                                raise(CutEntity.EFreedomStates.Stable);
                            }
                        }
                        else
                        {
                            ce._TippingComments = "Both forces inside hull";
                            raise(CutEntity.EFreedomStates.Stable);
                        }
                    }
                }
            }

            // Pins hit under every sheet transform go into surePins, but only when no case above
            // cast doubt on them.
            if (pinsAreSure && surePins != null)
            {
                for (int i = 0; i < grid.Count; i++)
                {
                    if (pinHits[i] == sheetInvXfm.Count)
                        surePins.Add(grid[i]);
                }
            }
            return state;
        }

        /// <summary>
        /// A closed hull means the piece rests on several pins, and then only a gas force with a
        /// positive net moment about its tipping axis tips it; otherwise it is Stable. Otherwise
        /// the hull's first segment is the axis, the rules for collinear pins apply, and the higher
        /// of the gas and weight states is returned.
        /// </summary>
        protected CutEntity.EFreedomStates EvaluateTippingWithHull(CutEntity ce, CutAtom finalAtom, TippingParams tipParams, Pline hull)
        {
            ce.TippingHeight = 0;
            if (hull.IsClosed)
            {
                var gas = CutLib.GetGasForce(ce, finalAtom, tipParams.GasForceFactor);
                if (!gas.Force.IsZero())
                {
                    var forcePt = gas.Pt;
                    var axis = CutLib.GetTippingAxis(hull, forcePt);
                    if (axis.HasValue)
                    {
                        double net = gas.Force * axis.Value.DistTo(forcePt, true) - tipParams.MatDensity * ce.Area * axis.Value.DistTo(ce.Centroid, true);
                        if (net > 0)
                            return SetTippingHeight(ce, axis.Value, forcePt, tipParams);
                    }
                }
                return CutEntity.EFreedomStates.Stable;
            }

            var seg = hull[0];
            var force = CutLib.GetGasForce(ce, finalAtom, tipParams.GasForceFactor);
            if (force.Force.IsZero() || ce.Centroid.Side(seg.A, seg.B) == force.Pt.Side(seg.A, seg.B))
                return SetTippingHeight(ce, seg, ce.Centroid, tipParams);

            double gasMoment = force.Force * seg.DistTo(force.Pt, false);
            double weightMoment = tipParams.MatDensity * ce.Area * seg.DistTo(ce.Centroid, false);
            var gasState = CutEntity.EFreedomStates.UnEvaluated;
            var weightState = CutEntity.EFreedomStates.UnEvaluated;
            if (gasMoment > weightMoment * 0.8)
                gasState = SetTippingHeight(ce, seg, force.Pt, tipParams);
            if (weightMoment > gasMoment * 0.8)
                weightState = SetTippingHeight(ce, seg, ce.Centroid, tipParams);
            return weightState > gasState ? weightState : gasState;
        }

        public LayoutViewSettings DisplaySettings => new LayoutViewSettings(Config);

        /// <summary>The material specific gravity is defined as the material density over the density of water, to be dimensionless. SI units: [kg/m3]</summary>
        public class TippingParams
        {
            public readonly double GapBetweenSlats;
            public readonly double GapBetweenPins;
            public readonly double MatDensity;
            public readonly double GasForceFactor;
            public readonly double Thickness;
            public readonly bool SlatsAlongX;
            /// <summary>
            /// Zero means not computed; SlideSpace is half the smaller gap, so slats 50 and pins 40
            /// give 20.
            /// </summary>
            double _slideSpace;
            double mKerfWidth;
            double _lockingRadius = -1.0;
            Dictionary<double, bool> _lockingDict;

            /// <summary>
            /// MatDensity is weight per unit area: 9.81 × specific gravity × thickness ÷ 1e6, so
            /// 7.85 and 10 give about 0.00077. GasForceFactor is half of 0.1 × radius², so a radius
            /// of 1 gives 0.05.
            /// </summary>
            public TippingParams(double materialSpecificGravity, double thickness, double nozzleRadius, double gapBetweenSlats, double gapBetweenPins, bool slatsAlongX)
            {
                GapBetweenSlats = gapBetweenSlats;
                GapBetweenPins = gapBetweenPins;
                Thickness = thickness;
                MatDensity = 9.81 * materialSpecificGravity * thickness / 1E6;
                GasForceFactor = nozzleRadius * nozzleRadius * 0.1 / 2;
                SlatsAlongX = slatsAlongX;
            }

            /// <summary>Estimate of the gap that's within which bounds no walking is expected</summary>
            public double SlideSpace { get { if (_slideSpace == 0) _slideSpace = Math.Min(GapBetweenSlats, GapBetweenPins) / 2; return _slideSpace; } }
            /// <summary>
            /// Setting the kerf resets the cached locking radius.
            /// </summary>
            public double KerfWidth { get { return mKerfWidth; } set { mKerfWidth = value; this._lockingRadius = -1; } }

            /// <summary>
            /// Computes (t² − k²) ÷ 2k; example: thickness 10 and kerf 0.5 give 99.75.
            /// </summary>
            public static double CalculateLockingRadius(double thickness, double kerfWidth)
            {
                return (thickness * thickness - kerfWidth * kerfWidth) / (2 * kerfWidth);
            }

            public double LockingRadius { get { if (_lockingRadius < 0) _lockingRadius = CalculateLockingRadius(Thickness, mKerfWidth); return _lockingRadius; } }
            /// <summary>
            /// Cached per kerf width. True when half the larger gap is under 0.9 of the radius;
            /// example: gaps 50 and 40 with radius 99.75 give 25 &lt; 89.8.
            /// </summary>
            public bool IsSelfLocking(double kerfWidth)
            {
                if (_lockingDict == null || !_lockingDict.TryGetValue(kerfWidth, out bool iresult))
                {
                    if (_lockingDict == null) _lockingDict = new();
                    var ci = CalculateLockingRadius(Thickness, kerfWidth);
                    _lockingDict[kerfWidth] = iresult = Math.Max(GapBetweenPins, GapBetweenSlats) * 0.5 < ci * 0.9;
                }
                return iresult;
            }
        }
        public enum EOutlineOffset
        {
            Bridge,
            HalfBridge,
            HalfKerfWidth,


            Last
        }

        /// <summary>
        /// A node in the contour tree used by ApplyFinishingRules; inners are attached through
        /// CheckAndAddInner, and Depth orders the processing.
        /// </summary>
        public class Contour
        {
            public readonly IStepCollection Tech;
            public readonly E2Pline E2P;
            bool miCollides;
            public readonly TraceCut TCStep;
            /// <summary>
            /// 0 means not computed, 1 means stable and 2 means not stable.
            /// </summary>
            byte _stable;
            Contour mOuter;
            List<Contour> mInners;
            public bool Jointed { get; set; }
            public Contour(IStepCollection tech, E2Pline e2P, TraceCut tc)
            {
                Tech = tech;
                E2P = e2P;
                TCStep = tc;
            }

            /// <summary>
            /// A negative value means not computed yet.
            /// </summary>
            double _tippingLeverage = -1;
            Pline mOffset;

            /// <summary>Stable if the contour is open, will be stable on the slats, or locks itself in place</summary>
            public bool StableOnSlats
            {
                get
                {
                    if (_stable == 0)
                    {
                        if (E2P.Pline.IsOpen || CutLib.WillBeStableOnSlats(E2P.Pline, Inners.Select(a => a.E2P.Pline), Tech, TCStep.CC) || Tech.Config.TippingParams.IsSelfLocking(TCStep.CC.KerfWidth))
                            _stable = 1;
                        else
                            _stable = 2;
                    }
                    return _stable == 1;
                }
            }
            public double TippingLeverage
            {
                get
                {
                    if (_tippingLeverage < 0)
                        _tippingLeverage = CutLib.GetTippingLeverage(E2P.Pline, Inners.Select(a => a.E2P.Pline), Tech);
                    return _tippingLeverage;
                }
            }
            public bool Collides { get => miCollides; }
            /// <summary>
            /// Counts the levels below the contour. Example: an island inside a hole inside an
            /// outer gives island 0, hole 1, outer 2.
            /// </summary>
            public int Depth
            {
                get
                {
                    if (mInners.IsBlank()) return 0;
                    return mInners.Max(a => a.Depth + 1);
                }
            }
            public Contour Outer { get { return mOuter; } }
            public IEnumerable<Contour> Inners => mInners ?? Enumerable.Empty<Contour>();

            /// <summary>
            /// Containment is tested on the first two nodes only. When contained, the contour is
            /// pushed down to the deepest inner that accepts it, or else attached here.
            /// </summary>
            internal bool CheckAndAddInner(Contour other)
            {
                if (other.E2P.Pline.Nodes.Take(2).Any(pt => Tech.CompOnce.PlineContains(E2P.Pline, pt)))
                {
                    if (!Inners.Any(con => con.CheckAndAddInner(other)))
                    {
                        mInners ??= new List<Contour>();
                        mInners.Add(other);
                        other.mOuter = this;
                    }
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Normalises the pair so that an outer pline is the other side, and skips pairs that
            /// are both open or that involve an open pline and an outer. Bounds inflated by
            /// spaceRequired act as a cheap prefilter, and the pair is checked only when at least
            /// one side is not yet colliding and at least one is unstable on the slats.
            /// </summary>
            internal void CheckCollision(Contour other, double spaceRequired)
            {
                var t1 = E2P.Pline;
                var t2 = other.E2P.Pline;
                if (t1.IsOuter && !t2.IsOuter)  // swap around
                {
                    other.CheckCollision(this, spaceRequired);
                    return;
                }
                if (t1.IsOpen)
                {
                    if (t2.IsOpen || t2.IsOuter || t1.IsOuter)
                        return;
                    else
                        other.CheckCollision(this, spaceRequired);
                    return;
                }

                if (!miCollides || !other.miCollides)
                {
                    if (t1.Bound.InflatedL(spaceRequired).Intersects(t2.Bound))
                    {
                        if (!StableOnSlats || !other.StableOnSlats)
                        {
                            // The offset is built once, from the first spaceRequired seen, and
                            // reused afterwards.
                            if (mOffset == null)
                            {
                                if (t1.IsCircle)
                                    mOffset = Pline.MakeCircle(t1[0].Center, t1[0].Radius + spaceRequired);
                                else
                                    mOffset = Outline.OffsetPline(E2P.Pline, spaceRequired);
                            }
                            // For an outer and inner pair only the inner contour is flagged; for
                            // two of the same kind each one is flagged if it is unstable.
                            var qr = PlineIntersecter.GetCollisions(new() { new() { mOffset }, new() { t2 } }, t1.IsOuter != t2.IsOuter ? 0 : 2);
                            if (qr.Any())
                            {
                                if (t1.IsOuter != t2.IsOuter)
                                {
                                    if (t1.IsOuter)
                                        other.miCollides = !other.StableOnSlats;
                                    else
                                        miCollides = !StableOnSlats;
                                }
                                else
                                {
                                    miCollides = !StableOnSlats;
                                    other.miCollides = !other.StableOnSlats;
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Subtracts closed, non-jointed inners unless the host step marks, and floors the
            /// result at 1e-6.
            /// </summary>
            public double GetArea()
            {
                return Math.Max(1e-6,E2P.Pline.Area - Inners.Where(a => !a.Jointed && a.E2P.Pline.IsClosed && !TCStep.CC.IsMarking).Sum(a => a.E2P.Pline.Area));
            }
        }

        /// <summary>
        /// Caches one point-in-pline tester per pline, with a 0.1 tolerance, while circles are
        /// tested directly. Clear drops the testers.
        /// </summary>
        public class ComputeOnce
        {
            public void Clear()
            {
                mPPPMap.Clear();
            }

            public bool PlineContains(Pline pline, Point2 pt)
            {
                if (pline.IsCircle)
                    return pline.Contains(pt) > 0;
                else
                {
                    if (!mPPPMap.TryGetValue(pline, out var ppp))
                    {
                        mPPPMap[pline] = ppp = new PointInPlineTester(pline, 0.1);
                    }
                    return ppp.Contains(pt);
                }
            }

            Dictionary<Pline, PointInPlineTester> mPPPMap = new();
        }

        /// <summary>
        /// Plines are stored frozen: a frozen input is shared, and anything else becomes a frozen
        /// clone.
        /// </summary>
        public readonly struct PlineItem
        {
            public readonly Pline Pline;
            public readonly bool IsOuter;
            public readonly bool IsPartContour;
            public readonly EContourType ContourType;
            public PlineItem(Pline pline, bool isPartContour, bool isOuter, EContourType type)
            {
                Pline = pline.IsFrozen ? pline : pline.Clone().Freeze();
                IsPartContour = isPartContour;
                IsOuter = isOuter;
                ContourType = type;
            }

            /// <summary>
            /// Clones before transforming, so the frozen original stays unchanged.
            /// </summary>
            public PlineItem XFormed(Matrix2 xfm)
            {
                return new PlineItem(Pline.Clone().Xform(xfm), IsPartContour, IsOuter, ContourType);
            }
        }
        #endregion
    }
}
