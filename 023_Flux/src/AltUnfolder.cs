/*
 * Flattens a sheet-metal model into 2D outlines, one list of contours per plane entity, and
 * records where plane edges meet across a bend. Process runs fixed passes: plane contours and
 * split flex trims are gathered as RPlines in model coordinates, flex base edges are matched to
 * collinear plane edges, dead plane segments are replaced by paths through the flex, and opposite
 * tagged edges of neighboring planes become Overlap records. Overlaps hold entity UIDs until
 * GenerateOutputs turns them into indices into Planes, which AdjustContour then relies on.
 * PlaneXfm receives every mirror, shift or turn applied to the 2D outlines, so it stays in step
 * with them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flux.Internal;

namespace Flux
{
  public class AltUnfolder
  {
    public readonly double Discretize;
    public readonly bool Recenter;
    /// <summary>
    /// One entry per E3Plane in model entity order, each holding that plane's contour outlines;
    /// shim planes get an empty list.
    /// </summary>
    public readonly List<List<Pline>> Planes = new();
    /// <summary>
    /// Plane1/Plane2 hold entity UIDs until GenerateOutputs remaps them to indices into Planes.
    /// </summary>
    public readonly List<Overlap> Overlaps = new();
    /// <summary>Unfolding transformation for each plane</summary>
    public readonly Dictionary<E3Plane, Matrix3> PlaneXfm = new();
    public Bound2 Bound;

    /// <summary>
    /// One RPline per contour of every non-shim plane, already moved into model coordinates.
    /// </summary>
    readonly List<RPline> mPlaneSet = new();
    /// <summary>
    /// Bottom and top halves of every flex trim, each in model coordinates.
    /// </summary>
    readonly List<RPline> mFlexSet = new();
    private readonly Model3 mModel;
    /// <summary>
    /// Distance tolerance for tagging flex edges and for matching plane edges to a flex base line.
    /// </summary>
    readonly double mE;
    PoseSheet mPose;

    public AltUnfolder(Model3 model, double e = 0.01, double discretize = 0, bool recenter = false)
    {
      mModel = model;
      mE = e;
      Discretize = discretize;
      Recenter = recenter;
      mPose = new(mModel, PoseSheet.ETech.Model, true);
    }

    public EResult Process()
    {
      // Each of these checks returns before any state is built, so a failed model leaves Planes,
      // Overlaps and PlaneXfm empty.
      if (mModel.HasLoops()) return EResult.ModelHasLoops;
      if (mModel.IsDisjoint()) return EResult.ModelDisjoint;
      if (!mModel.Entities.OfType<E3Thick>().Any()) return EResult.NotSheetMetalModel;

      // All loops must exist before the later passes, because MarkFlexPlaneShares searches the
      // whole plane set for each flex loop.
      foreach (var ent in mModel.Entities)
      {
        if (ent is E3Flex ef)
          AddFlexLoops(ef);
        else if (ent is E3Plane ep) // sheet may have flexes but no planes...
          AddPlaneLoops(ep);
      }
      foreach (var f in mFlexSet)
        MarkFlexPlaneShares(f);

      foreach (var plane in mPlaneSet)
        MakeExcursionsIntoFlex(plane);

      foreach (var plane in mPlaneSet)
      {
        plane.Cleanup();
        // Excursions copy neighbors of neighbors, which can bring in flex loops and the plane
        // itself; both are dropped so only other planes remain for bend matching.
        plane.Neighbors?.RemoveWhere(a => a.IsFlex || a == plane);
      }

      foreach (var plane in mPlaneSet)
        MakeBendConnections(plane);

      GenerateOutputs();

      // Must follow GenerateOutputs, since it indexes Planes through the remapped overlap indices.
      AdjustContour();
      // The bound uses only the first contour of each plane, taken here as its outer loop. Shim
      // planes keep their place in Planes with no contours and add nothing.
      Bound = new Bound2(Planes.Where(a => a.Count > 0).Select(a => a[0]));

      if (Recenter)
      {
        // re-optimize center
        var mid = Bound.Midpoint;
        var xfm = Matrix2.Translation(-mid.X, -mid.Y);
        AppendXfm(Matrix3.Translation(-mid.X, -mid.Y, 0));
        // A bound 40 wide and 100 tall is turned a quarter turn after centering; the 0.001 margin
        // keeps near-square bounds unrotated.
        if (Bound.Width < Bound.Height - 0.001)
        {
          xfm *= Matrix2.Rotation(Math.PI / 2);
          // The same translation and turn go into PlaneXfm so the 3D transforms match the moved
          // outlines.
          AppendXfm(Matrix3.Rotation(EAxis.Z, Math.PI / 2));
        }

        foreach (var pline in Planes.SelectMany(a => a))
          pline.Xform(xfm);

        Bound = new Bound2(Planes.Where(a => a.Count > 0).Select(a => a[0]));
      }

      return EResult.OK;
    }

    private void AddPlaneLoops(E3Plane ep)
    {
      if (ep.IsShimPlane) return;
      // The plane's own transform is followed by the pose's move into model coordinates; the
      // contour number is kept on each RPline for output ordering.
      var xfm = ep.Xfm * mPose[ep].XfmToMC;
      foreach (var (pline, contour) in ep.Contours.Numbered())
        mPlaneSet.Add(new RPline(pline, xfm, ep, contour, Discretize));
      PlaneXfm[ep] = mPose[ep].XfmToMC;
    }

    void AddFlexLoops(E3Flex ef)
    {
      var botLoops = new List<RPline>();
      var topLoops = new List<RPline>();
      var b = new Bound2(ef.Trims);
      // For trims bounded Y 0 to 20, ymid is 10: the bottom region spans Y -1 to 10 and the top 10
      // to 21, each widened by 1 in X.
      var ymid = (b.YMin + b.YMax) / 2;
      const float pad = 1;
      var botRegion = Pline.MakeRectangle(b.XMin - pad, b.YMin - pad, b.XMax + pad, ymid);
      var topRegion = Pline.MakeRectangle(b.XMin - pad, ymid, b.XMax + pad, b.YMax + pad);
      foreach (var trim in ef.Trims)
      {
        var clipMe = trim;
        // Clockwise trims are reversed first so every clipped piece has the same winding.
        if (clipMe.Winding == EWinding.CW)
          clipMe = clipMe.Clone().Reverse();
        botLoops.AddRange(Boolean.Intersection(clipMe, botRegion).Select(a => new RPline(a, ef, Discretize)));
        topLoops.AddRange(Boolean.Intersection(clipMe, topRegion).Select(a => new RPline(a, ef, Discretize)));
      }
      // Outer edges at YMin/YMax are tagged with true and the cut at ymid with false, using
      // tolerance mE.
      botLoops.ForEach(a => a.TagH(b.YMin, true, mE));
      topLoops.ForEach(a => a.TagH(b.YMax, true, mE));
      botLoops.ForEach(a => a.TagH(ymid, false, mE));
      topLoops.ForEach(a => a.TagH(ymid, false, mE));

      // assign neighbors
      foreach (var bot in botLoops)
      {
        // Every bottom piece becomes a neighbor of every top piece, in both directions.
        foreach (var top in topLoops)
        {
          bot.AddNeighbor(top);
          top.AddNeighbor(bot);
        }
      }

      // xform to MC.
      {
        CoordSystem sx = ef.Socket;
        var xfm = Matrix3.To(ref sx) * mPose[ef].XfmToMC;
        foreach (var loop in botLoops.Concat(topLoops))
        {
          loop.XForm(xfm);
          mFlexSet.Add(loop);
        }
      }
    }

    void AdjustContour()
    {
      // remap edges based on reflected contours
      int GetEdgeNumber(Pline pline, Segment seg)
      {
        for (int e = 0; e < pline.Count; e++)
        {
          var u = pline[e];
          if (seg.B.EQ(Geo.P2(-u.A.X, u.A.Y)) && seg.A.EQ(Geo.P2(-u.B.X, u.B.Y)))
            return e;
        }

        return -1;
      }

      if (mModel.Baseplane.IsFlipped)
      {
        // Works on clones so the original outlines stay readable while overlap edge numbers are
        // looked up.
        var newPlanes = Planes.Select(a => a.Select(p => p.Clone().Xform(Matrix2.HMirror)).ToList()).ToList();
        foreach (var overlap in Overlaps)
        {
          var pl1 = newPlanes[overlap.Plane1][overlap.Contour1];
          overlap.Edge1 = GetEdgeNumber(pl1, Planes[overlap.Plane1][overlap.Contour1][overlap.Edge1]);
          var pl2 = newPlanes[overlap.Plane2][overlap.Contour2];
          overlap.Edge2 = GetEdgeNumber(pl2, Planes[overlap.Plane2][overlap.Contour2][overlap.Edge2]);
        }
        Planes.Clear();
        Planes.AddRange(newPlanes);
        AppendXfm(Matrix3.Rotation(EAxis.Y, Math.PI));
      }
    }

    void AppendXfm(Matrix3 xfm)
    {
      // Keys are copied first so the values are rewritten while iterating the copy, not the
      // dictionary itself.
      var keys = PlaneXfm.Keys.ToList();
      foreach (var p in keys)
        PlaneXfm[p] *= xfm;
    }

    /// <summary>
    /// Split Planes into subloops and create outputs
    /// </summary>
    void GenerateOutputs()
    {
      Dictionary<int, int> remap = new();
      foreach (var ep in mModel.Entities.OfType<E3Plane>())
      {
        // Add throws on a repeated UID; shim planes still get an index with an empty contour list.
        remap.Add(ep.UID, Planes.Count);
        var loops = mPlaneSet
          .Where(a => a.Ent == ep)
          .ToList();
        // Loops must appear in contour order so a contour number can index the output list
        // directly.
        for (int i = 0; i < loops.Count; i++)
          Debug.Assert(loops[i].Contour == i);
        Planes.Add(loops.Select(a => a.ToPline()).ToList());
      }

      foreach (var o in Overlaps)
      {
        o.Plane1 = remap[o.Plane1];
        o.Plane2 = remap[o.Plane2];
      }
    }

    /// <summary>
    /// Where the plane encroaches onto an existing flex, take one of those excursions
    /// </summary>
    static void MakeExcursionsIntoFlex(RPline plane)
    {
      // Walking backwards means inserting excursion segments at i never shifts the segments still
      // to be visited.
      for (var i = plane.Segs.Count - 1; i >= 0; i--)
      {
        var seg = plane.Segs[i];
        if (!seg.IsDead)
          continue;

        foreach (var neighbor in plane.Neighbors)
        {
          if (!neighbor.IsFlex)
            continue;

          // seek A/B to reverse, extract A'/B' to denote 'after' change 
          var excursion = neighbor.GetExcursion(seg.A, seg.B, false);
          if (excursion == null)
            continue;

          // found a match!!
          plane.Segs.RemoveAt(i);
          // Inserting from the last excursion segment at the same index keeps the excursion in its
          // original order.
          for (int j = excursion.Count - 1; j >= 0; j--)
            plane.Segs.Insert(i, excursion[j]);

          // Adding the flex's neighbors and theirs lets planes on the far side of the flex become
          // this plane's neighbors.
          plane.Neighbors!.AddRange(neighbor.Neighbors);
          foreach (var n in neighbor.Neighbors)
            plane.Neighbors!.AddRange(n.Neighbors);

          neighbor.AlreadyOutput = true;
          // Only one excursion per dead segment; the break also leaves the loop over
          // plane.Neighbors right after that collection was added to.
          break;
        }
      }
    }

    public class Overlap
    {
      public int Plane1, Contour1, Edge1;
      public int Plane2, Contour2, Edge2;
      public E3Flex Flex;
      /// <summary>
      /// Signed bend angle: negated for mountain flexes and 0 when no flex is set.
      /// </summary>
      public double Angle => Flex == null ? 0 : Flex.Spine.Angle * (Flex.IsMountain ? -1 : 1);
    }

    void MakeBendConnections(RPline plane1)
    {
      if (plane1.Neighbors == null)
        return;
      foreach (var plane2 in plane1.Neighbors)
      {
        // Each plane pair is handled once, from the side with the lower UID.
        if (plane2.IsFlex || plane2.Ent.UID <= plane1.Ent.UID)
          continue;

        for (int i = 0; i < plane1.Segs.Count; i++)
        {
          var seg1 = plane1.Segs[i];
          if (!seg1.IsTagged)
            continue;
          for (int j = 0; j < plane2.Segs.Count; j++)
          {
            var seg2 = plane2.Segs[j];
            if (!seg2.IsTagged)
              continue;
            // Shared edges run in opposite directions, so one edge's start must meet the other's
            // end within 0.001.
            if (seg1.A.EQ(seg2.B, 0.001) && seg1.B.EQ(seg2.A, 0.001))
            {
              var overlap = new Overlap
              {
                Plane1 = plane1.Ent.UID, Contour1 = plane1.Contour, Edge1 = i,
                Plane2 = plane2.Ent.UID, Contour2 = plane2.Contour, Edge2 = j,
                Flex = mModel.GetFlexBetween(plane1.Ent, plane2.Ent)
              };
              if (overlap.Flex == null)
              {
                var allFlexes = mModel.Flexes.Where(f => f.Windward.None() && (f.Leeward == plane1.Ent || f.Leeward == plane2.Ent)).ToList();
                overlap.Flex = allFlexes.FirstOrDefault();
                // Set only when exactly one flex with no windward side has either plane as
                // leeward; with two such flexes the first is kept but the next pass still runs.
                var ambiguous = allFlexes.Count == 1;

                if (overlap.Flex == null && plane1.Ent.Windward.None() && plane2.Ent.Windward.None())
                {
                  // this is a workaround to the flex crease (see FindNearMultiSpanFlex)...
                  var swap = false;
                  var near = FindNearMultiSpanFlex(plane1);
                  if (near == null)
                  {
                    swap = true;
                    near = FindNearMultiSpanFlex(plane2);
                  }
                  if (near != null)
                  {
                    overlap.Flex = near;
                    // The flex was found from plane2's side, so the two sides are swapped to keep Plane1
                    // on the side the crease was found from.
                    if (swap)
                    {
                      // flip the plane order 
                      overlap.Plane1 = plane2.Ent.UID;
                      overlap.Contour1 = plane2.Contour;
                      overlap.Edge1 = j;
                      overlap.Plane2 = plane1.Ent.UID;
                      overlap.Contour2 = plane1.Contour;
                      overlap.Edge2 = i;
                    }
                    ambiguous = true;
                  }
                }

                // If this pass finds nothing for either plane, the flex chosen earlier stays and
                // is accepted.
                if (overlap.Flex == null || !ambiguous)
                {
                  // this is a workaround to the hat-on-a-hat issue - which also fix the *flex order* issue
                  allFlexes = mModel.Flexes.Where(a => a.Leeward.UID == 1).ToList();
                  var pose = new PoseSheet(mModel, PoseSheet.ETech.Model, false);
                  // Throws if the model has no plane with UID 1.
                  var main = mModel.Entities.OfType<E3Plane>().First(a => a.UID == 1);
                  var vm = main.ThickVector * pose[main].Xfm;

                  var p = plane1.Ent as E3Plane;
                  var q = plane2.Ent as E3Plane;
                  for (int k = 0; k < 2; k++)
                  {
                    var (h, other) = k == 0 ? (p, q) : (q, p);
                    if (h == null || other == null)
                      continue;
                    // Only a plane whose posed thickness vector points the same way as plane UID
                    // 1's may take a flex whose windward side holds the other plane.
                    var s = (h.ThickVector * pose[h].Xfm).CosineTo(vm);
                    if (s.EQ(1))
                      overlap.Flex = allFlexes.FirstOrDefault(a => a.Windward.OfType<E3Plane>().Any(b => b.UID == other.UID));

                    if (overlap.Flex != null)
                      break;
                  }

                  ambiguous = overlap.Flex != null;
                }

                // An overlap with no resolved flex stops the whole process.
                if (overlap.Flex == null || !ambiguous)
                  throw new NotImplementedException();
              }

              Overlaps.Add(overlap);
            }
          }
        }
      }
    }

    /// <summary>
    /// Detect flex crease overlaps of the form 
    /// flex ... |A| |B| ... flex
    /// </summary>
    internal static E3Flex FindNearMultiSpanFlex(RPline plane)
    {
      // Only a plane whose leeward flex has more than one span qualifies.
      if (plane.Ent.Leeward is not E3Flex fl || fl.XSpans.Count <= 1)
        return null;
      var others = fl.Windward.Where(a => a.UID != plane.Ent.UID).ToList();
      if (others.None())
        return null;
      var near = others.SelectMany(a => a.Windward).OfType<E3Flex>().Where(a => a.XSpans.Count > 1);
      // Picks the multi-span flex on the far planes whose total span length is closest to this
      // flex's; null when none exists.
      return near.MinByOrDefault(a => Math.Abs(a.XSpans.Length() - fl.XSpans.Length()));
    }
      
    void MarkFlexPlaneShares(RPline flexLoop)
    {
      // Exactly one tagged base edge is handled; loops without one share nothing.
      if (flexLoop.BaseIdx.Count > 1)
        throw new NotImplementedException();
      if (flexLoop.BaseIdx.Count == 0)
        return; 

      var edgeNo = flexLoop.BaseIdx[0];
      var edge = flexLoop.Segs[edgeNo];
      var flex = (E3Flex)flexLoop.Ent;
      var near = flex.Windward.ToList();
      near.Add(flex.Leeward);
      // Planes adjacent to this flex come first, then lower contour numbers; every matching plane
      // is still marked, the order only sets which is marked first.
      var candidates = mPlaneSet
        .Where(a => !a.OnlyArcs)
        .OrderBy(a => near.Contains(a.Ent) ? 0 : 1)
        .ThenBy(a => a.Contour)
        .ToList(); // strongly desire opposite plane first
      // Distances are compared squared, so the tolerance is squared too.
      var e2 = mE * mE;
      var q1 = edge.A;
      var q2 = edge.B;
      foreach (var plane in candidates)
      {
        for (int s = plane.Segs.Count - 1; s >= 0; s--)
        {
          var seg = plane.Segs[s];
          if (seg.IsCurved || seg.IsDead)
            continue;
          if (seg.A.DistToLineSq(q1, q2) > e2)
            continue;
          if (seg.B.DistToLineSq(q1, q2) > e2)
            continue;

          // The segment's ends are placed along the base edge and clamped; a segment lying wholly
          // past one end collapses to a single value and is skipped.
          var t1 = seg.A.LieOn(q1, q2).Clamp();
          var t2 = seg.B.LieOn(q1, q2).Clamp();
          BA.Sort(ref t1, ref t2);
          if (t2 < t1 + 1e-6) // backtrack...
            continue;
          var overlap = seg.Length * (t2 - t1);
          if (overlap < 1e-3) // ignore short pieces
            continue;

          // valid!
          var u1 = q1.LieOn(seg.A, seg.B).Clamp();
          var u2 = q2.LieOn(seg.A, seg.B).Clamp();
          BA.Sort(ref u1, ref u2);
          plane.MarkShared(s, u1, u2);
          plane.AddNeighbor(flexLoop);

          flexLoop.MarkShared(edgeNo, t1, t2);
          flexLoop.AddNeighbor(plane);
        }
      }
    }
  }
}
