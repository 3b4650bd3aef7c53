using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Flux
{
	#region Curvature Relaxation

	internal static class PlanarFanSeqCurvature
	{
        #region
        /// <summary>
        /// Walks the core intents in order and replaces each run that starts a coplanar sequence
        /// with its curvature-minimized version. A run is matched only by its first intent,
        /// compared by reference, so a run whose head is not at the current index is passed through
        /// unchanged.
        /// </summary>
        public static IEnumerable<FanCmdIntentBase> PlanarCurvatureResolved(
            IReadOnlyList<FanCmdIntentBase> coreCmdIntents,
            IReadOnlyList<CoplanarFanCmdIntentSeq> coplanarSeqs,
            double attitudeTilt)
        {
            for (int i = 0; i < coreCmdIntents.Count; i++)
            {
                var intent = coreCmdIntents[i];
                var coplanar = coplanarSeqs.FirstOrDefault(a =>
                    (a.GetRangedCmdIntents(coreCmdIntents).First() == intent));

                if (coplanar != null)
                {
                    var coplanarFans = coplanar.GetRangedCmdIntents(coreCmdIntents).
                        ToList();

                    foreach (var a in CurvatureMinimized(coplanar, coplanarFans, attitudeTilt))
                    {
                        yield return a;
                    }

                    // Skips the rest of the run that was just emitted. The loop's own increment
                    // covers the head, so a run of 4 advances i by 3 here and by 1 more in the
                    // loop.
                    i += (coplanarFans.Count - 1);
                    continue;
                }

                yield return intent;
            }
        }

        /// <summary>
        /// Splits the sequence at each PWL. Each maximal run of lines and arcs is smoothed as a
        /// group, and each PWL is yielded as is, so output order matches input order.
        /// </summary>
        public static IEnumerable<FanCmdIntentBase> CurvatureMinimized(
            CoplanarFanCmdIntentSeq coplanar,
            IEnumerable<FanCmdIntentBase> coplanarFans, double attitudeTiltLimit)
        {
            var linesAndArcs = new List<FanCmdIntentBase>();
            var fans = coplanarFans.ToList();

            for (int i = 0; i < fans.Count; i++)
            {
                var fan = fans[i];

                if (fan is FanPwlCmdIntent)
                {
                    if (linesAndArcs.Any())
                    {
                        foreach (var a in CurvatureMinimizedGeneric(linesAndArcs, attitudeTiltLimit))
                        {
                            yield return a;
                        }

                        // The run must be cleared only after it is fully enumerated. Clearing it
                        // earlier would hand a mutated list to the lazy iterator.
                        linesAndArcs.Clear();
                    }

                    yield return fan;
                    continue;
                }

                linesAndArcs.Add(fan);
            }

            if (linesAndArcs.Any())
            {
                foreach (var a in CurvatureMinimizedGeneric(linesAndArcs,attitudeTiltLimit))
                {
                    yield return a;
                }
            }
        }

        /// <summary>
        /// Produces one peg attitude per junction, so n fans give n-1 pegs. Each fan's start and/or
        /// end attitude is then replaced with the pegs on either side of it. A single fan has no
        /// junction and is returned untouched.
        /// </summary>
        private static IEnumerable<FanCmdIntentBase> CurvatureMinimizedGeneric(
            IReadOnlyList<FanCmdIntentBase> planarFans, double attitudeTilt)
        {
            Debug.Assert(
                planarFans.None(a => a is FanPwlCmdIntent), 
                "Not expecting pwls");

            if (planarFans.Count == 1)
            {
                yield return planarFans.First();
                yield break;
            }

            var pegAttitudes = new List<Vector3>();

            //Compute all of the peg-poses
            planarFans.ForEachPair((a, b) =>
            {
                //Handle Line vs. Arc and Arc vs. Line junctions
                if (a.GetType() != b.GetType())
                {
                    // At a line/arc junction only the arc's attitude span is used. The peg sits at
                    // the arc's start when the line comes first, and at its end when the arc comes
                    // first.
                    FanCmdIntentBase arc = (a is FanLineCmdIntent) ? b : a;
                    bool line = a is FanLineCmdIntent;

                    var start = arc.GetLieStance(0).Attitude;
                    var end = arc.GetLieStance(1).Attitude;
                    var tilt = attitudeTilt;

                    var span = start.AngleTo(end);

                    // Clamps the tilt to half the arc's span, so the peg never rotates past the
                    // arc's midpoint. For example, a span of 0.1 rad with a tilt of 0.08 gives a
                    // tilt of 0.05.
                    if (span < (attitudeTilt * 2))
                    {
                        tilt = span / 2;
                    }

                    //Just adjust the single peg-a
                    var peg = AdjustArcPeg(start, end, tilt, line);
                    pegAttitudes.Add(peg);
                    return;
                }

                //Arc vs. Arc junction
                var aEnd = a.GetLieStance(1).Attitude;

                //Check fan normalization
                Debug.Assert(
                    aEnd.EQ(b.GetLieStance(0).Attitude), 
                    "End-attitude mismatch - fan normalization fail");

                //Add to the collection as is - no adjustment necessary since 
                //all arc/arc junctions are inherently smooth
                pegAttitudes.Add(a.GetLieStance(1).Attitude);
            });

            // A mismatch here means ForEachPair did not visit exactly the adjacent pairs. That
            // would break the idx-1 / idx peg indexing below.
            Debug.Assert(
                pegAttitudes.Count == (planarFans.Count - 1),
                "Peg 'n span mismatch");

            //Generate adjusted stance trajectories by swapping out the normalized with these
            for (int idx = 0; idx < planarFans.Count; idx++)
            {
                var fan = planarFans[idx];

                if (idx == 0)
                {
                    //Only the end needs to be updated on the head piece
                    yield return fan.EndAttitudeUpdated(pegAttitudes.First());
                }
                else if (idx == (planarFans.Count - 1))
                {
                    //Single start attitude update for arc-peg
                    yield return fan.StartAttitudeUpdated(pegAttitudes.Last());
                }
                else
                {
                    //Both start and end updated since each is worked on independently
                    var start = pegAttitudes[idx - 1];
                    // Peg idx-1 is the junction before this fan and peg idx is the junction after
                    // it.
                    var end = pegAttitudes[idx];
                    yield return fan.StartAttitudeUpdated(start).EndAttitudeUpdated(end);
                }
            }
        }

        /// <summary>
        /// Rotates one end of the arc's attitude toward the other about their cross product, so the
        /// result stays in the plane they span. A head peg moves the start forward by +tilt, and a
        /// tail peg moves the end back by -tilt.
        /// </summary>
        private static Vector3 AdjustArcPeg(Vector3 arcStart, Vector3 arcEnd, double attitudeTilt, bool headPeg)
        {
            //Compute rotation-axis-within-span for the given peg
            var tiltAxis = arcStart * arcEnd;

            //NOTE: The sign of rotation depends on the direction we are rotating toward.
            if (headPeg)
            {
                //Compute the rotation matrix using the 'tilt' delta - angle depends on 
                //peg location - positive angle for head - head toward tail-peg-ward
                var rotMat = Matrix3.Rotation(tiltAxis, attitudeTilt);
                //NOTE: returning the pre-multiply result since we are moving the vector inside the span.
                return (arcStart * rotMat);
            }

            // Uses the negative angle so the end attitude rotates back into the span toward the
            // start.
            var stepMatNeg = Matrix3.Rotation(tiltAxis, -attitudeTilt);
            return (arcEnd * stepMatNeg);
        }

        /// <summary>
        /// Groups consecutive non-PWL intents into offset ranges, with each PWL acting as a
        /// separator. Empty groups are never yielded, so leading, trailing or adjacent PWLs produce
        /// nothing.
        /// </summary>
        private static IEnumerable<IEnumerable<FanCmdIntentBase>> SkipPwls(
            IReadOnlyList<FanCmdIntentBase> planarFans)
        {
            var chain = DRange.Empty;
            foreach (var item in planarFans)
            {
                //Only non-PWL ranges are added to the return-collection for normalization.
                if (item is FanPwlCmdIntent)
                {
                    if(chain.IsEmpty == false)
                    {
                        yield return FanCmdIntentBase.GetRangedIntents(planarFans, chain);
                        chain = DRange.Empty;
                    }
                    continue;
                }

                chain = chain.Unioned(item.Offsets);
            }

            if(chain.IsEmpty == false)
                yield return FanCmdIntentBase.GetRangedIntents(planarFans, chain);
        }

        /// <summary>
        /// Returns true for fewer than two fans. It fails on the first junction where the end
        /// tangent of one fan and the start tangent of the next differ by more than the threshold.
        /// </summary>
        private static bool CheckFansAreTangential(IReadOnlyList<FanCmdIntentBase> fans, double threshold)
        {
            for (int i = 1; i < fans.Count; i++)
            {
                var prev = fans[i - 1];
                var curr = fans[i];

                //Compare the tangent angles of adjacent fans for equality... 
                if (prev.GetPathTangent(1).AngleTo(curr.GetPathTangent(0)).IsZero(threshold) == false)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// PWL joints are not tested. Only junctions inside each line/arc group must be tangent.
        /// </summary>
        public static bool HasCoplanarTangentialPaths(IEnumerable<FanCmdIntentBase> coplanarFans, double threshold)
        {
            //Check that the whole path (mix of lines, arcs and PWLs) is tangent...
            FX.Out(EOut.Chatter, $"Coplanarity Curvature: {coplanarFans.Count()}");

            //Collect a set of lines and arcs, with all of the PWLs skipped, and
            //check that this subset is tangent.
            foreach (var linesArcs in SkipPwls(coplanarFans.ToList()))
            {
                FX.Out(EOut.Chatter, $"  Lines Arcs: {linesArcs.Count()}");

                if (CheckFansAreTangential(linesArcs.ToList(), threshold) == false)
                {
                    FX.Out(EOut.Chatter, "  Lines Arcs: FAIL");
                    return false;
                }
            }

            return true;
        }

        #endregion
        #endregion
    }
}
