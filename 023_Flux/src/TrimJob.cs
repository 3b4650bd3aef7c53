namespace Flux
{
    /// <summary>
    /// Represents a collection of trim models regarding a single part. 
    /// </summary>
    public sealed class TrimJob
    {
        #region Public Methods

        public TrimJob(Part owner) { Owner = owner; }

        public void AddTrimModel(TrimModel trimModel)
        {
            (mTrimModels ??= new List<TrimModel>()).Add(trimModel);
        }
        #endregion

        #region Private Fields

        private          object _agentState;
        private List<TrimModel> mTrimModels;
        #endregion

        #region Public Properties

        public Part Owner { get; private set; }

        /// <summary>
        /// Should be used by the laser agent to store its own job state.
        /// (Some agents may require keeping track of the processed part indices
        /// for example).
        /// </summary>
        public object AgentState
        {
            get => _agentState;
            set => _agentState = value;
        }
        /// <summary>
        /// Reads the model list, which throws if no model was ever added.
        /// </summary>
        public bool IsValid => mTrimModels.All(a => a.IsValid);

        public IEnumerable<TrimModel> TrimModels    => mTrimModels;
        /// <summary>
        /// Flattens the outlines of all trim models, in the order the models were added.
        /// </summary>
        internal IEnumerable<BodyOutline> TrimOutlines => mTrimModels.SelectMany(a => a.TrimOutlines);

        #endregion
    }
}
