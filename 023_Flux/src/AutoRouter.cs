namespace Flux;


/// <summary>
/// Automatic waypoint calculation of cut steps
/// </summary>
public class AutoRouter {
   private bool   miRouteAroundHoles;
   private double mAllowance,
                  mAllowanceTipping;
   private double mMaxPenalty;

   private double mPingPongDangerZone;

   private float  mMaxHeadDownTravel = float.MaxValue;

   private CutConfig mCutConfig;

   /// <summary>
   /// Based on the machine.  This will save the router from calculating a new path with penalties.
   /// </summary>
   public static bool SuppressMaxHeadDownTravelCheck;

   public AutoRouter(bool iRouteAroundHoles, double allowance, double allowanceTipping, double maxPenalty, CutConfig config) {
      miRouteAroundHoles = iRouteAroundHoles;
      mAllowance = allowance;
      // The tipping allowance is never smaller than the normal allowance.
      mAllowanceTipping = Math.Max(allowance, allowanceTipping);
      // The small margin keeps a penalty equal to the limit from counting as exceeded after
      // rounding.
      mMaxPenalty = maxPenalty + 0.001;
      mCutConfig = config;
      ComputeMaxHeadDownTravel();
      
      if (config.Machine.Cut!=null && config.Machine.Cut.SupportsPingPong) {
         // Allowance 4 gives a danger zone of 16; allowance 12 or more gives the floor of 10.
         mPingPongDangerZone = Math.Max(10, 20 - mAllowance);
      }
      else {
         mPingPongDangerZone = 0;
      }
      
   }

   public void Route(IList<CutAtom> atoms, NRange range, Bound2 workArea) {
      // Start things off by adding any polygons to the system.
      PathFinder pf = new PathFinder(mAllowance, mAllowanceTipping, workArea);
      // Every atom up to the end of the range adds its geometry, even ones before range.From, so
      // earlier parts still block routes inside the range.
      for (int i = 0, j=range.ToExcluding -1; i<=j; i++) {
         // We add the geometry before checking for a retained route so that the retained route's geometry is taken
         // into account in the route calcs of other dependant indices.
         CutAtom atom1 = atoms[i];
         CutEntity ent = atom1.Entity;
         Pline ppl = null;
         if (atom1.IsFinal && ent.RouteAround) {
            ppl = ent.IsMultiContour ? pf.AddFeature(ent.OriginalPlines, ent) :
                                       pf.AddFeature(ent.OriginalPlines.First(), ent);
         }

         if (i<range.From || atom1.RetainRouting) {
            continue;
         }
         
         bool hasEOSE = atom1.Step.Flags.HasFlag(ESFlags.EndOnSheetEdge);
         // The head goes up after the last outer step of a part when the sequence settings ask for
         // it, and always after ending on the sheet edge.
         bool headUp = (!atom1.IsInner && atom1.IsFinal && (mCutConfig.SettingsLaserSeq.HeadUpAtEndOfPartProg || mCutConfig.SettingsLaserSeq.LaserSeq == Sheaf.ELaserSeq.PartwiseNative)) || hasEOSE;   // When last step of the part
         atom1.Waypoints = null;
         atom1.LowZTravelAfter = !headUp;
         atom1.PingPongOff = false;

         // All further stuff is only for pass bites.
         if (i==j) {
            break;
         }

         // No LZ travel after a punch step with a different tool.
         var atom2 = atoms[i+1];
         if (atom1.Step is PunchStep ps) {
            if (atom2.Step is PunchStep ps2 && ps.Tool != ps2.Tool) {
               atom1.LowZTravelAfter = false;
            }
         }
         else if (atom1.Step is CLLaserCut cl) {
            // Consecutive CL laser cuts stay low only when the next one continues after a precut;
            // other steps after a CL cut never stay low. Both cases skip the routing below.
            if (atom2.Step is CLLaserCut cl2) {
               atom1.LowZTravelAfter = cl2.Type==CLLaserCut.EType.ContinueAfterPrecut;
               continue;
            }
            else {
               atom1.LowZTravelAfter = false;
               continue;
            }
         }

         // Route these, using LowZ traverse limits. 
         Point2 ptA = atom1.End, ptB = atoms[i+1].Start;

         bool addedPointIsOnBorder = false;
         // The extra distance between the point and the octagon is taken into account.
         double allowance = ent.TippingHeight>1e-6f ? mAllowanceTipping : mAllowance;
         if (ppl!=null) {
            // The start point is pushed out along the escape normal past the allowance, so the
            // route does not start inside the part's own feature.
            if (atom1.Step is TraceCut tc) {
               // If this is an inner shape, use the trace lie otherwise we'll be sure to get a collision.
               Vector2 toward = tc.EntityPline.Pline.GetNormalAt(tc.EscLie) * ent.Xfm;
               ptA += toward * (allowance + 0.1);
               addedPointIsOnBorder = true;
            }
            else {
               if (ppl.Contains(ptA) > 0) {
                  // Move the point to the edge.
                  Point2 edge = ppl.GetClosestPoint(ptA);
                  // A point within the allowance of the edge is moved 0.01 past the closest edge
                  // point, away from the original point.
                  if (edge.DistTo(ptA) < (allowance + 0.001)) {
                     ptA = edge + (edge - ptA).Normalized() * 0.01;
                     addedPointIsOnBorder = true;
                  }
               }
            }
         }


         if (miRouteAroundHoles) {
            var list = pf.FindPath(ptA, ptB, out bool isClear, out atom1.SafeTraverseHeight);
            if (!isClear) {
               if (list==null) {
                  atom1.LowZTravelAfter = false;
               }
               else {
                  // Include the added point into the list if neccessary.
                  if (addedPointIsOnBorder) {
                     // The moved start point is added first, so the waypoints begin from it.
                     list.Insert(0,ptA);
                  }
                  // A penalty of 9999 or more means any route found is accepted.
                  if (mMaxPenalty<9999) {
                     // A detour is accepted only if it is at least 0.1 shorter than the straight
                     // distance plus the penalty; otherwise the head goes up.
                     double allowed = ptA.DistTo(ptB) + mMaxPenalty;
                     double traverse = ptA.DistTo(list.First()) + ptB.DistTo(list.Last());
                     list.ForEachPair((x,y) => traverse += x.DistTo(y));
                     if (traverse < allowed - 0.1) {
                        // Solution found within the allowed travel penalty.
                        atom1.Waypoints = [.. list.Select(a => (Point2f)a)];
                     }
                     else {
                        atom1.LowZTravelAfter = false;
                     }
                  }
                  else {
                     atom1.Waypoints = [.. list.Select(a => (Point2f)a)];
                  }
                  
               }
            }
         }
         else {
            atom1.LowZTravelAfter = pf.IsClear(ptA, ptB, out atom1.SafeTraverseHeight);
         }

         if (headUp)
            atom1.LowZTravelAfter = false;

         // Low travel longer than the head-down limit, measured as a straight line, is refused.
         if (atom1.LowZTravelAfter && mMaxHeadDownTravel < float.MaxValue && ptA.DistTo(ptB) > mMaxHeadDownTravel + 1e-6) {
            atom1.LowZTravelAfter = false;
         }

         // Check if the ping-pong head needs to be kept off for this travel.
         if (!hasEOSE && !atom1.LowZTravelAfter) {
            // Ping-pong off is checked only for head-up moves that do not end on the sheet edge.
            atom1.PingPongOff = (Experimental.AllowPingPongOff || BA.Testing) && PingPongOff(ptA, ptB, pf, atom1);
         }
      }
   }

   private void ComputeMaxHeadDownTravel() {
      // Only apply these checks for regular cutting.
      if (mCutConfig.Machine.Cut != null && !SuppressMaxHeadDownTravelCheck) {
         // This is a normal cut op. The head is up at all times except when we need to get to another spot.
         mMaxHeadDownTravel = mCutConfig.SettingsLaserSeq.MaxHeadDownTraverseDist;
         if (mCutConfig.Machine.IsValdanoLaser) {
            // Valdano machines have two limits. One is on z travel amount (it has to initialize the head position)
            // and the other one is on the resulting travel distance. The travel distance is a function of the nozzle
            // distance. We'll take the minimum nozzle distance used in this program.
            double nozDist = mCutConfig.LaserPage.GetCCs(ECut.Cut).Select(a => a.NozzleDistance).Where(a => a.Between(0.1,5)).MinOrDefault() * 3;
            if (nozDist==0) { 
               nozDist = 1.5f; 
            }

            // The polynomial is not perfect, so take the lowest number.
            mMaxHeadDownTravel = Math.Min(mMaxHeadDownTravel, (float)(83.408 * Math.Pow(nozDist,4) - 535.93 * Math.Pow(nozDist,3) + 1250 * nozDist * nozDist - 996.5 * nozDist + 267.7));
         }
         else {
            mMaxHeadDownTravel = Math.Min(mMaxHeadDownTravel, mCutConfig.Machine.Cut.MaxHeadDownTraverse);
         }
      }
   }

   private bool PingPongOff(Point2 ptA, Point2 ptB, PathFinder pf, CutAtom atom) {
      if (mPingPongDangerZone <= 0) {
         return false;
      }

      double dist = ptA.DistTo(ptB);
      // Moves shorter than the danger zone never turn ping-pong off.
      if (dist < mPingPongDangerZone+1e-6) {
         return false;
      }
      
      // Only the danger-zone length of the move is checked, once at the start and once at the end.
      Vector2 dir = (ptB-ptA) * (mPingPongDangerZone / dist),
              ent2End = ptA - atom.End;
      for (int i=0; i<2; i++) {
         Point2 pt1 = i==0 ? ptA : ptB, 
                pt2 = i==0 ? ptA+dir : ptB-dir;
         foreach (var path in pf.GetFeaturesOnRoute(pt1,pt2)) {
            // At the start, the part just cut is ignored unless the move heads back toward it.
            if (i==1 || path.Entity != atom.Entity || ent2End.IsZero || dir.Opposing(ent2End)) {
               if (IsPingPongHazard(path.Entity) && !pf.IsClear(pt1, pt2, path.Pline)) {
                  return true;
               }
            }
         }
      }
      
      return false;
   }

   private bool IsPingPongHazard(CutEntity ent) {
      if (ent.FreedomState == CutEntity.EFreedomStates.Tipping) {
         return true;
      }

      // Thin sheet under 1.6 counts jointed parts with fewer than two wirejoints as a hazard as
      // well.
      if (mCutConfig.Thickness < 1.6 && ent.FreedomState == CutEntity.EFreedomStates.Jointed && ent.WirejointCount < 2) {
         return true;
      }

      return false;
   }

}
