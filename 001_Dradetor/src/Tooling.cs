/*
 * Defines the per-machine tooling record owned by a Part, with a cut variant and a bend variant
 * that each add their own measures. Its Status gates viewing and checkout. Part.SetState calls
 * Reset on each tooling it clears, and Reset zeroes Status before applying the given state and
 * error.
 */
namespace Dradetor
{
    #region has attributes
    [Internal.Table(EProfile.Tooling)]
    public abstract partial class Tooling : Bag, IWorkItem, IEntity, ISyncable
    {
        /// <summary>
        /// Uses the runtime type, so a new CutTooling gets the CutTooling table profile rather than
        /// the base one.
        /// </summary>
        public Tooling() => ProfileID = AuType.Get(this.GetType()).Table.Profile;
        #region interface
        private Id mID;
        [Internal.Column(ECol.ID)]
        public Id ID { get => mID; set { mID = value; } }
        private P mProfileID;
        [Profile]
        [Internal.Column(ECol.SetOnCreate)]
        public P ProfileID { get => mProfileID; set { mProfileID = value; } }
        [AuDefault((S)0)]
        private S mStateID;
        [Nom(Str.State)]
        public S StateID
        {
            get => mStateID;
            set { mStateID = value; }
        }
        [AuDefault((E)0)]
        private E mErrorCode;
        [Nom(Str.ErrorDescription)]
        public E ErrorCode
        {
            get => mErrorCode;
            set { mErrorCode = value; }
        }
        [Nom(Str.CheckedOut), Internal.Column(ECol.Required), AuDefault(false)]
        public bool CheckedOut { get => mCheckedOut; internal set => mCheckedOut = value; }
        private bool mCheckedOut;

        /// <summary>
        /// Delete is always refused. View needs a positive Status, and Checkout needs DB_Write
        /// permission as well as a positive Status; every other transition is allowed.
        /// </summary>
        public bool CanApplyTransition(TArgs args)
        {
            switch (args.TId)
            {
                case T.Delete:
                    return false;
                case T.View:
                    return Status > 0;
                case T.Checkout:
                    if (!Vault.CheckPermissions(EPermit.DB_Write))
                        return false;
                    return Status > 0;
            }
            return true;
        }
        /// <summary>
        /// Status is zeroed first, so a tooling reset this way can't be viewed or checked out until
        /// Status becomes positive again.
        /// </summary>
        internal virtual void Reset(S s, E e)
        {
            Status = 0;
            SetState(s, e);
        }

        public void SetFlag(EFlag flags, bool value)
        { }
        #endregion

        /// <summary>
        /// The owning part; the Owner relation ties each tooling to one Part.
        /// </summary>
        [Internal.Column(ECol.FK, Link = typeof(Part), LinkType = ERelation.Owner)]
        public Id PartID { get => mPartID; set { mPartID = value; } }
        Id mPartID;

        [Nom(Str.Machine), Machine]
        public int MachineID;

        public St Status
        {
            get => mStatus;
            set { mStatus = value; }
        }

        [DStamp]
        public short LastUsed
        {
            get => mLastUsed;
            set { mLastUsed = value; }
        }

        [Nom(Str.ToolingUserEdited), Internal.Column(ECol.Required), AuDefault(false)]
        public bool UserEdited
        {
            get => mUserEdited;
            set { mUserEdited = value; }
        }

        [Nom(Str.Author), Internal.Column(ECol.Required, MaxLen = 48)]
        public string AuthorName = "";

        [Internal.Column(ECol.RowVersion)]
        public ulong RV { get => mRV; set => mRV = value; }
        ulong mRV;
        [Internal.Column(ECol.UID | ECol.SetOnCreate)]
        public Guid UID { get => mUID; set => mUID = value; }
        Guid mUID;
        #region backing fields
        St mStatus;
        short mLastUsed;
        bool mUserEdited;
        #region clientside only
        /// <summary>
        /// Kept on the object but flagged ECol.Skip for its column, like OrgStatus below.
        /// </summary>
        [AuDefault((int)0), Internal.Column(ECol.Skip)]
        public int ProgNo
        {
            get => mProgNo;
            set => mProgNo = value;
        }
        int mProgNo;
        #endregion
        #endregion
        [Internal.Column(ECol.Skip)]
        public string OrgStatus;
        [Nom(Str.ToolingModified), TStamp]
        public int TSModified = 0;
    }

    [Internal.Table(EProfile.BendTooling)]
    public class BendTooling : Tooling
    {
        public int Ops, Setups;
        /// <summary>
        /// Part.MergeTooling deletes the part's BendMounts rows for the machine before replacing a
        /// bend tooling that has any mounts.
        /// </summary>
        public BendMount[] Mounts;
        [Skip]
        public string OpStates;
        /// <summary>
        /// Nullable and flagged ECol.Skip, unlike the non-null sizes on Part.
        /// </summary>
        [Nom(Str.FlatSize), FlatSize, Internal.Column(ECol.Skip)]
        public Size2? Size2D;
        [Nom(Str.ModelSize), ModelSize, Internal.Column(ECol.Skip)]
        public Size3? Size3D;
    }

    [Internal.Table(EProfile.CutTooling)]
    public class CutTooling : Tooling
    {
        [Nom(Str.EstimatedTime), Duration]
        public float EstimatedTime;
        public int WJInner, WJOuter;
        [Nom(Str.PunchHits)]
        public int HitCount;
        [Nom(Str.CutLength), Length]
        public float CutLength;
        /// <summary>
        /// Part.MergeTooling deletes the part's UsedTools rows for the machine before replacing a
        /// cut tooling that has any used tools.
        /// </summary>
        public UsedTool[] UsedTools;
        [Internal.Column(ECol.Skip)]
        public string CAMProp;
        [Internal.Column(ECol.Skip)]
        public string Turret;
        [Nom(Str.LTTPage)]
        public string LTTPage;
        public int PierceCount;
    }
    #endregion
}
