/*
 * Defines three stored records: a queue entry asking for extra work on an item, a retry record
 * naming an item and a target state, and a revision of a document with author, size and row
 * version. Queue entries are found by item, item type and kind and added through Append. SetState
 * moves them between states, updating the database before the in-memory fields, and Remove deletes
 * them by row ID.
 */
using P = Dradetor.P;

namespace Dradetor
{
    /// <summary>
    /// Declares item, item type and kind as a unique combination; Append keeps to it by reusing a
    /// found entry instead of creating a second one.
    /// </summary>
    [Internal.Table(EProfile.MiscQ, Unique = "ItemID,ItemType,Kind")]
    public class MiscQ : Bag, IWorkItem, IEntity
    {
        public P ItemType = P.Document;
        #region IWorkItem
        private Id mID;
        [Internal.Column(ECol.ID)]
        public Id ID { get => mID; set { mID = value; } }
        public P ProfileID => EProfile.MiscQ;
        public Id ItemID 
        { 
            get => mItemID;
            set => mItemID = value; 
        }
        public EKind Kind 
        { 
            get => mKind; 
            set => mKind = value; 
        }
        [AuDefault(S.None)]
        private S mStateID;
        [Nom(Str.State)]
        public S StateID
        {
            get => mStateID;
            set => mStateID = value;
        }
        [AuDefault(E.None)]
        private E mErrorCode;
        [Nom(Str.ErrorDescription)]
        public E ErrorCode
        {
            get => mErrorCode;
            set => mErrorCode = value;
        }
        bool mCheckedOut;
        public bool CheckedOut { get => mCheckedOut; internal set => mCheckedOut = value; }
        [TStamp, Internal.Column(ECol.SetOnCreate)]
        public int TSCreated
        {
            get => mTSCreated;
            set => mTSCreated = value;
        }
        [AuDefault(EFlag.None)]
        public EFlag Flags
        {
            get => mFlags;
            private set => mFlags = value;
        }
        #endregion
        #region private
        private Id mItemID;
        private EKind mKind;
        private int mTSCreated;
        private EFlag mFlags;
        #endregion
        #region IWorkItem def
        /// <summary>
        /// Passing no source state means the current StateID. For example, with StateID
        /// S.MiscQueued and to = X, the database is asked to move the entry from S.MiscQueued to X.
        /// When that call fails, neither StateID nor ErrorCode changes. E.Undef is sent to the
        /// database as given, but it is kept locally as E.None.
        /// </summary>
        public virtual bool SetState(S to, E error = E.Undef, S from = (S)(-1))
        {
            if (from == (S)(-1))
                from = StateID;

            if (!DB.SetStateFrom(ID, from, to, error, P.Document))
                return false;
            if (error == E.Undef)
                error = E.None;

            ErrorCode = error;
            StateID = to;
            return true;
        }
        public bool GetFlag(EFlag flag) => mFlags.HasFlag(flag);
        /// <summary>
        /// Sets the bits of flag when value is true and clears them otherwise, leaving every other
        /// bit as it was.
        /// </summary>
        public void SetFlag(EFlag flag, bool value = true)
        {
            var oldval = mFlags;
            if (value)
                oldval |= flag;
            else
                oldval &= ~flag;
            mFlags = oldval;
        }
        /// <summary>
        /// No transition is ever allowed on a queue entry.
        /// </summary>
        public virtual bool CanApplyTransition(TArgs args) => false;
        #endregion

        /// <summary>
        /// Defaults the item type to P.Document.
        /// </summary>
        public static MiscQ Get(Id item, EKind kind) => Get(item, P.Document, kind);
        public static MiscQ Get(Id item, P profile, EKind kind) => DB.FetchOne<MiscQ>("ItemID={0} AND ItemType={1} AND Kind={2}", item, profile, kind);
        /// <summary>
        /// Does nothing unless Lic.Engine is set. An existing entry for the same item, type and
        /// kind is saved again unchanged rather than duplicated; otherwise a new entry starts in
        /// S.MiscQueued.
        /// </summary>
        public static void Append(Id item, EKind kind, P itemtype = P.Document)
        {
            if (!Lic.Engine)
                return;
            var me = Get(item, itemtype, kind);
            if (me == null)
                me = new MiscQ { ItemID = item, ItemType = itemtype, Kind = kind, StateID = S.MiscQueued };
            DB.Save(me);
        }
        /// <summary>
        /// Returns true when at least one row with that ID was deleted.
        /// </summary>
        public static bool Remove(Id id) => DB.Exec("DELETE FROM MiscQs WHERE ID={0}", id) > 0;

        public enum EKind : short
        {
            MakeThumbnail = 1
        }
    }

    /// <summary>
    /// failures
    /// </summary>
    [Internal.Table(EProfile.FallbackQ, Unique = "ItemID,ItemType")]
    public class FallbackQ : Bag, IEntity
    {
        /// <summary>
        /// One record per item and item type, holding the target state To, an attempt count and two
        /// timestamp fields.
        /// </summary>
        public P ItemType = P.Document;
        #region interface
        private Id mID;
        [Internal.Column(ECol.ID)]
        public Id ID { get => mID; set { mID = value; } }
        public P ProfileID => EProfile.FallbackQ;
        #endregion
        public Id ItemID;
        public S To;
        [TStamp]
        public int TStamp;
        public short Attempts;
        [TStamp, Internal.Column(ECol.SetOnCreate)]
        public int TSCreated;
    }

    /// <summary>
    /// rev of a document.
    /// </summary>
    [Internal.Table(EProfile.DocRev)]
    public class DocRev : Bag, IEntity
    {
        #region interface
        private Id mID;
        [Internal.Column(ECol.ID)]
        public Id ID { get => mID; set { mID = value; } }
        public P ProfileID => EProfile.DocRev;
        #endregion
        #region key
        private Id mDocID;
        /// <summary>
        /// Links each revision to its owning Document; one document can have many revisions, told
        /// apart by Revision.
        /// </summary>
        [Internal.Column(ECol.FK, Link = typeof(Document), LinkType = ERelation.OneMany | ERelation.Owner)]
        public Id DocID { get => mDocID; set { mDocID = value; } }
        private short mRevision;
        public short Revision { get => mRevision; set => mRevision = value; }
        #endregion
        #region data          
        [Nom(Str.Created), TStamp, Internal.Column(ECol.SetOnCreate)]
        public int TSCreated;
        [AuDefault(S.None)]
        private S mStateID;
        [Nom(Str.State)]
        public S StateID
        {
            get => mStateID;
            set { mStateID = value; }
        }
        [AuDefault(E.None)]
        private E mErrorCode;
        [Nom(Str.ErrorDescription)]
        public E ErrorCode
        {
            get => mErrorCode;
            set { mErrorCode = value; }
        }
        [Nom(Str.FileSize), FileSize, AuDefault((int)0)]
        public int Bytes;
        private string mComments;
        public string Comments { get => mComments; set => mComments = value; }
        #endregion
        /// <summary>
        /// The column flags mark the author as required and as set on both create and update.
        /// </summary>
        [Nom(Str.Author), User]
        [Internal.Column(ECol.Required | ECol.SetOnCreate | ECol.SetOnUpdate, MaxLen = 48)]
        public string AuthorName = "";

        [Internal.Column(ECol.RowVersion)]
        public ulong RV { get => mRV; set => mRV = value; }
        ulong mRV; // autoupdated by engine    
        [Internal.Column(ECol.UID | ECol.SetOnCreate)]
        public Guid UID { get => mUID; set => mUID = value; }
        Guid mUID;
    }
}
