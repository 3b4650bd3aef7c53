/*
 * Wraps a Layout in a new NestJob, built from the layout with the given pattern flag and optional
 * quantity predicate, and records each part's NestID first. Dispose writes the recorded IDs back
 * and calls ForgetLayout on every pattern of the job, so the wrapper belongs in a using block
 * around work with Job. CopyPartProperties carries the nesting settings of another job's parts
 * over to this job's matching parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    internal class NewLayJob : IDisposable
    {
        //=========================================================================================
        public readonly Layout Lay;
        public readonly NestJob Job;
        //=========================================================================================
        private readonly List<(Part part, int id)> mPartIDs;
        //=========================================================================================
        public NewLayJob(Layout lay, bool createPattern, Func<NestPart, int> setPartQtyPredicate = null)
        {
            // The IDs are captured before the NestJob is built, so Dispose restores the values the
            // parts held on entry.
            mPartIDs = lay.PartsOnLayout.Select(a => (a, a.Info.NestID)).ToList();
            Job = new NestJob(lay, createPattern, true, setPartQtyPredicate);
        }
        //=========================================================================================
        public void CopyPartProperties(NestJob other)
        {
            var dictOther = other.Parts.ToDictionary(a => a.Part);

            foreach (var np in Job.Parts)
            {
                // Parts are matched by Part reference; parts not found in other keep their own
                // settings. ToDictionary throws if other lists the same Part twice.
                if (dictOther.TryGetValue(np.Part, out var npOther))
                {
                    np.Rotate = npOther.Rotate;
                    np.Commonline = npOther.Commonline;
                    np.Grain = npOther.Grain;
                    np.Group = npOther.Group;
                    np.Priority = npOther.Priority;
                }
            }
        }
        //=========================================================================================
        public void Dispose()
        {
            foreach (var (part, id) in mPartIDs)
                part.Info.NestID = id;

            foreach (var pattern in Job.Patterns)
                pattern.ForgetLayout();
        }
        //=========================================================================================
    }
}
