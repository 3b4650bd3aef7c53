/*
 * Builds waypoint stance sequences for moving between stances. Each leg takes the retracted
 * stance, climbs vertically to the top of the job bound padded by HeadRetract plus 10, travels at
 * that height and descends. fromHome chooses the case: null is a move between two working stances,
 * true is an entry from the nearest top corner of the padded bound, and false is an exit to that
 * corner. A new instance is built for each call from the TrimTech's job bound.
 */
using System;
using System.Collections.Generic;

namespace Flux {
  class SimpleTraverseComputer  {
    readonly Bound3 mMountBound;
    readonly Bound3 mPaddedMountBound;
    /// <summary>
    /// With fromHome true the list starts at the corner rather than at fromStance; with false it
    /// ends at the corner rather than at toStance.
    /// </summary>
    public static IEnumerable<Stance>GetTraversalWaystances(TrimTech tech, Stance fromStance, Stance toStance, bool? fromHome){
      var ct = new SimpleTraverseComputer(tech);
      var res = new List<Stance>();
      if (!fromHome.HasValue) {
        res.Add(fromStance);
        res.AddRange(ct.GetWaystances(fromStance, toStance));
        res.Add(toStance);
        return res;
      }

      if (fromHome.Value)
      {
        res.AddRange(ct.GetTerminalWaystancesTo(fromStance.Position, toStance));
        res.Add(toStance);
        return res;
      }

      //fromHome = false
      res.Add(fromStance);
      res.AddRange(ct.GetTerminalWaystacesFrom(fromStance, toStance.Position));
      return res;

    }

    /// <summary>
    /// Nullable variant: a missing end turns the leg into an entry or an exit through the nearest
    /// corner, and with both ends missing it throws IndexOutOfRangeException.
    /// </summary>
    static IEnumerable<Stance> GetTraversalWaystances(TrimTech tech, Stance? fromStance, Stance? toStance){
      var ct = new SimpleTraverseComputer(tech);
      var res = new List<Stance>();
      
      if (fromStance.HasValue && toStance.HasValue) {
        var f = fromStance.Value;
        var t = toStance.Value;
        res.Add(f);
        res.AddRange(ct.GetWaystances(f, t));
        res.Add(t);
        return res;
      }
      if (fromStance.HasValue) {
        var f = fromStance.Value;
        res.Add(f);
        res.AddRange(ct.GetTerminalWaystacesFrom(f));
        return res;
      }
      if (toStance.HasValue){
        var t = toStance.Value;
        res.AddRange(ct.GetTerminalWaystancesTo(null, t));
        res.Add(t);
        return res;
      }
      throw new IndexOutOfRangeException();
    }

    public static Point3 GetNearestTerminalPosition(TrimTech tech, Point3 pt){
      return new SimpleTraverseComputer(tech).GetNearestTerminalPosition(pt);
    }

    private SimpleTraverseComputer(TrimTech tech){
      Tech = tech;
      var bound = tech.ComputeJobBound();
      mMountBound = bound;
      // The roof height and the terminal corners sit HeadRetract + 10 beyond the job bound.
      mPaddedMountBound = bound.InflatedL(TrimTech.HeadRetract + 10.0);
    }

    public TrimTech Tech { get; }

    IEnumerable<Stance> GetWaystances(Stance start, Stance end){
      start = start.Retracted(TrimTech.HeadRetract);

      yield return start;

      // Vertical climb: same X and Y at the roof height, with a ZAxis direction.
      var waystanceA = new Stance(Geo.P3(start.Position.X, start.Position.Y, mPaddedMountBound.ZMax), Vector3.ZAxis);
      yield return waystanceA;
      end = end.Retracted(TrimTech.HeadRetract);

      var waystanceB = new Stance(Geo.P3(end.Position.X, end.Position.Y, mPaddedMountBound.ZMax), Vector3.ZAxis);

      // The second roof point is skipped when it lies within 0.001 of the first, as when start and
      // end share X and Y.
      if (!waystanceA.Position.EQ(waystanceB.Position, 0.001)) yield return waystanceB;
      yield return end;
    }

    IEnumerable<Stance> GetTerminalWaystancesTo(Point3? fromPt, Stance toStance){
      // Entry path: the corner nearest the target, then the roof point above the retracted target,
      // then the retracted target itself.
      var terminalPos = GetNearestTerminalPosition(toStance.Position);
      yield return new Stance(terminalPos, Vector3.ZAxis);
      toStance = toStance.Retracted(TrimTech.HeadRetract);
      yield return new Stance(Geo.P3(toStance.Position.X, toStance.Position.Y, mPaddedMountBound.ZMax), Vector3.ZAxis);
      yield return toStance;
    }

    IEnumerable<Stance> GetTerminalWaystacesFrom(Stance fromStance, Point3? toPt = null){
      var start = fromStance.Retracted(TrimTech.HeadRetract);
      yield return start;

      var roofStance = new Stance(Geo.P3(start.Position.X, start.Position.Y, mPaddedMountBound.ZMax), Vector3.ZAxis);
      yield return roofStance;
      var rnd = GetNearestTerminalPosition(start.Position);
      // The corner is left out when it coincides with the roof point.
      if(!rnd.EQ(roofStance.Position)) yield return new Stance(rnd, Vector3.ZAxis);
    }

    /// <summary>
    /// Chooses among the four top corners of the padded bound by straight-line distance. On a tie
    /// the earlier corner in list order wins, because only a strictly smaller distance replaces it.
    /// </summary>
    Point3 GetNearestTerminalPosition(Point3 pt) {
      var bound = mPaddedMountBound;
      Point3[] candids = new[] {
        Geo.P3(bound.XMin, bound.YMin, bound.ZMax),
        Geo.P3(bound.XMin, bound.YMax, bound.ZMax),
        Geo.P3(bound.XMax, bound.YMax, bound.ZMax),
        Geo.P3(bound.XMax, bound.YMin, bound.ZMax)
      };
      double distMin = double.MaxValue;
      Point3 minPt = Point3.Nil;
      foreach (var c in candids) {
        var dist = pt.DistTo(c);
        
        if(dist < distMin){
          distMin = dist;
          minPt = c;
        }
      }

      return minPt;
    }
  }
}
