/*
 * Finds straight edges that two different input polylines share, and turns the shared and unshared
 * pieces into cutting paths with lead-ins and lead-outs. SetInput collects every edge as an
 * enter/exit event pair sorted by Y. MarkCommon sweeps those events, splitting collinear overlaps
 * into shared segments (emitted once per overlap) and unshared remainders, and records which
 * polylines share something. PostProcess stitches the segments into slices and loops and passes
 * them to one of three builders chosen by the algorithm code; each builder tags its paths with the
 * bit flags below and returns a new PlineSet. State lives in instance lists that are never
 * cleared, so the intended sequence is SetInput, then MarkCommon, then PostProcess.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Geom {
    /// <summary>
    /// The fixed Guid gives the class a stable COM identity.
    /// </summary>
    [Guid("37200001-EEF1-4196-AF10-707903F51140")]
    public class CommonLiner : ICommonLiner {
        /// <summary>
        /// Algorithm codes for PostProcess: OUTERSHAPE goes to ProcessTypeC, NOTCHHOLE to
        /// ProcessTypeB, and COMMONCUT, PARTBYPART or any other value to ProcessTypeA.
        /// </summary>
        const int COMMONCUT = 0,										// CommonLiner Algorithm
                    NOTCHHOLE = 1,
                    OUTERSHAPE = 2,
                    PARTBYPART = 3;


        /// <summary>
        /// Always reads 4; assignments are ignored.
        /// </summary>
        public int Version {
            get { return 4; }
            set { }
        }
        /// <summary>
        /// Target windings: PostProcess and ProcessTypeC flip loops whose winding disagrees with
        /// these.
        /// </summary>
        public bool HolesCCW { get; set; }
        public bool OuterCCW { get; set; }
        /// <summary>
        /// Preferred pierce directions. Each is compared through Math.Cos with the angle from a
        /// loop's bounding-box centre, so it is an angle in radians.
        /// </summary>
        public double HolePierceAt { get; set; }
        public double OuterPierceAt { get; set; }
        /// <summary>
        /// Lead-in length; PostProcess raises any value below 1 to 1.
        /// </summary>
        public double ApproachLength { get; set; }
        /// <summary>
        /// Length of a shared line or loop stretch that is reused as a lead along already-cut
        /// material.
        /// </summary>
        public double CLCOverlap { get; set; }
        /// <summary>
        /// A zero value suppresses lead-outs in ProcessTypeB and ProcessTypeC; slice tips always
        /// use at least .1.
        /// </summary>
        public double EscapeLength { get; set; }
        /// <summary>
        /// Read only by ProcessTypeB, which then bridges pairs of holes through the slice between
        /// them.
        /// </summary>
        public bool JoinHoles { get; set; }

        //////////////////////////////////////////////////////////////////
        //
        // bits in SLICE tags
        //
        const int STARTINNER = 1 << 4,								// Type B, two inner pierces
                    STARTOUTER = 1 << 5,								// Type B, one inner, one outer pierce
                    ENDINNER = 1 << 6,									// Type B, two inner pierces
                    ENDOUTER = 1 << 7,									// Type B, one inner, one outer pierce
                    GHOSTAPPROACH = 1 << 8,								// approach outside part
                    NULLPIERCE = 1 << 9,								// not outputted but must be in work set
                    FLIPPABLE = 1 << 10,								// slice can be flipped if in direction
                    LASTINPART = 1 << 11,								// ProcessTypeC : last pline in part
                    DONTOUTPUT = 1 << 12,								// used internally to allow slices to be extended
                    PREVENTFLIP = 1 << 13;


        //////////////////////////////////////////////////////////////////
        //
        // Shared data member.
        //
        HashSet<uint>		mShared = new HashSet<uint>();			// set of shared pline pairs
        /// <summary>
        /// Stays null until the first GetSharePair call, which fills and caches it.
        /// </summary>
        List<uint>			mSharedList = null;						// set of shared pline pairs
        /// <summary>
        /// Indexed by input polyline position; GatherEvents adds one slot per polyline and
        /// MarkShared sets both slots of a pair.
        /// </summary>
        List<bool>			mHasCommon = new List<bool>();			// true if plines has one or more edge in common


        //////////////////////////////////////////////////////////////////
        //
        // Scanner internal data
        //
        List<Edge>		mActive = new List<Edge>();				// scanner stores line segments here
        /// <summary>
        /// Filled by GatherEvents and sorted by Y; each edge appears twice, once entering and once
        /// leaving.
        /// </summary>
        List<Event>		mEvents = new List<Event>();			// CommonLiner.Event store here

        /// <summary>
        /// Pieces of edges that overlap no other polyline's edge; each keeps its source polyline
        /// index in Tag.
        /// </summary>
        List<Edge>		mUnsharedSegs = new List<Edge>();		// working segments from scanner
        /// <summary>
        /// One edge per overlap, tagged with the lower of the two polyline indices.
        /// </summary>
        List<Edge>		mSharedSegs = new List<Edge>();			// working segments from scanner




        //////////////////////////////////////////////////////////////////
        //
        // Used by post processor
        //
        List<int>		mStartAt = new List<int>();				// slice N starts at hole mStartAt[N]
        /// <summary>
        /// Parallel to mSlices; an entry of -1 or any negative value means that end touches no
        /// loop.
        /// </summary>
        List<int>		mEndAt = new List<int>();				// slice N ends at hole mEndAt[N]

        /// <summary>
        /// Stitched from mSharedSegs; ProcessTypeA may set entries to null once it folds them into
        /// other slices.
        /// </summary>
        List<Pline>		mSlices = new List<Pline>();			// each plines is a shared line across two plines
        /// <summary>
        /// Stitched from mUnsharedSegs; the low two Tag bits classify each as inner (1) or outer
        /// (2).
        /// </summary>
        List<Pline>		mHoles = new List<Pline>();				// unioned unshared line segments



        // constructor

        public CommonLiner() {
            // Defaults for lead lengths; the pierce angles start at 0 and both winding flags start
            // false.
            ApproachLength = 5;
            EscapeLength = 5;
            CLCOverlap = 5.0;
        }
        ////////////////////////////////////////////////////////////////////////
        //
        // Private Routines
        //

        private bool CheckQuick(Edge old, Edge seg) {

            // is there convincingly potential overlap

            if (old.Curved || seg.Curved)
                return false;

            // Edges of the same polyline never count as shared.
            if (old.Tag == seg.Tag)
                return false;

            // Both ends of seg must lie within .0001 of the infinite line through old; only then
            // do the two edges overlap collinearly.
            if (seg.A.DistToLine(old.A, old.B) > .0001)
                return false;

            if (seg.B.DistToLine(old.A, old.B) > .0001)
                return false;

            // they overlap, get the shared info
            Point pos = seg.A.SnapToLine(old.A, old.B);
            // Advances old's start to where seg begins. The stretch behind is dropped here, while
            // Check records it as unshared.
            if (old.A.DistTo(pos) > .0001) {
                old.A = pos;
            }
            // seg ends before old, so seg is fully covered: it is emptied, old keeps only the part
            // above it, and true stops the caller from adding seg to the active list.
            if (seg.B.Y < old.B.Y) {
                if (seg.A.DistTo(seg.B) > .0001)
                    MarkShared(old.Tag, seg.Tag);
                old.A = seg.B.SnapToLine(old.A, old.B);
                seg.A = seg.B;
                return true;
            } else {
                // old ends first or at the same height: old is emptied and seg continues from
                // old's snapped end. True comes back only when nothing of seg remains, for example
                // when the two edges are identical.
                pos = old.B.SnapToLine(seg.A, seg.B);
                if (seg.A.DistTo(pos) > .0001)
                    MarkShared(old.Tag, seg.Tag);
                old.A = old.B;
                seg.A = pos;
                return (seg.A.DistTo(seg.B) < .0001);
            }
        }

        //
        // return set of shared pairs
        //

        public uint GetSharePair(int n) {
            // The scan runs lazily on the first call and the sorted list is cached, so later calls
            // with any n reuse it. It uses CheckQuick, which only marks pairs and builds no
            // segments; the edge starts it trims are put back, so MarkCommon can still follow.
            if (mSharedList == null) {
                // CheckQuick moves edge starts, so they are saved by event index and restored
                // afterwards; both events of an edge point at the same Edge object.
                List<Point> starts = mEvents.Select(a => a.E.A).ToList();
                foreach (Event upcoming in mEvents) {
                    if (upcoming.Enter) {
                        bool match = false;
                        foreach (Edge old in mActive)
                            if (match = CheckQuick(old, upcoming.E))
                                break;
                        if (!match) mActive.Add(upcoming.E);
                    } else {
                        mActive.Remove(upcoming.E);
                    }
                }
                for (int i = 0; i < mEvents.Count; i++)
                    mEvents[i].E.A = starts[i];
                // Sorting gives the pair keys a fixed order, so index n is repeatable.
                mSharedList = mShared
                    .OrderBy(a=>a)
                    .ToList();
            }

            // An out-of-range n gives 0. No real pair encodes to 0: edges of one polyline never
            // match, so the smallest possible key is (0<<16)+1 = 1.
            return (n < 0 || n >= mSharedList.Count()) ? 0 : mSharedList[n];
        }

        private void MarkShared(int nPline1, int nPline2) {
            // Both polylines are flagged; PostProcess later keeps only unshared pieces of flagged
            // polylines.
            mHasCommon[nPline1] = mHasCommon[nPline2] = true;
            if (nPline1 > nPline2)
                Util.Swap(ref nPline1, ref nPline2);
            // Packs the lower index into the high 16 bits and the higher one into the low 16 bits;
            // for example plines 3 and 1 give (1<<16)+3 = 65539. Keys stay distinct only while
            // both indices are below 65536. The HashSet drops pairs found again on other edges.
            mShared.Add((uint)((nPline1 << 16) + nPline2));

        }

        //
        // detect overlap
        // make the shared line between old and seg
        // make the unshared line
        //

        private bool Check(Edge old, Edge seg) {

            // even if it does not overlap
            // insert the head of the segment into the working list

            if (old.Curved || seg.Curved)
                return false;

            // Same-polyline edges are rejected, so a polyline never shares with itself.
            if (old.Tag == seg.Tag)
                return false;
            
            if (seg.A.DistToLine(old.A,old.B) > .0001)
                return false;

            if (seg.B.DistToLine(old.A,old.B) > .0001)
                return false;

            // they overlap, get the shared info

            Point pos = seg.A.SnapToLine(old.A,old.B);
            // The stretch of old below seg's start cannot be shared with seg. It is emitted as
            // unshared, with old's tag and direction, before old is trimmed to pos.
            if (old.A.DistTo(pos) > .0001) {
                mUnsharedSegs.Add(new Edge(old.A, pos, old.Reversed) { 
					Tag = old.Tag 
				});
                old.A = pos;
            }
            if (seg.B.Y < old.B.Y) {
                if (seg.A.DistTo(seg.B) > .0001) {       // vertical ?
                    Edge ns = new Edge(seg.A, seg.B, false);
                    // A shared piece is emitted once and belongs to the lower-indexed polyline,
                    // whose tag and direction it takes; ProcessTypeC groups shared segments under
                    // that owner only.
                    if (old.Tag < seg.Tag) {
                        ns.Tag = old.Tag;
                        ns.Reversed = old.Reversed;
                    } else {
                        ns.Tag = seg.Tag;
                        ns.Reversed = seg.Reversed;
                    }
                    mSharedSegs.Add(ns);
                    MarkShared(old.Tag, seg.Tag);
                }
                // old now starts where seg ended. seg becomes zero length, so its exit event in
                // RunScanner emits nothing.
                old.A = seg.B.SnapToLine(old.A, old.B);
                seg.A = seg.B;
                return true;
            } else {
                pos = old.B.SnapToLine(seg.A, seg.B);
                if (seg.A.DistTo(pos) > .0001) {        // vertical ?
                    Edge ns = new Edge(seg.A, pos, false);
                    if (old.Tag < seg.Tag) {
                        ns.Tag = old.Tag;
                        ns.Reversed = old.Reversed;
                    } else {
                        ns.Tag = seg.Tag;
                        ns.Reversed = seg.Reversed;
                    }
                    mSharedSegs.Add(ns);
                    MarkShared(old.Tag, seg.Tag);
                }
                // old is used up. seg keeps only the part above old's end and, on a false return,
                // the caller goes on to test it against the other active edges.
                old.A = old.B;
                seg.A = pos;
                return (seg.A.DistTo(seg.B) < .0001);
            }
        }

        // Insert into work array of scan line events
        // This is used by the scanner

        private class Event : IComparable<Event> {
            /// <summary>
            /// Sort key: the edge's A.Y for an enter event and its B.Y for an exit event.
            /// </summary>
            public double Y;
            public bool Enter;
            public Edge E;

            /// <summary>
            /// Orders by Y alone, so events at equal Y compare equal, and List.Sort does not keep
            /// their insertion order.
            /// </summary>
            public int CompareTo(Event other) {
                return Math.Sign(Y - other.Y);
            }

        }

        /// <summary>
        /// Each polyline gets a mHasCommon slot, and its position becomes the Tag of every edge it
        /// yields, so tags index both mHasCommon and the input order.
        /// </summary>
        private void GatherEvents(PlineSet input) {
            int index = 0;
            foreach (Pline pline in input.Plines) {
                mHasCommon.Add(false);
                // Edges are taken rotated by Const.BIAS; MakePlinesFromSegs rotates results back
                // by -Const.BIAS.
                foreach (var seg in pline.Edges(Const.BIAS, false)) {
                    // After the flip A is the lower end, so the sweep enters each edge at A.Y and
                    // leaves it at B.Y.
                    if (seg.B.Y < seg.A.Y)
                        seg.Flip();
                    seg.Tag = index;
                    mEvents.Add(new Event() { E = seg, Y = seg.A.Y, Enter = true }); 
                    mEvents.Add(new Event() { E = seg, Y = seg.B.Y, Enter = false });
                }
                index++;
            }
            mEvents.Sort();
        }

        /// <summary>
        /// Sweeps the events in Y order, keeping in mActive the edges that cross the sweep line. An
        /// entering edge is tried against active edges with Check, which trims both edges and emits
        /// the shared pieces. The edge joins mActive unless Check reports it fully consumed.
        /// </summary>
        private void RunScanner() {
            foreach (Event evt in mEvents) {
                if (evt.Enter) {
                    bool match = false;
                    foreach (Edge old in mActive) 
                        if (match = Check(old, evt.E))
                            break;
                    if (!match) mActive.Add(evt.E);
                } else {
                    // On exit, whatever Check left of the edge (from its current A to B) is
                    // unshared; pieces within .0001 are dropped. Curved edges never pass Check, so
                    // they arrive here whole and are kept as they are.
                    if (evt.E.A.DistTo(evt.E.B) > .0001) {
						if (evt.E.Curved)
							mUnsharedSegs.Add(evt.E);
						else
							mUnsharedSegs.Add(
								new Edge(evt.E.A, evt.E.B, evt.E.Reversed) { 
									Tag=evt.E.Tag 
								});
					}
                    mActive.Remove(evt.E);
                }
            }
        }

        /// <summary>
        /// Samples each edge at fractions 0, .25, .5 and .75 and returns the sample whose direction
        /// from the bounding-box centre is closest to fPierceAng. The cosine of the difference is 1
        /// for an exact match, so the largest value wins. With no edges, P1 is returned.
        /// </summary>
        private Point GetPierceLocationByAngle(Pline pline, double fPierceAng) {
            Point mid = pline.Bound.Midpoint;
            Point bestpoint = pline.P1;
            double bestgoodness = double.MinValue;

            foreach (Edge seg in pline.Edges(0, false)) {
                for (double dd = 0; dd < .99; dd += .25) {
                    Point tp = seg.GetPointAt(dd);
                    double goodness = Math.Cos(mid.AngleTo(tp) - fPierceAng);
                    if (goodness > bestgoodness) {
                        bestgoodness = goodness;
                        bestpoint = tp;
                    }
                }
            }
            return bestpoint;
        }

        //////////////////////////////////////////////////////////////////
        //
        // exports
        //


        public bool HasCommonLines(int n) {
             // n is the input polyline position; the value is meaningful only after a sweep has
             // run.
             return mHasCommon[n];
        }

        public void SetInput(IPlineSet input) {
            // The cast requires the concrete PlineSet type; any other IPlineSet implementation
            // throws InvalidCastException.
            GatherEvents((PlineSet)input);
        }

        public void MarkCommon() {
            RunScanner();
            // Drops the unshared pieces of polylines that share nothing, so only parts with common
            // lines reach the builders.
            mUnsharedSegs = mUnsharedSegs
                .Where(a=>mHasCommon[a.Tag])
                .ToList();
        }

        public IPlineSet PostProcess(int nType) {

            // The clamp writes back to the property and persists after the call.
            if (ApproachLength < 1)
                ApproachLength = 1;


            // OUTERSHAPE works from the raw segments part by part and skips the slice and loop
            // stage below.
            if (nType == OUTERSHAPE)
                return ProcessTypeC();



            // Shared segments become slices, and for COMMONCUT the stitcher runs with
            // NoRightAngles; unshared pieces become the loops.
            mSlices = MakePlinesFromSegs(mSharedSegs, nType == COMMONCUT);
            mHoles = MakePlinesFromSegs(mUnsharedSegs);

            // Points every slice toward +X, or toward +Y when it is vertical. For example, (10,0)
            // to (2,0) has DX -8, so it is flipped.
            foreach (var x in mSlices) {
                Vector v = x.P2 - x.P1;
                int s = (Util.IsZero(v.DX)) ? Math.Sign(v.DY) : Math.Sign(v.DX);
                if (s < 0)
                    x.Flip();
            }
            foreach (Pline hole in mHoles) {
                Pline h = hole;
                // Every loop starts as inner (1). A closed loop that contains the midpoint of any
                // slice becomes outer (2); 0x7FFFFFFC clears bits 0, 1 and 31 first. Open loops
                // keep 1 and are neither classified nor reoriented.
                h.Tag |= 1;
                if (h.Open)
                    continue;
                foreach (Point pos in mSlices.Select(a => a.GetPointAt(.5)))
                    if (h.Contains(pos) == 1) {
                        h.Tag = (h.Tag & 0x7FFFFFFC) | 2;
                        break;
                    }
                // Closed loops are turned to OuterCCW or HolesCCW, depending on what IsOuter
                // reports for them.
                bool hole_ccw = hole.CCW == 1;
                bool target_ccw = h.IsOuter() ? OuterCCW : HolesCCW;
                if (hole_ccw != target_ccw)
                    h.Flip();
            }

            // Slice end points go in as pairs (P1, P2) in slice order, so r[2n] and r[2n+1] are
            // the loops at slice n's start and end. The code treats negative entries as no loop,
            // and .0001 is the touch tolerance.
            PointTouchComputer ret = new PointTouchComputer(.0001);
            List<Point> pedges = new List<Point>();
            foreach (Pline plx in mSlices) {
                Pline pl = plx;
                pedges.Add(pl.P1);
                pedges.Add(pl.P2);
            }
            List<int> r = ret.Process(mHoles, pedges);

            // Each slice records its two loop indices and copies the inner or outer class of those
            // loops into its start and end flag bits.
            for (int pln = 0; pln < mSlices.Count; pln++) {
                Pline plx = mSlices[pln];
                int s = r[pln * 2];
                int e = r[pln * 2 + 1];
                mStartAt.Add(s);
                mEndAt.Add(e);
                Pline s2 = (s < 0) ? null : mHoles[s];
                Pline e2 = (e < 0) ? null : mHoles[e];
                if (s2 != null) {
                    if ((s2.Tag & 3) == 1)
                        plx.Tag |= STARTINNER;
                    if ((s2.Tag & 3) == 2)
                        plx.Tag |= STARTOUTER;
                }
                if (e2 != null) {
                    if ((e2.Tag & 3) == 1)
                        plx.Tag |= ENDINNER;
                    if ((e2.Tag & 3) == 2)
                        plx.Tag |= ENDOUTER;
                }
            }

            switch (nType) {
                case NOTCHHOLE: return ProcessTypeB();
                default: return ProcessTypeA();
            }



        }



        /// <summary>
        /// For each inner loop, looks for two collinear slices that meet at it. It joins them
        /// through the loop's shorter arc into one path and cuts the longer arc separately with a
        /// lead along the loop, then may join a second collinear pair across the same loop. Loops
        /// without such a pair, and all outer loops, go through MakeApproachForHoleOrOuter. The
        /// remaining slices get lead points, and everything not marked DONTOUTPUT is returned.
        /// </summary>
        private IPlineSet ProcessTypeA() {
            List<Pline> work = new List<Pline>();
            for (int hi = 0; hi < mHoles.Count; hi++) {
                Pline dippedapp = null;
                Pline dippedcore = null;
                Pline hole = mHoles[hi];
                if (hole.IsOuter())
                    continue;

                List<Pline> slices = new List<Pline>();

                // find all the plines the hole joins to

                for (int jj = 0; jj < mSlices.Count; jj++)
                    if (mStartAt[jj] == hi || mEndAt[jj] == hi)
                        slices.Add(mSlices[jj]);

                // if three or more segments meet at the hole

                bool found = false;
                List<Pline> remain = new List<Pline>();

                // Only the first collinear pair found is used; the other slices at this loop go
                // into remain for the second pass.
                for (int ii = 1; ii < slices.Count && !found; ii++) {
                    for (int jj = 0; jj < ii; jj++) {
                        Pline left = slices[ii];
                        Pline right = slices[jj];
                        if (Collinear(left, right)) {
                            int x1 = mSlices.IndexOf(left);
                            int x2 = mSlices.IndexOf(right);
                            // Orients the pair so left ends at the loop and right starts at it,
                            // flipping a slice and swapping its start and end indices when needed.
                            if (mStartAt[x1] == hi && mEndAt[x2] == hi) {   // swap left/right ?
                                Util.Swap(ref left, ref right);
                                int xx = x1;
                                x1 = x2;
                                x2 = xx;
                            }
                            if (mStartAt[x1] == hi) {
                                Util.Swap(mStartAt, mEndAt, x1);
                                left.Flip();
                            }
                            if (mEndAt[x2] == hi) {
                                Util.Swap(mStartAt, mEndAt, x2);
                                right.Flip();
                            }
                            remain.AddRange(slices);     // after remove right
                            slices.Clear();
                            slices.Add(left);
                            slices.Add(right);
                            remain.Remove(left);
                            remain.Remove(right);
                            found = true;
                            break;
                        }
                    }
                }

                if (found) {

                    // inlie is the loop position where left arrives, outlie the one where right
                    // leaves.
                    double inlie = hole.GetLie(slices[0].P2);
                    double outlie = hole.GetLie(slices[1].P1);
                    Pline onrv = hole.Slice(inlie, outlie);
                    Pline onfw = hole.Slice(outlie, inlie);
                    // Afterwards onrv is the shorter arc, running from left's end to right's
                    // start, and onfw is the longer arc from outlie to inlie. For example, arcs of
                    // length 9 and 3 are swapped, while 3 and 9 are kept.
                    if (onrv.Perimeter > onfw.Perimeter + Const.EPSILON) {
                        Util.Swap(ref onrv, ref onfw);
                        double t = inlie;
                        inlie = outlie;
                        outlie = t;
                        onrv.Flip();
                    }

                    // left, the short arc and right now form one path. right's slot is nulled and
                    // its far loop index moves to left.
                    Pline roll = slices[0];
                    roll.Append(onrv);
                    roll.Append(slices[1]);
                    int i1 = mSlices.IndexOf(slices[0]);
                    int i2 = mSlices.IndexOf(slices[1]);
                    mEndAt[i1] = mEndAt[i2];
                    mStartAt[i2] = mEndAt[i2] = -1;
                    mSlices[i2] = null;
                    roll.Tag |= PREVENTFLIP;
                    // The long arc becomes its own path: it starts CLCOverlap back along the loop
                    // before outlie and is tagged NULLPIERCE, then runs on EscapeLength past inlie
                    // when that length is nonzero.
                    dippedapp = hole.Slice(hole.AdjustLie(outlie, -CLCOverlap), outlie);
                    dippedcore = onfw;
                    Pline dippedesc = Util.IsZero(EscapeLength) ? null : hole.Slice(inlie, hole.AdjustLie(inlie, EscapeLength));
                    dippedapp.Append(dippedcore);
                    dippedapp.Append(dippedesc);
                    dippedapp.Tag |= NULLPIERCE;
                    work.Add(dippedapp);
                    hole.Tag |= DONTOUTPUT;

                } else {
                    work.Add(MakeApproachForHoleOrOuter(hi));
                    continue;
                }

                // remove associated ATHs and combine at outer regions

                found = false;
                for (int ii = 1; ii < remain.Count && !found; ii++) {
                    for (int jj = 0; jj < ii; jj++) {
                        Pline left = remain[ii];
                        Pline right = remain[jj];
                        if (Collinear(left, right)) {
                            int x1 = mSlices.IndexOf(left);
                            int x2 = mSlices.IndexOf(right);
                            if (mStartAt[x1] == hi && mEndAt[x2] == hi) {   // swap left/right ?
                                Util.Swap(ref left, ref right);
                                int xx = x1;
                                x1 = x2;
                                x2 = xx;
                            }
                            if (mStartAt[x1] == hi) {
                                Util.Swap(mStartAt, mEndAt, x1);
                                left.Flip();
                            }
                            if (mEndAt[x2] == hi) {
                                Util.Swap(mStartAt, mEndAt, x2);
                                right.Flip();
                            }
                            // When the gap between the pair lies on the loop's bounding box, the
                            // long arc must first be trimmed by TrimGrazing; if it cannot be
                            // trimmed, the pair is left unjoined.
                            bool grazing = Grazing(left, right, hole);
                            if (!grazing || TrimGrazing(dippedcore, left, right)) {

                                // if grazing remove part appraoch and use open one instead

                                if (grazing) {
                                    // After trimming, the dipped lead is replaced by one that
                                    // starts ApproachLength back along the loop, with the same
                                    // escape stretch.
                                    work.Remove(dippedapp);
                                    double outlie = hole.GetLie(dippedcore.P1);
                                    double inlie = hole.GetLie(dippedcore.P2);
                                    Pline regrown = hole.Slice(hole.AdjustLie(outlie, -ApproachLength), outlie);
                                    Pline dippedesc = Util.IsZero(EscapeLength) ? null : hole.Slice(inlie, hole.AdjustLie(inlie, EscapeLength));
                                    regrown.Append(dippedcore);
                                    regrown.Append(dippedesc);
                                    dippedcore = regrown;
                                    work.Add(dippedcore);
                                }

                                // right is folded into left. Its slot is nulled and flagged
                                // DONTOUTPUT, and left takes over its far loop index.
                                left.Append(right);
                                right.Tag |= DONTOUTPUT;
                                left.Tag |= PREVENTFLIP;
                                left.Cleanup();
                                mEndAt[x1] = mEndAt[x2];
                                mStartAt[x2] = mEndAt[x2] = -1;
                                mSlices[x2] = null;
                                found = true;
                                break;
                            }
                        }
                    }
                }

            }
            // Every outer loop gets the standard approach, which also marks it DONTOUTPUT.
            for (int iHole = 0; iHole < mHoles.Count; iHole++) {
                Pline hole = mHoles[iHole];
                if (!hole.IsOuter())
                    continue;
                work.Add(MakeApproachForHoleOrOuter(iHole));
            }

            // For each slice still present, when only the end touches a loop the slice is reversed
            // so that it starts there.
            for (int j = 0; j < mSlices.Count; j++) {
                Pline slice = mSlices[j];
                if (slice == null)
                    continue;
                Pline first = mStartAt[j] == -1 ? null : mHoles[mStartAt[j]];
                Pline second = mEndAt[j] == -1 ? null : mHoles[mEndAt[j]];

                // change the direction of plines so starts at hole, ends at outer space
                if (first == null && second != null) {
                    Util.Swap(ref first, ref second);
                    Util.Swap(mStartAt, mEndAt, j);
                    slice.Flip();
                }

                Point fp = slice.P1;
                Point np = slice.P2;
                // Lead points are offset from the touched loop by GetTipPoint, with the exit at
                // least .1 long. A slice that touches no loop at an end just repeats that end
                // point.
                if (first != null)
                    fp = GetTipPoint(first, fp, ApproachLength);
                if (second != null) {
                    np = GetTipPoint(second, np, Math.Max(EscapeLength,.1));
                    if ((slice.Tag & PREVENTFLIP) == 0)
                        slice.Tag |= FLIPPABLE;
                }
                slice.Prepend(fp);
                slice.AddLine(np);
                slice.Tag |= GHOSTAPPROACH;
            }


            // Loops and slices used inside other paths carry DONTOUTPUT and are left out.
            work.AddRange(mHoles.Where(a => a != null && (a.Tag & DONTOUTPUT) == 0));
            work.AddRange(mSlices.Where(a => a != null && (a.Tag & DONTOUTPUT) == 0));

            PlineSet ret = new PlineSet();
            ret.AddPlines(work);
            return ret;
        }

        /// <summary>
        /// Cuts each slice with leads taken along the loops it touches, cuts the untouched closed
        /// holes on their own and gives outer loops the standard approach. With JoinHoles set, it
        /// first bridges pairs of inner holes through the slice between them.
        /// </summary>
        private IPlineSet ProcessTypeB() {
            List<Pline> work = new List<Pline>();
            if (JoinHoles) {
                List<Pline> sharedxx = new List<Pline>();
                // Collects only slices whose two ends both touch non-outer loops.
                for (int i = 0; i < mSlices.Count; i++) {
                    Pline slice = mSlices[i];
                    Pline first = mStartAt[i] == -1 ? null : mHoles[mStartAt[i]];
                    Pline second = mEndAt[i] == -1 ? null : mHoles[mEndAt[i]];
                    if (first == null || first.IsOuter() || second == null || second.IsOuter())
                        continue;
                    sharedxx.Add(slice);
                }
                // Shortest first, so shorter bridges claim holes first. A hole already used is
                // skipped, so each hole joins at most one bridge.
                sharedxx = sharedxx
                    .OrderBy(a => a.Perimeter)
                    .ToList();

                foreach (Pline seg in sharedxx) {

                    // locate holes

                    int index = mSlices.IndexOf(seg);
                    if (index == -1)
                        continue;
                    Pline first = mHoles[mStartAt[index]];
                    Pline second = mHoles[mEndAt[index]];
                    if ((first.Tag & DONTOUTPUT) != 0 || (second.Tag & DONTOUTPUT) != 0)
                        continue;
                    Point appstart = GetTipPoint(first, seg.P1, ApproachLength);

                    // roll the hole and mark open

                    Pline rp1 = first.Roll(first.GetLie(seg.P1));
                    rp1.Open = true;
                    Pline rp2 = second.Roll(second.GetLie(seg.P2));
                    rp2.Open = true;

                    // build approach from rolled hole then to shared piece then to rolled end

                    rp1.Prepend(appstart);
                    rp1.Append(seg);
                    rp1.Append(rp2);
                    rp1.AddLine(seg.P2);
                    rp1.Tag |= GHOSTAPPROACH;
                    work.Add(rp1);
                    first.Tag |= DONTOUTPUT;
                    second.Tag |= DONTOUTPUT;
                    seg.Tag |= DONTOUTPUT;		// vestigial/irrelevant
                  
                }
            }



            // no shared path; inner border close to outer border ? just go to that and use it and unshared portion

            foreach (Pline hole in mHoles.Where(a => a != null && a.IsHole() && !a.Open)) {
                // Closed holes not bridged are pierced at the point facing HolePierceAt. Both
                // leads follow the same GetTipPoint direction; for example ApproachLength 5 and
                // EscapeLength 0 give a lead-in 5 long and a lead-out .1 long.
                if ((hole.Tag & DONTOUTPUT) != 0)
                    continue;
                Point holepierce = GetPierceLocationByAngle(hole, HolePierceAt);
                Point appstart = GetTipPoint(hole, holepierce, ApproachLength);
                Point append = GetTipPoint(hole, holepierce, Math.Max(EscapeLength, .1));
                Pline hcopy = hole.Roll(hole.GetLie(holepierce));
                hole.Tag |= DONTOUTPUT;
                hcopy.Open = true;
                hcopy.Prepend(appstart);
                hcopy.AddLine(append);
                hcopy.Tag |= GHOSTAPPROACH;
                work.Add(hcopy);
            }

            for (int i = 0; i < mSlices.Count; i++) {

                // build application and retreat
                // prepend them first so that collision check calculations
                // are correct

                Pline slice = mSlices[i];
                if (slice == null || (slice.Tag & DONTOUTPUT) != 0)
                    continue;
                Pline first = mStartAt[i] == -1 ? null : mHoles[mStartAt[i]];
                Pline second = mEndAt[i] == -1 ? null : mHoles[mEndAt[i]];

                // outer to inner, reverse

                bool swap = (first == null && second != null);
                if (first != null && second != null
                && first.IsOuter() && second.IsHole())
                    swap = true;
                if (swap) {
                    Util.Swap(ref first, ref second);
                    Util.Swap(mStartAt, mEndAt, i);
                    slice.Flip();
                }

                // app and esc

                Pline app = null;
                Pline esc = null;
                // Starting at a hole, the lead-in is the CLCOverlap stretch of that hole just
                // before the slice, and the slice is tagged NULLPIERCE. Starting at an outer loop,
                // the lead-in is a straight line from the GetTipPoint offset, tagged
                // GHOSTAPPROACH.
                if (first != null ) {
                    if (first.IsHole()) {
                        double inlie = first.GetLie(slice.P1);
                        double outlie = first.AdjustLie(inlie, -CLCOverlap);
                        app = first.Slice(outlie, inlie);
                        slice.Tag |= NULLPIERCE;
                    } else {
                        Point appstart = GetTipPoint(first, slice.P1, ApproachLength);
                        app = new Pline();
                        app.AddLine(appstart);
                        app.AddLine(slice.P1);
                        slice.Tag |= GHOSTAPPROACH;
                        if (second != null && !second.IsHole())     // no roll operatins on ghost line ghost lines
                            if ((slice.Tag & PREVENTFLIP) == 0)     // or hack part in half lines
                                slice.Tag |= FLIPPABLE;
                    }
                }

                // A zero EscapeLength leaves no lead-out. Ending at a hole, the lead-out runs
                // EscapeLength along the hole past the slice end; ending at an outer loop, it is a
                // straight line out to the tip point.
                if (second != null && !Util.IsZero(EscapeLength)) {
                    if (second.IsHole()) {
                        double inlie = second.GetLie(slice.P2);
                        double outlie = second.AdjustLie(inlie, EscapeLength);
                        esc = second.Slice(inlie, outlie);
                        if ((slice.Tag & PREVENTFLIP) == 0)
                            slice.Tag |= FLIPPABLE;
                    } else {
                        Point retreat = GetTipPoint(second, slice.P2, EscapeLength);
                        esc = new Pline();
                        esc.AddLine(slice.P2);
                        esc.AddLine(retreat);
                    }
                }


                // prepend and append app and esc
                Pline add;
                // Without a lead-in, the output is a clone of the slice; with one, the slice is
                // appended after a clone of the lead. A missing lead-out becomes a zero-length
                // final line.
                if (app == null) {
                    add = slice.Clone();
                    slice.Prepend(add.P1);
                } else {
                    add = app.Clone();
                    add.Append(slice);
                }
                if (esc != null)
                    add.Append(esc);
                else
                    add.AddLine(add.P2);
                // The output path takes the slice's flags, and the slice itself is then marked
                // DONTOUTPUT.
                add.Tag = slice.Tag;

                slice.Tag |= DONTOUTPUT;
                work.Add(add);
            }

            for (int i = 0; i < mHoles.Count; i++) {
                Pline hole = mHoles[i];
                if (hole == null || !hole.IsOuter())
                    continue;
                work.Add(MakeApproachForHoleOrOuter(i));
            }
            work.AddRange(mSlices.Where(a => a != null && (a.Tag & DONTOUTPUT) == 0));    // do internal SPLs first
            PlineSet ret = new PlineSet();
            ret.AddPlines(work);
            return ret;
        }

        /// <summary>
        /// Treats each input polyline as a part and cuts its outline from its own unshared pieces
        /// plus the shared pieces it owns. A part that stitches into one closed loop is cut in one
        /// pass from an approach line. Otherwise its pieces are cut longest first, and each piece
        /// borrows its leads from already-built paths that pass through its ends.
        /// </summary>
        private IPlineSet ProcessTypeC() {

            // pretty much a repeat of ProcessTypeB, but
            // treat holes as collections of unshared plines

            // group the plines into sets
            List<Edge> group = new List<Edge>();

            List<Pline> apps = new List<Pline>();
            // A part's group holds the shared segments it owns (as the lower index) and its own
            // unshared pieces.
            for (int iPart = 0; iPart < mHasCommon.Count(); iPart++) {
                group.Clear();
                List<Edge> wx = mUnsharedSegs.Where(a => a.Tag == iPart)
                    .ToList();

                group.AddRange(mSharedSegs.Where(a => a.Tag == iPart));
                group.AddRange(wx);
                // After MarkCommon, parts with no common line have no segments here and are
                // skipped.
                if (group.Count == 0)
                    continue;

                List<Pline> nr = MakePlinesFromSegs(group);

                // One closed loop means the whole outline is cut in a single pass, pierced at the
                // midpoint of its longest unshared edge. A loop made only of shared edges produces
                // no output here.
                if (nr.Count == 1 && !nr[0].Open) {
                    Pline nx = nr[0];
                    nx.Tag = 2;
                    if (OuterCCW != (nx.CCW == 1))
                        nx.Flip();

                    // go for part
                    // fix pierce to the longest line

                    if (wx.Count > 0) {
                        // The raw edge still carries the Const.BIAS rotation, so it is rotated
                        // back to match the stitched coordinates.
                        Edge largest = wx.OrderByDescending(a => a.Length)
                            .First()
                            .GetRotated(-Const.BIAS);
                        Point appstart = GetTipPoint(nx, largest.GetPointAt(.5), ApproachLength);
                        nx = nx.Roll(nx.GetLie(largest.GetPointAt(.5)));
                        nx.Open = true;
                        nx.Prepend(appstart);
                        nx.AddLine(nx.P2);
                        // STARTINNER (16) is used here as a shift count; part 2 gives (2<<16)+3 =
                        // 131075 before GHOSTAPPROACH is added.
                        nx.Tag = (iPart << STARTINNER) + 3;
                        nx.Tag |= GHOSTAPPROACH;
                        apps.Add(nx);
                    }
                    continue;
                }

                // build plines
                // append kisses first then holes
                // plines are consumed in making borders; reassemble areas


                nr = nr.OrderByDescending(a => a.Perimeter)
                    .ToList();
                // The longest piece comes first and carries LASTINPART.
                for (int nn = 0; nn < nr.Count; nn++) {
                    Pline nx = nr[nn];
                    if (nx.Reversed == OuterCCW)
                        nx.Flip();
                    nx.Tag = (iPart << STARTINNER) + 3;
                    if (nn == 0)
                        nx.Tag |= LASTINPART;
                    // Lead-in: the first already-built path that contains this piece's start
                    // (GetLie is not -1) supplies CLCOverlap of itself running into that point,
                    // and the piece becomes NULLPIERCE. If no path contains the start, no lead-in
                    // is added.
                    foreach (Pline ap in apps) {
                        Pline ax = ap;
                        double apLie = ax.GetLie(nx.P1);
                        if (!Util.Equal(apLie, -1)) {
                            // If the found path ends at the start point, the overlap is taken
                            // behind it; otherwise the stretch ahead is taken and flipped so it
                            // still runs into the point.
                            if (ax.P2.CloseTo(nx.P1)) {
                                Pline sz = ax.Slice(ax.AdjustLie(apLie, -CLCOverlap), apLie);
                                sz.Append(nx);
                                sz.Tag = nx.Tag;
                                nx = sz;
                            } else {
                                Pline sz = ax.Slice(apLie, ax.AdjustLie(apLie, CLCOverlap));
                                sz.Flip();
                                sz.Append(nx);
                                sz.Tag = nx.Tag;
                                nx = sz;
                            }
                            nx.Tag |= NULLPIERCE;
                            break;
                        }
                    }
                    // The lead-out is found the same way and is also CLCOverlap long; EscapeLength
                    // only decides whether it is added.
                    if (!Util.IsZero(EscapeLength)) {
                        foreach (Pline ap in apps) {
                            Pline ax = ap;
                            double apLie = ax.GetLie(nx.P2);
                            if (!Util.Equal(apLie, -1)) {
                                if (ax.P1.CloseTo(ax.P2)) {
                                    Pline sz = ax.Slice(apLie, ax.AdjustLie(apLie, CLCOverlap));
                                    nx.Append(sz);
                                } else {
                                    Pline sz = ax.Slice(ax.AdjustLie(apLie, -CLCOverlap), apLie);
                                    sz.Flip();
                                    nx.Append(sz);
                                }
                                break;
                            }
                        }
                    }
                    // Each finished piece joins apps, so later pieces and parts can take their
                    // leads along it.
                    apps.Add(nx);
                }
            }


            PlineSet ret = new PlineSet();
            ret.AddPlines(apps);
            return ret;
        }

        /////////////////////////////////////////////////////////////////////
        //
        // Support routines
        //

        private bool Collinear(Pline p1, Pline p2) {
            // Only the four end points are tested, with EPSILON as tolerance. Closed plines, and a
            // pline compared with itself, never qualify.
            if (p1 == p2)
                return false;
            if (!p1.Open || !p2.Open)
                return false;
            if (p1.P1.DistToLine(p2.P1, p2.P2) > Const.EPSILON)
                return false;
            if (p1.P2.DistToLine(p2.P1, p2.P2) > Const.EPSILON)
                return false;
            return true;
        }

        /// <summary>
        /// p is where p1 ends and q where p2 starts. Returns true when the gap between them runs
        /// along the top or bottom of the loop's bounding box (equal Y) or along its left or right
        /// side (equal X). It also writes the two points to the console.
        /// </summary>
        private bool Grazing(Pline p1, Pline p2, Pline hole) {
            Point p = p1.P2;
            Point q = p2.P1;
            Rectang b = hole.Bound;
            Console.WriteLine("Grazing {0},{1} to {2},{3}", p.X, p.Y, q.X, q.Y);
            if (Util.Equal(p.Y, q.Y)) {
                if (Util.Equal(p.Y, b.T) || Util.Equal(p.Y, b.B))
                    return true;
            } else if (Util.Equal(p.X, q.X)) {
                if (Util.Equal(p.X, b.L) || Util.Equal(p.X, b.R))
                    return true;
            }
            return false;
        }
        private bool TrimGrazing(Pline hole, Pline a, Pline b) {
            // Works only on an open two-segment path. It removes the first segment or, failing
            // that, the last one, when that segment lies on the gap line that Grazing tested.
            if (!hole.Open || hole.Count != 2) return false;
            Segment s1 = hole.GetSeg(0);
            Segment s2 = hole.GetSeg(1);
            if (Util.Equal(a.P2.Y, b.P1.Y)) {
                if (Util.Equal(s1.Y1, s1.Y2) && Util.Equal(s1.Y1, a.P2.Y)) {							// are s1 and s2 horizontal ?
                    hole.RemoveFirstSeg();
                    return true;
                }
                if (Util.Equal(s2.Y1, s2.Y2) && Util.Equal(s2.Y1, a.P2.Y)) {
                    hole.RemoveLastSeg();
                    return true;
                }
            } else if (Util.Equal(a.P2.X, b.P1.X)) {
                if (Util.Equal(s1.X1, s1.X2) && Util.Equal(s1.X1, a.P2.X)) {							// are s1 and s2 vertica ?
                    hole.RemoveFirstSeg();
                    return true;
                }
                if (Util.Equal(s2.X1, s2.X2) && Util.Equal(s2.X1, a.P2.X)) {
                    hole.RemoveLastSeg();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the point fLength away from appbase, along the direction normal to the shape at
        /// that point.
        /// </summary>
        private Point GetTipPoint(Pline shape, Point appbase, double fLength) {
            double lie = shape.GetLie(appbase);
            // The integer part of the lie is the edge index and the fraction is the position along
            // that edge; a fraction equal to 1 moves to the start of the next edge.
            int i = (int)lie;
            lie -= i;
            if (Util.Equal(lie, 1.0)) {
                i++;
                lie = 0;
            }
            // Sign of the quarter turn: +1 for a non-outer loop whose CCW is nonzero. Being outer
            // reverses it and CCW == 0 reverses it again, so an outer loop with CCW == 0 gets +1.
            double adj = 1.0;
            if (shape.IsOuter())
                adj = -adj;
            if (shape.CCW == 0)
                adj = -adj;

            Edge edge = shape.GetEdge(i);
            Point appstart = edge.GetPointAt(lie);
            // For example, edge slope 0 with adj +1 gives direction π/2.
            double sa = edge.GetSlopeAt(lie) + adj * Math.PI / 2.0;
            // At a vertex, the direction averages the normals of this edge and of the previous
            // one, wrapping to the last edge when i is 0.
            if (Util.IsZero(lie)) {
                sa = edge.GetSlopeAt(.01) + adj * Math.PI / 2.0;
                int j = (i + shape.Count - 1) % shape.Count;
                Edge edgelast = shape.GetEdge(j);
                double sa2 = edgelast.GetSlopeAt(.99) + adj * Math.PI / 2.0;
                sa = Util.MeanAngle(sa, sa2);
            }
            return appstart.RadialMove(fLength, sa);


        }
        /// <summary>
        /// Candidate pierce points are the ends of slices that touch loop n. Both leads for a
        /// candidate sit CLCOverlap inside that slice, so the loop is entered and left along the
        /// slice.
        /// </summary>
        private Pline MakeApproachForHoleOrOuter(int n) {
            Pline nn = mHoles[n];
            List<Point> ss = new List<Point>();
            List<Point> appcerns = new List<Point>();
            List<Point> escerns = new List<Point>();
            for (int i = 0; i < mSlices.Count; i++) {
                Pline nx = mSlices[i];
                if (nx == null)
                    continue;
                if (mStartAt[i] == n) {
                    ss.Add(nx.P1);
                    appcerns.Add(nx.AdjustLie(nx.P1, CLCOverlap));
                    escerns.Add(nx.AdjustLie(nx.P1, CLCOverlap));
                }
                if (mEndAt[i] == n) {
                    ss.Add(nx.P2);
                    appcerns.Add(nx.AdjustLie(nx.P2, -CLCOverlap));
                    escerns.Add(nx.AdjustLie(nx.P2, -CLCOverlap));
                }
            }
            bool normal = true;
            // With no touching slice, or for an outer loop, a single candidate at GetPointAt(.5)
            // is used, with leads offset ApproachLength and EscapeLength from the loop.
            if (ss.Count == 0 || nn.IsOuter()) {
                ss.Clear();
                appcerns.Clear();
                escerns.Clear();
                Point pp = nn.GetPointAt(.5);
                ss.Add(pp);
                appcerns.Add(GetTipPoint(nn, pp, ApproachLength));
                escerns.Add(GetTipPoint(nn, pp, EscapeLength));
                normal = false;
            }
            double bestsofar = double.MinValue;
            Point b = nn.Bound.Midpoint;
            int iBest = 0;
            // Picks the candidate whose direction from the bound centre best matches the pierce
            // angle; on a tie the earlier candidate is kept.
            double ht = nn.IsOuter() ? OuterPierceAt : HolePierceAt;
            for (int i = 0; i < ss.Count; i++) {
                double goodness = Math.Cos(b.AngleTo(ss[i]) - ht);
                if (goodness > bestsofar) {
                    bestsofar = goodness;
                    iBest = i;
                }
            }
            // Rolling at the chosen point turns the closed loop into a path that starts and ends
            // there, and the loop itself is marked DONTOUTPUT.
            Pline appl = nn.Roll(nn.GetLie(ss[iBest]));
            nn.Tag |= DONTOUTPUT;
            appl.Open = true;
            appl.Prepend(appcerns[iBest]);
            appl.AddLine(escerns[iBest]);
            appl.Tag |= GHOSTAPPROACH;
            // NULLPIERCE is set only when the leads lie on a slice.
            if (normal)
                appl.Tag |= NULLPIERCE;

            return appl;
        }
        /// <summary>
        /// Rotates each edge back by -Const.BIAS, undoing the rotation from GatherEvents, then
        /// stitches the edges into plines with SegStitcher, passing NoRightAngles through.
        /// </summary>
        private List<Pline> MakePlinesFromSegs(List<Edge> edges, bool iNoRightAngles = false) {
            List<Pline> ret = new List<Pline>();
            SegStitcher dxy = new SegStitcher() { NoRightAngles = iNoRightAngles };
            foreach (var e in edges)
                dxy.Add(e.GetRotated(-Const.BIAS));
            dxy.Stitch(ret);
            return ret;
        }

    }

}
