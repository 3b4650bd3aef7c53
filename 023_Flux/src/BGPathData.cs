using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    /// <summary>
    /// Class to represent computation data when going from one position
    /// to another during back gauging.
    /// BG positions are categorized into 3 zones:
    /// - Cold zone, which lies beyond the cold edge
    /// - Warm zone, which lies between the warm edge and the cold edge
    /// - Hot zone, which is dangerous
    /// We concentrate only on the transitions between zones.
    /// </summary>
    public readonly struct BGPathData
    {

        /// <summary>
        /// Represents a transition when going from one position to another,
        /// in term of warm, cold, hot
        /// </summary>
        internal enum ETransition
        {
            NoMovement = 0,
            ColdToCold,
            ColdToWarm,
            ColdToHot,
            WarmToCold,
            WarmToWarm,
            WarmToHot,
            HotToCold,
            HotToWarm,
            HotToHot,
            SafeColdToHot,
            SafeWarmToHot,
            SafeHotToCold,
            SafeHotToWarm,
            SafeHotToHot
        }

        private readonly double mWarmEdge;
        private readonly double mColdEdge;

        private readonly double mSafetyZPos;

        /// <summary>
        /// The small distance on Z axis
        /// </summary>
        private readonly double mSmallRDelta;

        /// <summary>
        /// For 4 axis BG, we can setup forceY and forceZ so that Y and Z axis
        /// do not move even when receiving command of going to some positions
        /// </summary>
        private readonly bool mLockedY;
        private readonly bool mLockedZ;

        /// <summary>
        /// The small distance allowed to move on X. This is to wipe out travelling positions 
        /// that can drastically decrease cycle time
        /// </summary>
        public const double SmallXDelta = 50;

        /// <summary>
        /// Constructor. The values passed to the constructor can be extracted from BendMachine
        /// </summary>
        ///
        /// <param name="safetyY">Safety Y axis position</param>
        ///
        /// <param name="smallRDelta">Small Z distance</param>
        public BGPathData(double safetyY, double safetySpeedY, double safetyZPos, double smallRDelta, BendMachine.EBGSystem bgSystem = BendMachine.EBGSystem.T4Axis)
        {
            var safety = safetyY;
            // The cold edge is never below the warm edge, so the zones stay ordered as hot <= warm
            // edge < warm <= cold edge < cold.
            var coldEdge = Math.Max(safetySpeedY, safetyY);

            mWarmEdge = safety;
            mColdEdge = coldEdge;

            var smallDelta = smallRDelta;
            var safetyZ = safetyZPos;

            mSafetyZPos = safetyZ;
            mSmallRDelta = smallDelta;

            // Only a 6 axis system leaves Y and Z free; every other system counts as 4 axis with
            // both locked.
            var t = bgSystem == BendMachine.EBGSystem.T6Axis ? (false, false) : (true, true);
            (mLockedY, mLockedZ) = t;

        }

        public bool IsValid
        {
            get
            {
                // Any zero or negative edge or safe Z height makes the data unusable for planning.
                return mSafetyZPos > 0 && mColdEdge > 0 && mWarmEdge > 0;
            }
        }

        /// <summary>
        /// Check if the computation is 4 axis
        /// </summary>
        internal bool Is4Axis => mLockedY && mLockedZ;

        /// <summary>
        /// Compute the backgauging positions, used to validate in simulator
        /// </summary>
        /// <param name="from">The current positions</param>
        /// <param name="to">The target positions</param>
        /// <returns>The generator of computing values.</returns>
        public IEnumerable<Point3[]> GetPath(Point3[] from, Point3[] to)
        {
            // Each yielded step becomes the start of the next loop pass, so each step works from
            // the previous result and not from the original from.
            Point3[] lastPos = from;

            // The loop only ends when a step lands on to or a final move yields to directly, so
            // each branch has to make progress or it never ends.
            while (true)
            {
                // Check if the target is currently reached
                if (lastPos.EQ(to)) break; // from and to are the same, no need to backgauging

                // Zone transition
                var transition = ComputeTransition(lastPos, to);

                // Happy case 1 - two rulers are both in safe zone
                if ( IsZMovementLarge(lastPos, to))
                {
                    // A large Z change with no ruler touching the hot zone lets Z move first on
                    // its own, keeping X and Y.
                    if (transition.All((a) => !IsHotInvolved(a)))
                    { // All do not go to hot, can go directly
                        var tmp = lastPos.Select((a, i) => a.WithZ(to[i].Z)).ToArray();
                        lastPos = tmp;
                        yield return tmp;
                        continue;
                    }
                }

                // Happy case 2 - all moving only in cold zone, can move all concurrently

                if (transition.All(a => a == ETransition.ColdToCold))
                {
                    // Every ruler stays beyond the cold edge, so the whole target is reached in a
                    // single step.
                    yield return [.. to];
                    break;
                }

                if (IsTargetXReached(lastPos, to) && IsTargetYReached(lastPos, to))
                {
                    yield return [.. to];
                    break;
                }

                // Tricky case - somewhere between cold to warm, warm to hot, hot to warm
                if (transition.Any(IsHotInvolved) && !transition.Any(IsUnSafeHotInvolved))
                {
                    // Do not care about the position moment, just need to represent to and from two stations through Y axis value
                    if (IsTargetXReached(lastPos, to)) // They reach the same X so we can move all three stations concurrently
                    {
                        // Move Y to cold edge
                        yield return lastPos = MoveYToColdEdge(lastPos, transition, mColdEdge);
                        // Once X is in place, Y moves stop at the cold edge before crossing it,
                        // which takes at least one more pass for rulers that cross.
                        continue;
                    }

                    var tmpPos = Move4AxisXMixedY(lastPos, transition, mColdEdge, mLockedY);
                    // An unchanged result is not yielded so no duplicate step comes out.
                    if (!tmpPos.EQ(lastPos))
                        yield return lastPos = tmpPos;

                    // Move X progressive to new positions, Z is already raised so it's safe
                    transition = ComputeTransition(lastPos, to);
                    // After the mixed move the transitions are computed again from the new
                    // position; if X is already reached the next pass handles Y.
                    if (IsTargetXReached(lastPos, to))
                    {
                        continue;
                    }

                    yield return lastPos = MoveXProgressive(lastPos, transition);

                    continue;
                }

                // All in cold or warm, some more moves
                // Check if any will lift Z
                if (transition.Any(IsUnSafeHotInvolved))
                {
                    // Raise
                    var tmpPos = new Point3[lastPos.Length];
                    for (int i = 0; i < lastPos.Length; i++)
                    {
                        // On a 4 axis system every ruler is raised together, since Z cannot be
                        // left behind on one of them.
                        if (IsHotInvolved(transition[i]) || mLockedZ)
                        {
                            tmpPos[i] = lastPos[i].WithZ(mSafetyZPos);
                        }
                        else
                        {
                            tmpPos[i] = lastPos[i];
                        }
                    }

                    // After this step all hot-involved rulers are at the safe Z height, so the
                    // next pass sees Safe transitions and does not raise again.
                    yield return lastPos = tmpPos;
                    continue;
                }

                // Here no Z movement, move 4 axis mixed Y if warm -> cold, else move X,
                if (IsTargetXReached(lastPos, to))
                {
                    yield return lastPos = MoveYToColdEdge(lastPos, transition, mColdEdge);
                    continue;
                }

                var t = Move4AxisXMixedY(lastPos, transition, mColdEdge, mLockedY);
                if (!t.EQ(lastPos)) yield return lastPos = t;

                {
                    transition = ComputeTransition(lastPos, to);
                    if (IsTargetXReached(lastPos, to))
                    {
                        continue;
                    }
                }

                // X moves last here, after Y has reached the cold edge or its target.
                yield return lastPos = MoveXProgressive(lastPos, transition);
            }

            // Move the rulers in warm or hot zone onto the cold edge when they cross it
            Point3[] MoveYToColdEdge(Point3[] prevPos, ETransition[] trans, double coldEdge)
            {
                var result = new Point3[prevPos.Length];
                for (int i = 0; i < prevPos.Length; i++)
                {
                    // A ruler in the warm or hot zone whose Y path crosses the cold edge stops
                    // there first; for example from Y 20 to Y 300 with a cold edge at 100 the step
                    // ends at Y 100.
                    if ((IsWarmInvolved(trans[i]) || IsHotInvolved(trans[i]))
                        && !prevPos[i].Y.EQ(coldEdge)
                        && new DRange(prevPos[i].Y, to[i].Y).Contains(coldEdge))
                    {
                        result[i] = prevPos[i].WithY(coldEdge);
                        continue;
                    }

                    // Hot-involved rulers take only the target Y and keep their current Z; the
                    // other rulers go straight to the target.
                    result[i] = IsHotInvolved(trans[i]) ? lastPos[i].WithY(to[i].Y) : to[i];
                }

                return result;
            }

            // Move Y (to the cold edge where needed) and X together when it is allowed
            Point3[] Move4AxisXMixedY(Point3[] prevPos, ETransition[] trans, double coldEdge, bool lockedY)
            {
                var result = new Point3[prevPos.Length];
                bool isXSmall = IsXMovementSmall(prevPos, to);
                bool canMoveX = true;
                bool noneFromHot = trans.None(FromHot);
                for (int i = 0; i < prevPos.Length; i++)
                {
                    // X may move only when every ruler that must change X starts in the cold zone,
                    // or when all X changes are small and no ruler starts in the hot zone.
                    if (!prevPos[i].X.EQ(to[i].X) && !FromCold(trans[i]) && !(isXSmall && noneFromHot))
                        canMoveX = false;
                }

                for (int i = 0; i < prevPos.Length; i++)
                {
                    if (IsWarmInvolved(trans[i]) || IsHotInvolved(trans[i]))
                    {
                        // With a large X move the Y position is always clamped to the cold edge;
                        // with a small one, or a 6 axis ruler already at its X, it is clamped only
                        // when the Y path crosses the edge.
                        bool checkRange = isXSmall || prevPos[i].X.EQ(to[i].X) && !lockedY;
                        if (!checkRange || new DRange(prevPos[i].Y, to[i].Y).Contains(coldEdge))
                        {
                            var pt = prevPos[i].WithY(coldEdge);
                            if (canMoveX) pt = pt.WithX(to[i].X);
                            if (FromCold(trans[i]) && !IsHotInvolved(trans[i])) pt = pt.WithZ(to[i].Z);
                            result[i] = pt;
                            continue;
                        }
                    }

                    // For small X moves a ruler outside the cold zone that would move toward the
                    // hot side keeps its Y for now.
                    if (isXSmall && to[i].Y < prevPos[i].Y && !FromCold(trans[i]))
                        result[i] = prevPos[i];
                    else
                        result[i] = prevPos[i].WithY(to[i].Y);

                    if (canMoveX) result[i] = result[i].WithX(to[i].X);
                    // Z is changed only for rulers that do not involve the hot zone, so raised
                    // rulers stay at the safe height.
                    if (!IsHotInvolved(trans[i])) result[i] = result[i].WithZ(to[i].Z);
                }

                return result;
            }

            // Move X to the target, and finish the moves that are safe to finish
            Point3[] MoveXProgressive(Point3[] prevPos, ETransition[] trans)
            {
                var result = new Point3[prevPos.Length];
                for (int i = 0; i < prevPos.Length; i++)
                {
                    result[i] = prevPos[i].WithX(to[i].X);
                    // Rulers ending in the cold zone finish completely; rulers ending in the warm
                    // zone also take their Z; hot-involved rulers move only X.
                    if (TowardsCold(trans[i]) && !IsHotInvolved(trans[i]))
                        result[i] = to[i];
                    else if (TowardsWarm(trans[i]) && !IsHotInvolved(trans[i]))
                        result[i] = result[i].WithZ(to[i].Z);
                }

                return result;
            }
        }

        /// <summary>
        /// Compute the transition zones for each of rulers
        /// </summary>
        ETransition[] ComputeTransition(Point3[] from, Point3[] to)
        {
            List<ETransition> result = new List<ETransition>();
            for (int i = 0;i< from.Length; i++)
            {
                var f = from[i];
                var t = to[i];

                // Same positions, no need to move
                if (f.EQ(t) && !mLockedY && !mLockedZ)
                {
                    result.Add(ETransition.NoMovement);
                    continue;
                }

                // A ruler already at the safety Z height gets the Safe version of its hot
                // transition, which skips the raise step.
                var isAtSafePlane = f.Z.EQ(mSafetyZPos);

                // The zone checks use strict greater than, so a Y exactly on an edge counts as the
                // zone below it.
                if (f.Y > mColdEdge)
                {
                    if (t.Y > mColdEdge)
                        result.Add(ETransition.ColdToCold);
                    else if (t.Y > mWarmEdge)
                        result.Add(ETransition.ColdToWarm);
                    else result.Add(isAtSafePlane ? ETransition.SafeColdToHot : ETransition.ColdToHot);
                } else if (f.Y > mWarmEdge)
                {
                    if (t.Y > mColdEdge) result.Add(ETransition.WarmToCold);
                    else if (t.Y > mWarmEdge) result.Add(ETransition.WarmToWarm);
                    else result.Add(isAtSafePlane ? ETransition.SafeWarmToHot : ETransition.WarmToHot);
                } else
                {
                    if (t.Y > mColdEdge) result.Add(isAtSafePlane ? ETransition.SafeHotToCold : ETransition.HotToCold);
                    else if (t.Y > mWarmEdge) result.Add(isAtSafePlane ? ETransition.SafeHotToWarm : ETransition.HotToWarm);
                    else result.Add(isAtSafePlane ? ETransition.SafeHotToHot : ETransition.HotToHot);
                }
            }

            return [.. result];
        }

        static bool FromCold(ETransition transition) => transition == ETransition.ColdToCold ||
            transition == ETransition.ColdToWarm || transition == ETransition.ColdToHot || transition == ETransition.SafeColdToHot;

        static bool FromHot(ETransition transition) => transition == ETransition.HotToCold ||
            transition == ETransition.HotToHot || transition == ETransition.HotToWarm || transition == ETransition.SafeHotToCold ||
            transition == ETransition.SafeHotToHot || transition == ETransition.SafeHotToWarm;

        static bool IsHotInvolved(ETransition transition) => transition == ETransition.ColdToHot ||
            transition == ETransition.HotToHot || transition == ETransition.HotToCold || transition == ETransition.WarmToHot || transition == ETransition.HotToWarm ||
            IsInSafeZone(transition);

        /// <summary>
        /// Safe transitions also count as hot, so they still go through the hot branch of GetPath.
        /// </summary>
        static bool IsInSafeZone(ETransition transition) => transition == ETransition.SafeColdToHot || transition == ETransition.SafeHotToCold ||
            transition == ETransition.SafeHotToHot || transition == ETransition.SafeHotToWarm || transition == ETransition.SafeWarmToHot;

        /// <summary>
        /// Check if X dimensions are reached
        /// </summary>
        /// <param name="position">Current position</param>
        /// <param name="target">Target position</param>
        /// <returns>True if reached, False if not</returns>
        static bool IsTargetXReached(Point3[] position, Point3[] target)
        {
            for (int i = 0; i < position.Length; i++)
            {
                if (!position[i].X.EQ(target[i].X)) return false;
            }

            return true;
        }

        static bool IsTargetYReached(Point3[] position, Point3[] target)
        {
            for (int i = 0; i < position.Length; i++)
            {
                if (!position[i].Y.EQ(target[i].Y)) return false;
            }

            return true;
        }

        static bool IsUnSafeHotInvolved(ETransition transition) => IsHotInvolved(transition) && !IsInSafeZone(transition);

        static bool IsWarmInvolved(ETransition transition)
        {
            return transition == ETransition.ColdToWarm || transition == ETransition.WarmToCold
                || transition == ETransition.WarmToWarm || transition == ETransition.WarmToHot
                || transition == ETransition.HotToWarm || transition == ETransition.SafeWarmToHot ||
                transition == ETransition.SafeHotToWarm;
        }


        /// <summary>
        /// Check if X changes is small enough to be ignored and move down to cold zone directly
        /// </summary>
        /// <param name="position">Current X positions</param>
        /// <param name="target">Target X positions</param>
        /// <returns>True if all difference is small enough</returns>
        static bool IsXMovementSmall(Point3[] position, Point3[] target)
        {
            for (int i = 0; i < position.Length; i++)
            {
                // Each ruler may differ by up to SmallXDelta, 50, on X for the move to count as
                // small.
                if (!position[i].X.EQ(target[i].X, SmallXDelta)) return false;
            }

            return true;
        }


        static bool TowardsCold(ETransition transition) => transition == ETransition.ColdToCold || transition == ETransition.WarmToCold || transition == ETransition.HotToCold ||
            transition == ETransition.SafeHotToCold;

        static bool TowardsWarm(ETransition transition) => transition == ETransition.WarmToCold || transition == ETransition.WarmToWarm || transition == ETransition.HotToWarm ||
            transition == ETransition.SafeHotToWarm;

        /// <summary>
        /// Check if the Z movement is large enough 
        /// </summary>
        bool IsZMovementLarge(Point3[] position, Point3[] target)
        {
            for (int i = 0; i < position.Length; i++)
            {
                // A Z below zero, or a rise of more than mSmallRDelta on any ruler, counts as
                // large; a drop in Z never does.
                if (position[i].Z < 0 || target[i].Z - position[i].Z > mSmallRDelta) return true;
            }

            return false;
        }
    }
}
