
namespace Flux
{
    internal class ContinuumIssueRanger
    {
        public static IEnumerable<DRange> ComputeSwingIssueRangesTask(FanCmdSeqPostureIntr intr, StanceProximityProbe probe, CancellationToken cancel)
        {
            var continuum = new CmdSeqStanceAndPostureSampler(intr.Tech, intr);
            var sensor = new StanceContinuumProximitySensor(probe, continuum);
            var ranger = new ContinuumIssueRanger(sensor);
            return ranger.ComputeIssueZones(cancel);
        }

        public static IEnumerable<DRange> ComputeSwivelIssueRanges(OffsetWristCmdSeqBlockBase cmdSeq,
            PostureProximityProbe probe, CancellationToken cancel)
        {
            var sensor = new PostureContinuumProximitySensor(probe, new CmdSeqStanceAndPostureSampler(cmdSeq));
            var ranger = new ContinuumIssueRanger(sensor);
            return ranger.ComputeIssueZones(cancel);
        }

        public static IEnumerable<DRange> ComputeIssueZones(IContinuumIssueSensor continuum, CancellationToken cancel)
        {
            var ranger = new ContinuumIssueRanger(continuum);
            return ranger.ComputeIssueZones(cancel);
        }

        private readonly IContinuumIssueSensor mContinuum;

        private ContinuumIssueRanger(IContinuumIssueSensor continuum)
        {
            mContinuum = continuum;
        }

        private IEnumerable<DRange> ComputeIssueZones(CancellationToken cancel)
        {
            // Sample at regular intervals, as defined by Continuum
            var sampleCount = (int)((mContinuum.Length + mContinuum.SamplingStride + 1e-6) / mContinuum.SamplingStride);
            // Stride is shrunk so the samples divide Length evenly. For example, Length 10.5 with
            // stride 1 gives 11 samples at 10.5/11. The 1e-6 guards against rounding down at exact
            // multiples.
            var sampleStride = mContinuum.Length / sampleCount;

            var samples = new List<(double offset, bool hasIssue)>();
            for (int i = 0; i < sampleCount; ++i)
            {
                double offset = i * sampleStride;
                samples.Add((offset, mContinuum.HasIssue(offset)));
                if (i % 10 == 0)
                    cancel.ThrowIfCancellationRequested();
            }
            // Also add the end of the positional spectrum as the final sample.
            samples.Add((mContinuum.Length, mContinuum.HasIssue(mContinuum.Length)));

            // If no samples match the predicate, return empty
            var count = samples.Count(a => a.hasIssue);
            if (count == 0)
                yield break;

            // If all samples match the predicate, return all the stroke range once
            if (count == samples.Count)
            {
                yield return new DRange(0, mContinuum.Length);
                yield break;
            }

            var prevSample = samples.First();
            // NaN marks that no zone is open. A zone that is open at offset 0 starts at 0.
            var zoneStart = prevSample.hasIssue ? 0 : double.NaN;

            // Go through the samples, noting when the predicate value changes.
            // And when it does, bisect to find the issue zone boundary edge to sufficient accuracy
            for (int i = 1; i < samples.Count; ++i)
            {
                var currSample = samples[i];
                if (prevSample.hasIssue ^ currSample.hasIssue)
                {
                    var edge = FindIssueZoneTransition(prevSample, currSample, cancel);
                    if (prevSample.hasIssue)
                    {
                        Debug.Assert(!zoneStart.IsNaN(), nameof(ContinuumIssueRanger) + "." + nameof(ComputeIssueZones));
                        yield return new DRange(zoneStart, edge);
                        zoneStart = double.NaN;
                    }
                    else
                    {
                        // Zone starts in this split
                        Debug.Assert(zoneStart.IsNaN(), nameof(ContinuumIssueRanger) + "." + nameof(ComputeIssueZones) + " 2");
                        zoneStart = edge;
                    }
                }

                prevSample = currSample;
            }
            // A zone still open at the end runs through to Length.
            if (!zoneStart.IsNaN())
                yield return new DRange(zoneStart, mContinuum.Length);
        }

        private double FindIssueZoneTransition((double offset, bool hasIssue) a, (double offset, bool hasIssue) b,
            CancellationToken cancel)
        {
            Debug.Assert(a.hasIssue ^ b.hasIssue,
                nameof(ContinuumIssueRanger) + "." + nameof(FindIssueZoneTransition));
            // off0 is always the issue side and off1 the clear side, whichever order the samples
            // came in.
            var off0 = a.hasIssue ? a.offset : b.offset;
            var off1 = a.hasIssue ? b.offset : a.offset;

            // Bisect between the issue side and the clear side
            var d = (off1 - off0) / 2;
            var x = off0 + d;
            var x_last = off1;
            while (true)
            {
                // Returns the last clear offset tested, so the reported boundary lies on the clear
                // side within RangingTolerance.
                if (Math.Abs(d) < mContinuum.RangingTolerance)
                    return x_last;
                d /= 2;

                cancel.ThrowIfCancellationRequested();
                var hasIssue = mContinuum.HasIssue(x);
                if (hasIssue)
                    x += d;
                else
                {
                    // Note where we were when this first went to "good"
                    x_last = x;
                    x -= d;
                }
            }
        }
    }

    /// <summary>
    /// Provides coarse collision checking to the Continuum ranging system.
    /// Is constructed with some thing that determines our stance (i.e. where the workpiece is in relation to the trim ring and wrist),
    /// as well as something that can determine whether we have a collision (or proximity?) issue for a given posture.
     /// </summary>
    internal class StanceContinuumProximitySensor : IContinuumIssueSensor
    {
        public StanceContinuumProximitySensor(StanceProximityProbe proximityProbe, IWristStanceSampler continuum)
        {
            Continuum = continuum;
            ProximityProbe = proximityProbe;
        }

        public IWristStanceSampler Continuum { get; }
        public StanceProximityProbe ProximityProbe { get; }
        /// <summary>
        /// Probes once per unit of offset along the path, then bisects each transition to within
        /// 0.2.
        /// </summary>
        public double SamplingStride => 1;

        public double Length => Continuum.Length;
        public double RangingTolerance => 0.2;

        public bool HasIssue(double offset) => ProximityProbe.IsObstructed(Continuum.GetOffsetStance(offset));
    }

    internal class PostureContinuumProximitySensor : IContinuumIssueSensor
    {
        public PostureContinuumProximitySensor(PostureProximityProbe proximityProbe, IWristPostureSampler continuum)
        {
            ProximityProbe = proximityProbe;
            Continuum = continuum;
        }

        public PostureProximityProbe ProximityProbe { get; }
        public IWristPostureSampler Continuum { get; }
        public double SamplingStride => 1;

        public double Length => Continuum.Length;

        public double RangingTolerance => 0.2;

        public bool HasIssue(double offset) => ProximityProbe.IsObstructed(Continuum.GetOffsetPosture(offset));
    }
}
