/*
 * Describes a job document with a counter-assigned number, customer fields and a list of items,
 * plus helpers that look up one item's rotation, order number or customer. A placeholder job
 * numbered -1 is found or created on demand, and its ID is cached for the life of the process.
 */
namespace Dradetor
{
    //-------------------------------------------------------------------------------------------------
    /// <summary>
    /// job
    /// </summary>
    [Internal.Table(EProfile.Job)]
    public class Job : Document
    {
        [Nom(Str.JobID)]
        [Internal.Column(ECol.SetOnCreate | ECol.Counter)]
        public int JobNumber = 1;

        [Nom(Str.JobRef)]
        [Internal.Column(ECol.Name, MaxLen = 64)]
        public string JobRef = "";

        [Nom(Str.Customer)]
        [Internal.Column(ECol.Name, MaxLen = 64), Customer]
        public string Customer = "";

        [Factory]
        public string Factory;

        [AuDefault((int)0)]
        public int Bucket;

        public List<JobItem> Items = [];

        [Internal.Column(ECol.Skip, MaxLen = 256)]
        public string JobComments = "";

        [Internal.Column(ECol.Skip)]
        public string SrcFile = "";

        public Job() { }

        /// <summary>
        /// Each read of this property calls GetLyts, and so runs the layouts query again; the state
        /// half of each pair is dropped.
        /// </summary>
        public IEnumerable<Id> Lyts => GetLyts().Select(x => x.Item1);

        public IEnumerable<(Id, S)> GetLyts()
            => DB.Query(Queries.Get("LayoutsInJob"), ID).ToBags()
                 .Select(x => (x.GetID("ItemID"), x.Get<S>("StateID")));

        public override string ToString() => base.ToString();
        /// <summary>
        /// Each of these three returns the value from the first item whose ID matches, or -1 or an
        /// empty string when no item does.
        /// </summary>
        internal int GetItemRotation(Id jobItem) => Items.FirstOrDefault(x => x.ID == jobItem)?.GetRotation() ?? -1;
        internal string GetPartOrder(Id jobItem) => Items.FirstOrDefault(x => x.ID == jobItem)?.PONumber ?? "";
        internal string GetCustomer(Id jobItem) => Items.FirstOrDefault(x => x.ID == jobItem)?.Customer ?? "";

        /// <summary>
        /// Checkout is refused only while the job is in TearDown; every other case returns true
        /// without asking the base class.
        /// </summary>
        public override bool CanApplyTransition(TArgs args)
        {
            switch (args.TId)
            {
                case T.Checkout:
                    if (StateID == S.TearDown)
                        return false;
                    else return true;

                default: return true;
            }
        }


        #region ORDER.job stuff
        /// <summary>
        /// The cached ID is reused once it is positive. Otherwise the job numbered -1 is looked up,
        /// and when the query yields 0 an archived ORDER.job is saved under the root folder and the
        /// ID it carries after the save is taken.
        /// </summary>
        public static Id OrderID
        {
            get
            {
                if ((int)mOrderID > 0)
                    return mOrderID;

                var id = DB.Query<Id>("SELECT ID FROM Jobs WHERE JobNumber={0}", -1);
                if ((int)id == 0)
                {
                    var job = new Job { FolderID = DB.Root.ID, StateID = S.Archived, JobNumber = -1, JobRef = "__ORDER__", Name = "ORDER.job" };
                    DB.Save(job);
                    id = job.ID;
                }
                mOrderID = id;
                return mOrderID;
            }
        }
        private static Id mOrderID;

        #endregion
    }
}
