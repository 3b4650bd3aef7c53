namespace Dradetor.Nesting
{
    public static class NestPacking
    {
        /// <summary>
        /// The state a nest's packing earns: above the auto-release cutoff it is the best outcome,
        /// otherwise it is only partially packed (compared as the release check does).
        /// </summary>
        public static (S State, E Error) GetStateByPacking(this Nest nest, JobWorkflowSettings set)
            => nest.Packing > set.AutoReleasePackingCutoff ? (S.BestOutcomeFound, E.OK) : (S.PartiallyPackedV, E.OK);
    }
}
