/*
 * Builds and draws the view of a whole cut sequence taken from an IStepCollection. OnShow creates
 * a CutAtomVM for every atom and, for sequences under 10000 atoms, a CutEntityVM for each closed
 * cut entity reached by a final atom. It also registers a SelectedAtomActor in MiscActors, and
 * OnHide undoes all of this, so child VMs exist only between the two calls. Meshes and step VMs
 * come from per-instance caches keyed by pline and step. Moving CurrentAtom marks atoms done or
 * not done, which in turn flags their entities, while picking and all drawing read the same atom
 * array.
 */
using System.Drawing;

namespace Flux
{
    public class CutSeqVM : VModel
    {
        /// <summary>
        /// Number of atoms treated as done: OnCurrentChanged sets Done on every atom whose index is
        /// below it.
        /// </summary>
        private int mCurrentAtom;
        private bool mDrawInteractiveSeqAids;
        /// <summary>
        /// Reused buffer for DrawRoutingPointsTo, cleared on every call.
        /// </summary>
        private readonly List<Point2> _routingPoints = [];
        private readonly List<CutEntityVM> mEntityVMs = [];
        private bool mPingPongAvailable;
        private readonly Dictionary<Pline, Mesh2> mPlineMeshMap = [];
        private CutSeqVM.SelectedAtomActor? mSelectionActor;
        /// <summary>
        /// Atom array read directly by SelectedAtomActor as well as by this class.
        /// </summary>
        private CutAtom[] mSeq;
        private readonly Dictionary<CutStep, CutStepVM> mStepVMMap = [];
        private IStepCollection mTech;

        public CutSeqVM(IStepCollection tech)
            : base(null)
        {
            mTech = tech;
            mSeq = tech.Sequence;
            // Ping-pong travel counts as unavailable when the machine has no cut config.
            mPingPongAvailable = tech.Config.Machine.Cut?.SupportsPingPong ?? false;

            // Sequence-change notifications from the collection reach OnSeqChanged.
            tech.PWatch(OnSeqChanged);
        }

        public int CurrentAtom
        {
            get
            {
                return mCurrentAtom;
            }
            set
            {
                if (mCurrentAtom != value)
                {
                    // Runs before the field is updated because it needs the old value to know
                    // which atoms to flip.
                    OnCurrentChanged(mCurrentAtom, value);
                    mCurrentAtom = value;
                }
            }
        }

        public bool DrawInteractiveSeqAids
        {
            get
            {
                return mDrawInteractiveSeqAids;
            }
            set
            {
                if (mDrawInteractiveSeqAids != value)
                {
                    mDrawInteractiveSeqAids = value;
                    Redraw();

                    // Labels follow the aid toggle; atoms without a VM are skipped.
                    foreach (CutAtom a in mSeq)
                    {
                        if (a.VModel != null)
                        {
                            a.VModel.ShowLabel = value;
                        }
                    }
                }
            }
        }

        public VModel? Pick(Point2 pt)
        {
            // store the one nearest point
            CutAtom? nearestAtom = null;
            // The starting minimum is the pick box, so only steps nearer than that can win.
            double minDist = FX.PickBoxF;

            foreach (CutAtom a in mSeq)
            {
                // Steps are measured in their entity's local frame, so the pick point is first
                // mapped by the inverse transform.
                Point2 lpt = pt * a.Entity.InvXfm;
                CutStep st = a.Step;
                double d; // < 0 ? inside : dist to border 

                // A cheap bound test comes before the exact distance. The bound is grown by the
                // pick box so points just outside the step still qualify.
                Bound2 inflatedStepBounds = st.Bound.InflatedL(FX.PickBoxF);
                if (inflatedStepBounds.Contains(lpt))
                {
                    d = st.DistTo(lpt);

                    if (d < minDist)
                    {
                        minDist = d;
                        nearestAtom = a;
                    }
                }
            }

            // Fallback when no step is near: a point inside a done, tipping entity selects that
            // entity's first atom. It is skipped at 1000 or more entity VMs, and the containment
            // test uses the untransformed point and requires a positive Contains result.
            if (nearestAtom == null && mEntityVMs.Count < 1000)
            {
                foreach (CutEntityVM vm in mEntityVMs)
                {
                    if (vm.Mood != EMood.Unselectable && vm.Entity.FreedomState == CutEntity.EFreedomStates.Tipping)
                    {
                        if (vm.Entity.Pline.Contains(pt) > 0)
                        {
                            nearestAtom = vm.Entity.Atoms.First();
                            break;
                        }
                    }
                }
            }
            // Null when neither pass finds anything.
            return nearestAtom?.VModel;
        }

        public void RedrawTraverseLines()
        {
            mSelectionActor?.Redraw();
        }

        public void RefreshAtoms(NRange range)
        {
            // The range end is clamped to the array length, e.g. range 5..20 on 12 atoms refreshes
            // atoms 5 to 11.
            for (int n = range.From, N = Math.Min(mSeq.Length, range.ToExcluding); n < N; n++)
            {
                // Only atoms that already have a VM are rebuilt, so nothing happens while the
                // sequence is hidden.
                if (mSeq[n].VModel != null)
                {
                    mSeq[n].VModel!.Removed(this);
                    // The initializer reads the old VM's ShowLabel before the new VM is assigned,
                    // carrying the label state across. The new VM starts with Done false.
                    mSeq[n].VModel = new CutAtomVM(mSeq[n], GetStepVM)
                    {
                        ShowLabel = mSeq[n].VModel!.ShowLabel,
                    };
                }
            }
            // A single ChildAdded notification covers the whole range.
            ChildAdded();
        }

        public override void Draw()
        {
            // Layouts draw a filled sheet rectangle anchored at the origin.
            if (mTech is Layout lay)
            {
                Size2 size = lay.SheetSize;
                Pline sheetOutline = Pline.MakeRectangle(0, 0, size.X, size.Y);

                Lux.Layer = ELayer.CutSheetOutline;
                Lux.FillPline(sheetOutline);
            }
            // sheared sheet, and only one outer pline. We're okay handling that.
            else if (mTech.Config.Settings.ShearedSheet && mTech.Dwg.HasOneOuterPline)
            {
                Pline opl = mTech.Dwg.OuterPline;
                // ShearedLies yields index pairs, each a run of outline segments wrapped past the
                // end. With 8 segments, pair (6, 2) becomes 6..10 and draws segments 6, 7, 0, 1.
                // An odd trailing index is ignored.
                List<int> sheared = CutLib.ShearedLies(opl, mTech.Config.Settings.ShearedSheetMargins);
                List<Point2> vecs = [];
                for (int n = 0; n < sheared.Count - 1; n += 2)
                {
                    int from = sheared[n];
                    int to = sheared[n + 1];
                    if (to < from)
                    {
                        to += opl.Count;
                    }
                    for (int m = from; m < to; ++m)
                    {
                        Segment seg = opl[m % opl.Count];
                        vecs.AddM(seg.A, seg.B);
                    }
                }
                if (vecs.Count > 0)
                {
                    Lux.Layer = ELayer.FeasibilityBad;
                    Lux.Draw(EDraw.Lines, vecs);
                }
            }
            if (mDrawInteractiveSeqAids)
            {
                if (mTech.Config.Settings.ElemSortDirection != Sheaf.EBeltSortDir.Staggered)
                {
                    Lux.Layer = ELayer.CutPathMainHint;
                    // The hint curve runs through the start points of labelled atoms in sequence
                    // order.
                    var pts = mSeq.Where(x => !x.Label.IsBlank()).Select(x => x.Start).ToList();

                    if (pts.Count > 1)
                    {
                        // Each end point is repeated twice more, so 3 labelled starts become 7
                        // points. With fewer than two starts no curve is drawn.
                        pts.Insert(0, pts[0]);
                        pts.Add(pts[pts.Count - 1]);
                        pts.Insert(0, pts[0]);
                        pts.Add(pts[pts.Count - 1]);

                        // The weights are two leading zeros, the values generated from the point
                        // count, then the point count three times.
                        List<double> wts = [0, 0];
                        wts.AddRange(pts.Count.Generate().Select(z => (double)z));
                        wts.AddM(pts.Count, pts.Count, pts.Count);
                        Spline2 bdr = new(pts, wts);
                        Lux.DrawPline(bdr.DiscretizeToArcs(20).Cleanup(true));
                    }
                }
            }

            // auto joints at the start of pline cuts
            for (int n = 0, N = mSeq.Length; n < N; n++)
            {
                CutAtom atom = mSeq[n];
                if (atom.Step is PlineCut ci && ci.AutojointAtStart)
                {
                    // Soft-suppressed approaches are still shown, dimmed on the off-hint layer
                    // with a disabled pierce mark. Nano-suppressed ones are not drawn at all, and
                    // the rest use the cut condition's color.
                    if (atom.Flags.HasFlag(CutAtom.EFlags.SuppressApproachSoft))
                    {
                        Lux.Layer = ELayer.CutPathsOffHint;
                        Lux.DrawPline(ci.TD0.AppProfile.Xformed(atom.Xfm));
                        TraceCutVM.DrawPiercePt(atom.Start, ci.Pierce, 10.0, disabled: true);
                    }
                    else if (!atom.Flags.HasFlag(CutAtom.EFlags.SuppressApproachNano))
                    {
                        Lux.Layer = ELayer.CutPathsOffMain;
                        Lux.Color = ci.CC.GetUIColor();
                        Lux.DrawPline(ci.TD0.AppProfile.Xformed(atom.Xfm));
                        TraceCutVM.DrawPiercePt(atom.Start, ci.Pierce, 10.0, disabled: false);
                    }
                }
            }
        }

        public override VModel? GetChildVM(int n)
        {
            // Children are numbered atoms first, then entity VMs. With 5 atoms and 2 entity VMs, n
            // = 6 gives entity VM 1 and n = 7 gives null.
            if (n < mSeq.Length)
            {
                return mSeq[n].VModel;
            }
            n -= mSeq.Length;
            if (n < mEntityVMs.Count)
            {
                return mEntityVMs[n];
            }
            return null;
        }

        protected override void OnHide()
        {
            // Detaches everything OnShow attached, so a later OnShow starts from empty. The mesh
            // and step VM caches are kept.
            foreach (CutAtom atom in mSeq)
            {
                atom.PUnwatch(OnAtomPropChanged);
                atom.VModel = null;
                atom.Entity.VModel = null; // sometimes the model stays longer than the VM, when referenced by the ui
            }
            mEntityVMs.Clear();

            MiscActors.Remove(mSelectionActor);
            mSelectionActor = null;
        }

        protected override void OnShow()
        {
            // Sequences of 10000 or more atoms get no entity VMs, so their atoms have nothing to
            // forward Done to.
            bool incEnts = mSeq.Length < 10000;
            foreach (CutAtom atom in mSeq)
            {
                atom.VModel = new CutAtomVM(atom, GetStepVM);
                atom.PWatch(OnAtomPropChanged);

                // Only final atoms of closed, cut entities get an entity VM. Storing it on the
                // entity is what lets CutAtomVM.Done reach it.
                if (incEnts && atom.IsFinal && atom.Entity.IsClosedPline && atom.Entity.IsCut)
                {
                    mEntityVMs.Add(atom.Entity.VModel = new CutEntityVM(atom.Entity, GetMesh));
                }
            }
            MiscActors.Add(mSelectionActor = new SelectedAtomActor(this));
        }

        private void DrawRoutingPointsTo(int atomIndex)
        {
            _routingPoints.Clear();
            // Atom 0 has no predecessor, so nothing is drawn for it.
            if (atomIndex > 0)
            {
                CutAtom fr = mSeq[atomIndex - 1];
                CutAtom to = mSeq[atomIndex];

                // The path runs from the previous atom's end, through its waypoints, to this
                // atom's start.
                _routingPoints.Add(fr.End);
                if (fr.Waypoints != null)
                {
                    _routingPoints.AddRange(fr.Waypoints.Select(a => (Point2)a));
                }
                _routingPoints.Add(to.Start);

                // Layer priority: low-Z travel first, then no-ping-pong when the atom turns it off
                // or the machine lacks it, else ping-pong.
                if (fr.LowZTravelAfter)
                {
                    Lux.Layer = ELayer.CutPathsTravelLTT;
                }
                else if (fr.PingPongOff || !mPingPongAvailable)
                {
                    Lux.Layer = ELayer.CutPathsTravelHTNoPingPong;
                }
                else
                {
                    Lux.Layer = ELayer.CutPathsTravelHTPingPong;
                }
                Lux.Draw(EDraw.StripLines, _routingPoints);
                Lux.DrawCosmeticArrows(_routingPoints, strip: true);
            }
        }

        private Mesh2 GetMesh(Pline pline)
        {
            // One mesh per pline instance, kept for the VM's lifetime.
            if (!mPlineMeshMap.TryGetValue(pline, out Mesh2? mesh))
            {
                mPlineMeshMap[pline] = mesh = new Mesh2([pline]);
            }
            return mesh;
        }

        private CutStepVM GetStepVM(CutStep step)
        {
            // Atoms sharing a step get the same step VM.
            if (!mStepVMMap.TryGetValue(step, out CutStepVM? vm))
            {
                mStepVMMap[step] = vm = CutStepVM.Make(step);
            }
            return vm;
        }

        private void OnAtomPropChanged(object sender, EProp prop)
        {
            if (prop == EProp.IsSelected && mSelectionActor != null)
            {
                // Selection changes redraw the selection actor through BA.Post; other property
                // changes are ignored.
                BA.Post(mSelectionActor.Redraw);
            }
        }

        private void OnCurrentChanged(int nPrev, int nCurrent)
        {
            if (nPrev != nCurrent)
            {
                // Forward from 2 to 5 sets Done on atoms 2, 3 and 4; backward from 5 to 2 clears
                // 4, 3 and 2. Both loops stay within the array and need the VMs made by OnShow.
                if (nPrev < nCurrent) // move forward
                {
                    for (int n = nPrev; n < nCurrent && n < mSeq.Length; ++n)
                    {
                        mSeq[n].VModel!.Done = true;
                    }
                }
                else // move backward
                {
                    for (int n = Math.Min(mSeq.Length - 1, nPrev - 1); n >= nCurrent; --n)
                    {
                        mSeq[n].VModel!.Done = false;
                    }
                }
                // If the new current atom's start is outside the view, the view is shifted so that
                // start becomes its midpoint. Index 0 and past-end values never move the view.
                if (nCurrent != 0 && nCurrent < mSeq.Length)
                {
                    CutAtom atom = mSeq[nCurrent];
                    Bound2 viewBounds = Lux.UIScene.Bound2;
                    if (!viewBounds.Contains(atom.Start))
                    {
                        Lux.UIScene.ZoomRegion(Lux.UIScene.Bound2.Translated(atom.Start - (Point2)Lux.UIScene.Bound2.Midpoint), 0.3);
                    }
                }
            }
        }

        private void OnSeqChanged(object sender, EProp prop)
        {
            // Only the hint curve depends on the sequence, so a redraw is needed only while the
            // aids are shown.
            if (prop == EProp.Sequence && mDrawInteractiveSeqAids)
            {
                Redraw();
            }
        }

        private class SelectedAtomActor(CutSeqVM owner)
            : VModel(null)
        {
            public readonly CutSeqVM mOwner = owner;

            public override void Draw()
            {
                CutAtom[] atoms = mOwner.mSeq;
                CutEntity? fce = null;
                for (int i = 0; i < atoms.Length; i++)
                {
                    CutAtom atom = atoms[i];
                    // Routing is drawn into each selected atom and out of it into the following
                    // atom.
                    if (atom.IsSelected || (i > 0 && atoms[i - 1].IsSelected))
                    {
                        mOwner.DrawRoutingPointsTo(i);
                    }
                    if (atom.IsSelected)
                    {
                        if (atom.IsFinal)
                        {
                            // The last selected final atom's entity decides the support display.
                            fce = atom.Entity;
                        }
                        if (atom.Step is CLLaserCut lc)
                        {
                            if (lc.Type == CLLaserCut.EType.Free || lc.Type == CLLaserCut.EType.Island || lc.Type == CLLaserCut.EType.CommonLine)
                            {
                                Lux.Layer = ELayer.Select;
                                foreach (Segment j in lc.Path.Segs.Where(a => a.IsTagged))
                                {
                                    Lux.DrawPointMarker(j.A * atom.Xfm, 12f, 128f, EPointMarker2D.Tag);
                                }
                            }
                        }
                    }
                }

                // Support pins are shown only for a cut-free entity in a layout whose first step
                // is not a CLLaserCut.
                if (fce is { IsCutFree: true } && mOwner.mTech is Layout lay && fce.FirstAtom.Step is not CLLaserCut)
                {
                    Lux.Layer = ELayer.FeasibilitySupport;
                    Lux.Color = BA.Clr(255, 0, 50);

                    // Pins come from the layout's support settings over the entity's bounds and
                    // are then narrowed by the entity itself.
                    var supports = CutLib.GetSupportingPins(fce, [.. CutLib.GetSupportingPins(fce.Pline.Bound, lay.Settings.Support)], lay.CompOnce);
                    if (supports.Count > 0)
                    {
                        // More than two pins are reduced to their convex hull.
                        if (supports.Count > 2)
                        {
                            supports = [.. Geo.GetConvexHull(supports)];
                        }
                        Lux.DrawPointMarkers(supports, 6f, 20f, EPointMarker2D.Angle);
                    }
                }
            }
        }
    }
}
