/*
 * Walks an ordered sequence of cut atoms and adds to the Estimates table the traverse time and
 * length between them, then lets each atom's step add its own estimate. The first atom's traverse
 * starts at the origin and includes one Z change. Later traverses run from the previous atom's
 * end, through its waypoints if it has any, and add Z-change time unless the head stays low. With
 * independent gantries the running total restarts at each frame change, and the final total is the
 * largest per-frame total. Optional callbacks receive each atom with the total time before and
 * after it.
 */
using Flux.Hex;
using System;
using System.Data;
using System.Linq;

namespace Flux
{
    public class EstAccumulator
    {
        public readonly Leto Dyn;
        public readonly Estimates Est;
        public readonly CutMachine Machine;

        public EstAccumulator(CutMachine machine, Estimates est)
        {
            Machine = machine;
            Dyn = new Leto(machine);
            Est = est;
        }

        public void Do(CutAtom[] seq, Action<CutAtom, int> fnBefore, Action<CutAtom, int> fnAfter)
        {
            CutDef cutDef = Machine.Cut;
            int maxTime = 0;
            for (int i = 0, n = seq.Length; i < n; i++)
            {
                CutAtom atom = seq[i];
                var time0 = Est[EST.TotalTime];
                if (fnBefore != null)
                    fnBefore(atom, time0);
                if (i == 0)
                {
                    Est.AccumulateTime(EST.TraverseTime, Dyn.ComputeTraverseTime(Point2.Zero, atom.Start) 
                             + (cutDef is null ? 0f : cutDef.ZChangeTime));
                    // Lengths are stored as integer thousandths and truncated, so a distance of
                    // 2.5 adds 2500.
                    Est[EST.TraverseLength] += (int)(Point2.Zero.DistTo(atom.Start) * 1000);
				}
				else
                {
                    CutAtom prevAtom = seq[i - 1];
                    if (cutDef != null && cutDef.IndependentGantries && prevAtom.NFrame != atom.NFrame)
                    {
                        // maxTime keeps the largest total of the frames finished so far, and
                        // zeroing TotalTime starts timing the new frame from nothing.
                        maxTime = Math.Max(time0, maxTime);
                        Est[EST.TotalTime] = time0 = 0;
                    }
                    double time01 = 0.0;
                    if (prevAtom.Waypoints == null || prevAtom.Waypoints.Length == 0)
                    {
                        time01 = Dyn.ComputeTraverseTime(prevAtom.End, atom.Start, prevAtom.LowZTravelAfter);
                        Est[EST.TraverseLength] += (int)(prevAtom.End.DistTo(atom.Start) * 1000);
                    }
                    else
                    {

                        // The path runs from the previous end, through each waypoint, to the new
                        // start, and the length of each leg is added separately.
                        var pts = (new[] { prevAtom.End }).Concat(prevAtom.Waypoints.Select(x => (Point2)x)).Concat(new[] { atom.Start });
						time01 = Dyn.ComputeTraverseTime(pts, prevAtom.LowZTravelAfter);
                        pts.ForEachPair((pt1, pt2) =>
                        {
                            Est[EST.TraverseLength] += (int)(pt1.DistTo(pt2) * 1000);
						});
                    }

                    if (cutDef != null && !prevAtom.LowZTravelAfter)
                    {
                        // With ping-pong the Z changes overlap the traverse, so the longer of the
                        // two counts; otherwise they are added. For a traverse of 0.3 and a
                        // ZChangeTime of 0.2, this gives 0.4 with ping-pong and 0.7 without.
                        time01 = cutDef.SupportsPingPong && !atom.PingPongOff ? Math.Max (time01, cutDef.ZChangeTime * 2) : time01 + cutDef.ZChangeTime * 2;
                    }
					Est.AccumulateTime(EST.TraverseTime, time01);
                }
                // Atom is set before AccumulateEst so that the step can read the current atom
                // through this accumulator.
                Atom = seq[i];
                Atom.Step.AccumulateEst(this);
                if (fnAfter != null) fnAfter(atom, Est[EST.TotalTime]);
            }
            // The last frame's total has not yet been compared with maxTime, so the larger of the
            // two becomes the result.
            if (cutDef != null && cutDef.IndependentGantries && maxTime > 0) {
                Est[EST.TotalTime] = Math.Max(Est[EST.TotalTime], maxTime);
			}
        }

        public CutAtom Atom { get; private set; }

        public double CurrentGasPressure { get; private set; }

	}
}
