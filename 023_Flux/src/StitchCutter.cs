/*
 * Turns small closed cut-outs in a drawing into stitch cuts, where one continuous laser path runs
 * along the shared lines of several neighbouring shapes. The constructor keeps the toolable shapes
 * and offsets each by half the kerf. DoTooling breaks every offset segment into a Run, sorts the
 * runs so segments on the same line or circle sit next to each other, and splits them into threads
 * of nearby runs. Shapes that share a thread, or whose cuts cross another group's holes, are
 * joined in the Buncher. Each group with more than two members is ordered and linked with hook
 * transitions into one StitchCut step.
 */
using static Flux.MathNames;
using static System.Math;

namespace Flux;

internal class StitchCutter {
   /// <summary>
   /// Step collection that supplies the drawing and settings and receives the finished StitchCut
   /// steps.
   /// </summary>
   private IStepCollection mTech;
   private List<Run> mRuns = [];
   private List<CutData> mCuts = [];
   /// <summary>
   /// Largest gap between segment ends that still lets two runs join one thread.
   /// </summary>
   private double mMaxDist;
   /// <summary>
   /// Starts at the stitch cut distance but is clamped to half the drawing's height and width, and
   /// limits every transition radius.
   /// </summary>
   private double mMaxRadius;
   private Bound2 mReducedBound;
   private List<E2Pline> mE2Plines;
   /// <summary>
   /// Index-aligned with mE2Plines, so a Run's NPline indexes both lists and the Buncher.
   /// </summary>
   private List<Pline> mOffsetPlines;
   private Buncher mBuncher;


   internal StitchCutter(IStepCollection tech) {
      mTech = tech;
      mMaxDist = tech.Config.SettingsLaserCAM.StitchCutDist;
      mMaxRadius = mMaxDist;

      Bound2 dwgBound = tech.Dwg.Bound;
      // For example, a 30 by 8 drawing with a stitch distance of 10 gives a radius of min(10, 4,
      // 15) = 4.
      mMaxRadius = Math.Min(Math.Min(mMaxRadius, dwgBound.Height / 2), dwgBound.Width / 2);
      mReducedBound = dwgBound.InflatedL(-mMaxRadius);

      var plines = tech.Dwg.Entities.OfType<E2Pline>();
      mE2Plines = plines.Where(CanTool).ToList();

      var plr = tech.Config.LaserPage;
      double off = plr.StdKerfWidth / 2;

      mOffsetPlines = new(mE2Plines.Count);
      for (int i = 0; i < mE2Plines.Count; i++) {
         var pl = mE2Plines[i].Pline;
         // Only an offset that yields exactly one pline is kept.
         var clones = pl.Offset(off);
         if (clones.Count == 1)
            mOffsetPlines.Add(clones[0]);
         else {                  // Lost the sides of the box on one of the offsets
            // Decrementing i revisits the entity that shifts into this slot, which keeps both
            // lists aligned.
            mE2Plines.RemoveAt(i--);
         }
      }

      // Sized after the removals above, so its indexes match the surviving entities.
      mBuncher = new Buncher(mE2Plines.Count);
   }

   internal void DoTooling() {
      for (int i = 0; i < mOffsetPlines.Count; i++) {
         Pline pline = mOffsetPlines[i];
         // A four-segment box with curves is treated as an obround, and its arcs are grouped like
         // straight runs.
         bool obround = pline.Count == 4 && pline.HasCurves && pline.ShapeDesc.Id == ShapeId.Box;
         for (int j = 0; j < pline.Count; j++) {
            mRuns.Add(new Run(pline[j], i, j, obround));
         }
      }
      // The Run ordering puts runs on the same line or circle next to each other, in order along
      // them, so the split below only has to compare neighbours.
      mRuns.Sort();

      // Break the sequence of runs where they are not similar
      List<IReadOnlyList<Run>> splitRuns = mRuns.Split((a, b) => a.SameThread(this, b)).ToList();

      // Convert these into cut structures
      foreach (var runGroup in splitRuns) {
         // Built lazily, so a null value marks the first run of the group.
         Pline cutBow = null;
         HashSet<E2Pline> inclEnts = [];

         for (int i = 0, lim = runGroup.Count - 1; i <= lim; i++) {
            var run = runGroup[i];
            inclEnts.Add(mE2Plines[run.NPline]);

            var seg = mOffsetPlines[run.NPline][run.NSeg];
            // Consecutive runs in one thread join their source shapes into the same bunch.
            if (cutBow != null)
               mBuncher.Bunch(run.NPline, runGroup[i - 1].NPline);

            cutBow ??= new Pline();
            if (run.NeedsFlip)
               seg = seg.Reversed();

            if (seg.IsCurved) {
               cutBow.Add(seg.A, seg.Center, seg.IsCCW);
               if (i < lim) {
                  // A real arc continues around the same circle into the next run.
                  if (run.IsCurved) {
                     cutBow.Add(seg.B, seg.Center, seg.IsCCW);
                  } else {
                     // Extend the previous segment so that it is perpendicular
                     var nextRun = runGroup[i + 1];
                     var nextSeg = mOffsetPlines[nextRun.NPline][nextRun.NSeg];
                     if (nextRun.NeedsFlip)
                        nextSeg = nextSeg.Reversed();
                     // When the next segment heads back the opposite way, a single half-turn is
                     // centred midway between the ends; otherwise two quarter-size arcs with a
                     // line between form an S-step.
                     if (Math.Cos(nextSeg.GetSlopeAt(0) - seg.GetSlopeAt(1)) < -0.99999) {
                        cutBow.Add(seg.B, seg.B.Midpoint(nextSeg.A), !seg.IsCCW);
                     } else {
                        Point2 ctr = seg.B.Midpoint(nextSeg.A);
                        cutBow.Add(seg.B, seg.B.Midpoint(ctr), !seg.IsCCW)
                           .Add(ctr)
                           .Add(ctr, ctr.Midpoint(nextSeg.A), seg.IsCCW);
                     }
                  }
               } else {
                  // The last run of a group ends the trace at the arc's end point.
                  cutBow.Add(seg.B);
               }
            } else {
               cutBow.Add(seg.A).Add(seg.B);
            }
         }

         mCuts.Add(new() { Trace = cutBow, Ents = inclEnts, Run = runGroup[0] });
      }

      // Bunch ids are subtracted to order the cuts, so each bunch's cuts become adjacent for the
      // split that follows.
      mCuts.Sort((a, b) => mBuncher.GetBunch(a.Run.NPline) - mBuncher.GetBunch(b.Run.NPline));
      IReadOnlyList<CutData>[] cutGrps = mCuts.Split((a, b) => mBuncher.GetBunch(a.Run.NPline) == mBuncher.GetBunch(b.Run.NPline)).ToArray();

      bool palettenRequired = false;
      // Holes are the original entity plines of each group, not the offset traces, with their
      // bounds cached so the pairwise loop can skip distant groups cheaply.
      var holes = cutGrps.Select(g => g.SelectMany(a => a.Ents).Distinct().Select(a => a.Pline).ToList()).ToArray();
      var holeBounds = holes.Select(a => a.GetBound()).ToArray();
      for (int i = 0; i < cutGrps.Length; i++) {
         var plines = cutGrps[i].Select(a => a.Trace).ToList();
         Bound2 bound = plines.GetBound();

         for (int j = 0; j < cutGrps.Length; j++) {
            if (j == i) continue;
            var plines2 = holes[j];
            Bound2 bound2 = holeBounds[j];
            if (bound.Intersects(bound2)) {
               // A group whose cut paths collide with another group's holes is merged with it,
               // since cutting them separately would run through a shape.
               if (PlineIntersecter.GetCollisions([plines, plines2], 0).Any()) {
                  mBuncher.Bunch(cutGrps[i][0].Run.NPline, cutGrps[j][0].Run.NPline);
                  palettenRequired = true;
               }
            }
         }
      }

      // The merges above change bunch ids, so sorting and splitting are repeated only when a merge
      // happened.
      if (palettenRequired) {
         mCuts.Sort((a, b) => mBuncher.GetBunch(a.Run.NPline) - mBuncher.GetBunch(b.Run.NPline));
         cutGrps = mCuts.Split((a, b) => mBuncher.GetBunch(a.Run.NPline) == mBuncher.GetBunch(b.Run.NPline)).ToArray();
      }

      foreach (var group in cutGrps) {
         int npline = group[0].Run.NPline;
         // Groups of two or fewer bunched shapes get no composite stitch cut here.
         if (mBuncher.GetItemsBunchedWith(npline) > 2)
            MakeComposite(group.ToList());
      }
   }

   /// <summary>
   /// Orders a group's threads and joins them into one cut path, adding one StitchCut that covers
   /// every entity the threads touch.
   /// </summary>
   private void MakeComposite(List<CutData> threads) {
      bool ordinal = false;

      // No curves and the lines are equally spaced ?
      if (threads.All(a => !a.Run.IsCurved)) {
         // Angles are in tenths of a degree, so the spacing test below compares whole numbers
         // exactly; for example 0, 450 and 900 pass, while 0, 450 and 1000 fail.
         var angles = threads.Select(a => a.Run.Angle).Distinct().ToList();
         if (angles.Count == 2) ordinal = true;
         else if (angles.Count > 2) {
            ordinal = true;
            angles.Sort();
            for (int i = 1; i < angles.Count - 1; i++) {
               if (angles[i] - angles[i - 1] != angles[i + 1] - angles[i]) {
                  ordinal = false;
                  break;
               }
            }
         }
      }

      if (ordinal)
         SortOrdinal(threads);
      else {
         // A fixed far point makes the first pick the thread end nearest to it; curved threads
         // then continue from wherever the straight ones ended.
         Point2 prev = Geo.P2(-10000, -10000);
         List<CutData> strs = threads.Where(a => !a.Run.IsCurved).ToList();
         SortIrregular(strs, ref prev);

         List<CutData> curveds = threads.Where(a => a.Run.IsCurved).ToList();
         SortIrregular(curveds, ref prev);

         threads.Clear();
         threads.AddRange(strs);
         threads.AddRange(curveds);
      }

      Pline cutPline = new Pline();
      HashSet<E2Pline> ents = [];
      foreach (var cut in threads) {
         var pline = cut.Trace;
         if (cutPline.Count > 0) {
            // Each thread after the first is hooked onto the end of the path built so far before
            // its segments are copied.
            AddTransition(cutPline, pline);
         }
         ents.AddRange(cut.Ents);
         foreach (Segment seg in pline.Segs) {
            cutPline.Add(seg);
         }
         cutPline.Add(pline.P2);
      }

      mTech.Add(new StitchCut(cutPline, mTech.Config, ents));
   }

   /// <summary>
   /// Replaces the end of prev with a curved hook toward the start of next, trying in turn a
   /// tangent arc, a U-turn between antiparallel ends, a rounded right-angle corner and a detour
   /// between two arcs.
   /// </summary>
   private void AddTransition(Pline prev, Pline next) {
      Segment a = prev[prev.Count - 1];
      Segment b = next[0];
      double angleA = a.GetSlopeAt(1);
      double angleB = b.GetSlopeAt(0);

      // The normals at a's end and b's start meet at the centre of one arc that is tangent to
      // both, provided the two distances agree.
      if (Geo.LineXLine(a.B, a.B.RadialMove(1, angleA + Tau / 4), b.A, b.A.RadialMove(1, angleB + Tau / 4), out Point2 meetAt)) {
         double distA = meetAt.DistTo(a.B);
         double distB = meetAt.DistTo(b.A);
         if (MiscExtensions.EQ(distA, distB, 0.001) && distA < mMaxRadius) {
            prev.RemoveLast();
            bool ccw = meetAt.ExactLeftOf(a.B, a.B.RadialMove(1, angleA)) == 1;
            prev.Add(a.B, meetAt, ccw); // hook curve
            return;
         }
      }

      // Parallel lines
      if (Math.Cos(angleA - angleB) < -0.999999) {
         // Rotating by -angleA makes a run along +X, so the X values compare how far along each
         // end lies and the Y values give their sideways gap.
         Point2 pt = a.B.Rotate(-angleA);
         Point2 newPt = b.A.Rotate(-angleA);
         // The U-turn is used only when the sideways gap fits within two maximum radii.
         if (Math.Abs(pt.Y - newPt.Y) < 2 * mMaxRadius) {
            int extend = 0; // Neither
            if (pt.X < newPt.X - 0.001) extend = 1;    // Move A segment to newPt.X ad curve between
            else if (pt.X > newPt.X + 0.001) extend = -1; // Move B segment to pt.X and line and curve between

            if (extend == 1) {
               pt = pt.WithX(newPt.X);
               prev.Add(pt.Rotate(angleA));
            } else
               prev.RemoveLast();
            // The arc's centre sits halfway across the gap, and it turns left when b lies above.
            Point2 mid = Geo.P2(pt.X, (pt.Y + newPt.Y) / 2).Rotate(angleA);
            prev.Add(pt.Rotate(angleA), mid, newPt.Y > pt.Y);
            if (extend == -1) {
               Point2 newEnd = newPt.WithX(pt.X).Rotate(angleA);
               prev.Add(newEnd);
               prev.Add(newEnd);
            }
            return;
         }
      }

      // Join at a right angle
      if (!a.IsCurved && !b.IsCurved && MiscExtensions.EQ(Math.Cos(angleA - angleB), 0)) {
         var meets = a.GetIntersections(b, false, true);
         if (meets == null || meets.Length == 0) return;
         var meetPt = meets[0];
         // The corner must lie beyond a's end and before b's start.
         if (a.GetLie(meetPt) < 1 || b.GetLie(meetPt) > 0)
            return;
         double ad = a.B.DistTo(meetPt);
         double bd = b.A.DistTo(meetPt);

         // The shorter leg is extended so both ends sit the same distance from the corner; for
         // example, with ad = 3 and bd = 5, nB moves 2 back along b, giving a 3 by 3 corner.
         int extend = 0; // Neither
         if (ad > bd + 0.001) extend = 1;    // line A extends B a bit
         else if (ad < bd - 0.001) extend = -1; // line B extends A a bit

         Point2 nA = a.B;
         Point2 nB = b.A;
         if (extend == -1) {
            nB = b.A.RadialMove(bd - ad, b.GetSlopeAt(0) + Math.PI);
         }
         if (extend == 1) {
            nA = a.B.RadialMove(ad - bd, a.GetSlopeAt(1));
         }
         // A quarter arc of radius r has a chord of r times the square root of 2, so the 3 by 3
         // corner gives a radius of 3.
         double rad = nA.DistTo(nB) / Math.Sqrt(2);
         if (rad < mMaxRadius) {
            if (extend == 1)
               prev.Add(nA);
            else
               prev.RemoveLast();

            bool toLeft = b.B.LeftOf(a.A, a.B);
            // The arc centre lies one radius sideways from nA, toward the side of a that b turns
            // to.
            Point2 curveEnd = nA.RadialMove(rad, a.GetSlopeAt(0) + (toLeft ? Tau / 4 : -Tau / 4));
            prev.Add(nA, curveEnd, toLeft);

            if (extend == -1) {
               prev.Add(nB);
               prev.Add(nB);
            }
         }
      }

      double bearingAB = a.B.AngleTo(b.A);
      // This case applies only to two arcs whose tangents at the join match while the straight
      // line between their ends runs in another direction.
      if (MiscExtensions.EQ(angleA, angleB) && !MiscExtensions.EQ(bearingAB, angleA) && a.IsCurved && b.IsCurved) {

         // Each arc end gets a 2.5-unit reversed hook outward from its own centre, and the two
         // hooks are joined by a line.
         Point2 pt1 = a.B.RadialMove(2.5, a.Center.AngleTo(a.B));
         Point2 mid1 = pt1.RadialMove(2.5, pt1.AngleTo(pt1.SnapToLine(a.B, b.A)) + Math.PI);

         Point2 pt2 = b.A.RadialMove(2.5, b.Center.AngleTo(b.A));
         Point2 mid2 = pt2.RadialMove(2.5, pt2.AngleTo(pt2.SnapToLine(a.B, b.A)) + Math.PI);

         prev.RemoveLast();
         prev.Add(a.B, pt1, !a.IsCCW)
            .Add(mid1)
            .Add(mid1)
            .Add(mid2)
            .Add(mid2, pt2, !b.IsCCW);
      }
   }

   /// <summary>
   /// Greedy nearest-neighbour ordering: it picks whichever thread end lies closest to current,
   /// reverses that trace when its far end is the closer one, and moves on from the trace's end. An
   /// empty list leaves current unchanged.
   /// </summary>
   private static void SortIrregular(List<CutData> threads, ref Point2 current) {
      List<CutData> output = [];
      while (threads.Count > 0) {
         double dist = double.MaxValue;
         int index = -1;
         bool reverse = false;

         for (int i = 0; i < threads.Count; i++) {
            var t = threads[i];
            double tdist = t.Trace.P1.DistTo(current);
            if (tdist < dist) {
               dist = tdist;
               index = i;
               reverse = false;
            }
            tdist = t.Trace.P2.DistTo(current);
            if (tdist < dist) {
               dist = tdist;
               index = i;
               reverse = true;
            }
         }

         var chosen = threads[index];
         if (reverse) chosen.Trace.Reverse();
         output.Add(chosen);
         threads.RemoveAt(index);
         current = chosen.Trace.P2;
      }
      // The loop empties the input list, so the result is written back into it.
      threads.AddRange(output);
   }

   /// <summary>
   /// After sorting, each level is one shared line or circle. Levels 0, 2, 4 and so on are
   /// reversed, both in order and in direction, so the path zigzags between levels instead of
   /// jumping back.
   /// </summary>
   private static void SortOrdinal(List<CutData> threads) {
      threads.Sort((a, b) => a.Run.CompareTo(b.Run));
      List<CutData> output = [];
      List<IReadOnlyList<CutData>> split = threads.Split(CutData.SameLevel).ToList();
      for (int i = 0; i < split.Count; i++) {
         var list = split[i].ToList();
         if ((i & 1) == 0) {
            list.ReverseInPlace();
            list.ForEach(a => a.Trace.Reverse());
         }
         output.AddRange(list);
      }
      threads.Clear();
      threads.AddRange(output);
   }

   bool CanTool(E2Pline ep) {
      var pl = ep.Pline;
      // Straight shapes may have at most 6 segments, or 32 on the FORCESTITCHCUT layer.
      int maxVertCount = ep.Layer.Name.ToUpper() == "FORCESTITCHCUT" ? 32 : 6;

      if (ep.Layer.Use != Layer2.EUse.Std || pl.IsOpen || pl.IsOuter) {
         return false;
      }

      // Entities that already have steps or are marked as covered are left to other tooling.
      if (mTech.HasSteps(ep) || mTech.IsMarkedAsCovered(ep))
         return false;

      if (pl.HasCurves) {
         // All curved is legitimate path so restrict it to a uniform cicle
         if (pl.Segs.All(a => a.IsCurved))
            return false;

         // Boxes will be exempt from other chekcs, and we want to keep cust corners to fix the specific shapes
         if (pl.Count == 4 && pl.ShapeDesc.Id == ShapeId.Box)
            return true;

         Point2 cen = pl.Segs.First(a => a.IsCurved).Center;
         // All arcs must share one centre within 0.01, because their squared distance is limited
         // to 0.0001.
         if (pl.Segs.Any(a => a.IsCurved && a.Center.DistToSq(cen) > 0.0001))
            return false;
      } else if (pl.Count > maxVertCount)
         return false;

      return true;
   }

   /// <summary>
   /// The sort and grouping key for one offset segment. It records the segment's line or circle in
   /// rounded form so that runs on the same geometry compare equal.
   /// </summary>
   class Run : IComparable<Run> {
      internal short Angle;
      internal bool IsCurved;
      /// <summary>
      /// IsCurved is false for the arcs of an obround, while IsCurvedReally still records that the
      /// segment is an arc.
      /// </summary>
      internal bool IsCurvedReally;
      internal int NPline;
      internal short NSeg;
      internal float OrgDist;
      internal float MidLie;
      internal bool NeedsFlip;

      internal Point2f Center;

      public Run(Segment seg, int ent, int nseg, bool obround) {
         NPline = ent;
         NSeg = (short)nseg;
         IsCurvedReally = seg.IsCurved;
         IsCurved = seg.IsCurved && !obround;

         double angle;
         if (IsCurved) {
            Point2 cen = seg.Center;
            angle = cen.AngleTo(seg.Midpoint);
            if (angle < 0)
               angle += Tau;
            // Adding 0.4999 before the cast rounds to the nearest tenth of a degree; for example,
            // 45° gives 450.
            Angle = (short)(angle.R2D() * 10 + 0.4999);
            if (Angle == 3600)
               Angle = 0;
            Center = new Point2f((cen.X + 0.04999).Round(0.1), (cen.Y + 0.04999).Round(0.1));
            OrgDist = (float)(seg.Radius + 0.04999).Round(0.1);
            NeedsFlip = !seg.IsCCW;
         } else {
            angle = seg.A.AngleTo(seg.B);
            // Straight directions are folded into 0 to just under 180°, so opposite segments on
            // one line share an Angle.
            if (angle < 0)
               angle += Math.PI;
            if (angle.EQ(Math.PI)) angle = 0;
            Angle = (short)(angle.R2D() * 10 + 0.4999);
            if (Angle == 1800)
               Angle = 0;
            // After this rotation the line is horizontal; Y is its sideways offset and X is its
            // position along it. For example, (5,2) to (1,2) gives an angle of 0, OrgDist 2,
            // MidLie 3 and NeedsFlip true.
            Point2 a = seg.A.Rotate(-angle);
            Point2 b = seg.B.Rotate(-angle);
            OrgDist = (float)((a.Y + 0.04999).Round(0.1));
            MidLie = (float)((a.X + b.X) / 2);
            NeedsFlip = a.X > b.X;
         }
      }

      /// <summary>
      /// Two runs share a thread when they lie on the same rounded line or circle and some endpoint
      /// of this run is within mMaxDist of either endpoint of the other.
      /// </summary>
      public bool SameThread(StitchCutter owner, Run other) {
         if (IsCurvedReally != other.IsCurvedReally)
            return false;
         if (IsCurved) {
            if (!Center.EQ(other.Center) || OrgDist != other.OrgDist)
               return false;
         } else {
            if (Angle != other.Angle || OrgDist != other.OrgDist)
               return false;
         }

         Segment segA = owner.mOffsetPlines[NPline][NSeg];
         Segment segB = owner.mOffsetPlines[other.NPline][other.NSeg];
         double dist = Math.Min(segA.A.DistTo(segB.A), segA.B.DistTo(segB.A));
         if (dist < owner.mMaxDist)
            return true;
         dist = Math.Min(segA.A.DistTo(segB.B), segA.B.DistTo(segB.B));
         return dist < owner.mMaxDist;
      }

      public int CompareTo(Run other) {
         // Straight segments sort before arcs; ties end on the pline index and then the segment
         // index, so the order is deterministic.
         if (IsCurvedReally != other.IsCurvedReally) {
            if (!IsCurvedReally)
               return -1;
            return 1;
         }
         int result;
         if (IsCurved) {
            if (Center.X < other.Center.X)
               return -1;
            if (other.Center.X < Center.X)
               return 1;
            if (Center.Y < other.Center.Y)
               return -1;
            if (other.Center.Y < Center.Y)
               return 1;
            if (OrgDist < other.OrgDist)
               return -1;
            if (other.OrgDist < OrgDist)
               return 1;
            result = Angle - other.Angle;
            if (result != 0) return result;
         } else {
            result = Angle - other.Angle;
            if (result != 0) return result;
            if (OrgDist < other.OrgDist)
               return -1;
            if (other.OrgDist < OrgDist)
               return 1;
            if (MidLie < other.MidLie)
               return -1;
            if (other.MidLie < MidLie)
               return 1;
         }
         result = NPline - other.NPline;
         if (result != 0) return result;
         return NSeg - other.NSeg;
      }
   }

   private struct CutData {
      internal Pline Trace;
      internal HashSet<E2Pline> Ents;
      internal Run Run;

      public override string ToString() {
         return $"Cut from {Trace.P1.ToS(2)} to {Trace.P2.ToS(2)}{(Run.IsCurved ? " Curved" : "")}";
      }

      /// <summary>
      /// Matches runs on the same line or circle in the same way as SameThread, but without its
      /// distance check.
      /// </summary>
      internal static bool SameLevel(CutData c1, CutData c2) {
         if (c1.Run.IsCurvedReally != c2.Run.IsCurvedReally)
            return false;
         if (c1.Run.IsCurved)
            return c1.Run.Center.EQ(c2.Run.Center) && c1.Run.OrgDist == c2.Run.OrgDist;
         return c1.Run.Angle == c2.Run.Angle && c1.Run.OrgDist == c2.Run.OrgDist;
      }
   }
}
