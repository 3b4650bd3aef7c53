/*
 * Defines the stored document record (Document), the per-revision content rows that belong to it
 * (Content) and a content row that also carries a hash (ContentHash), each mapped to a table
 * through attributes. Document holds two kinds of state: columns described by attributes, and
 * in-memory temporary flags plus a keyed store (_TmpStg) that holds unsaved attachments and
 * content row versions until SavedAttachments writes them through DB. State changes go through
 * SetState, which asks DB to move the row from an expected state before the object's own fields
 * change.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using Dradetor.Internal;

namespace Dradetor
{
    [Table(P.Document, Unique = "FolderID,Name")]
    public class Document : Bag, IWorkItem, IEntity, ISyncable
    {
	    [Nom(Str.Name), Column(ECol.Name, MaxLen = 64)] public string Name = "";
	    [Nom(Str.Revision), AuDefault(1)] public short RevisionID = 1;

        /// <summary>
        /// The parameterless constructor takes the profile from the table attribute of the runtime
        /// type, so a subclass gets its own profile; the other constructor lets a subclass such as
        /// Settings name the profile directly.
        /// </summary>
        public Document() { mProfileID = AuType.Get(GetType()).Table.Profile; }
        public Document(P profile) { mProfileID = profile; }

        private Id mID;
        [Column(ECol.ID)] public Id ID {
	        get { return mID; }
	        set { mID = value; }
        }

        private P mProfileID;
        [Profile,Column(ECol.SetOnCreate)] public P ProfileID { get => mProfileID;
	        set => mProfileID = value;
        }

        [Column(ECol.FK, Link=typeof(Folder))] public Id FolderID;
        [Nom(Str.Created), TStamp, Column(ECol.SetOnCreate)]
        public int TSCreated;
        [Nom(Str.Modified), TStamp, Column(ECol.SetOnCreate | ECol.SetOnUpdate)]
        public int TSModified;
        [User, Nom(Str.Author), Column(ECol.Required | ECol.SetOnCreate | ECol.SetOnUpdate, MaxLen = 48)]
        public string AuthorName = "";

        [AuDefault(S.Null)] private S mStateID;
        [Nom(Str.State)]
        public S StateID
        {
	        get => mStateID;
	        set => mStateID = value;
        }
        [AuDefault(E.Null)] private E mErrorCode;
        [Nom(Str.ErrorDescription)]
        public E ErrorCode
        {
	        get => mErrorCode;
	        set => mErrorCode = value;
        }
        [AuDefault(0), Nom(Str.FileSize), FileSize] public int Bytes;

        private Guid mUID;
        [Column(ECol.UID | ECol.SetOnCreate)]
        public Guid UID
        {
	        get { return mUID; }
	        set { mUID = value; }
        }

        #region Flags

        private bool mCheckedOut;
        [Nom(Str.CheckedOut), Column(ECol.Required), AuDefault(false)]
        public bool CheckedOut
        {
            get { return mCheckedOut; }
            internal set {mCheckedOut = value; }
        }

        private EFlag mFlags;

        [AuDefault(EFlag.None)]
        public EFlag Flags
        {
            get { return mFlags; }
            private set { mFlags = value; }
        }

        public bool GetFlag(EFlag flag)
        {
	        return mFlags.HasFlag(flag);
        }
        /// <summary>
        /// Builds the new value from the current flags and then sets or clears only the given bits;
        /// for example, with flags A set, SetFlag(B) gives A|B, and SetFlag(A, false) then leaves
        /// B.
        /// </summary>
        public void SetFlag(EFlag flag, bool value = true)
        {
	        EFlag f = mFlags;
	        if (value)
		        f |= flag;
	        else f &= ~flag;
	        mFlags = f;
        }
        #endregion

        [Nom(Str.UserEdited), AuDefault(false), Column(ECol.Required)]
        public bool UserEdited;

        private ulong mRV;
        [Column(ECol.RowVersion)]
        public ulong RV
        {
	        get { return mRV; }
	        set { mRV = value; }
        }

        protected Dictionary<string, object> mMiscFields;
        [Column(ECol.Skip)]
        public Dictionary<string, object> MiscFields {
	        get { return mMiscFields; }
	        set { mMiscFields = value; }
        }

        #region Temp Properties - do not save or load

        public override string ToString() { return Name; }

		/// <summary>
		/// Only Checkout and Delete are gated, and both need Edit permission and read/write access
		/// to this row; every other transition returns true.
		/// </summary>
		public virtual bool CanApplyTransition(TArgs args)
		{
			var c = args.TId;
			if(c == T.Checkout || c == T.Delete)
			{
				if(!Vault.CheckPermissions(EPermit.Edit)) return false;
				if(!DB.CanReadWrite(this)) return false;
			}
			return true;
		}

        /// <summary>
        /// A from of (S)(-1) means "use the current StateID". DB.SetStateFrom runs first, and the
        /// local fields change only when it returns true, so on failure the object keeps its old
        /// state. E.Undef becomes E.Null, so a call without an error clears any earlier error code.
        /// </summary>
        public virtual bool SetState(S to, E error = E.Undef, S from = (S)(-1))
        {
	        if (from == (S) (-1))
		        from = StateID;
	        if (!DB.SetStateFrom(ID, from, to, error, P.Document))
		        return false;
	        if (error == E.Undef)
		        error = E.Null;
	        ErrorCode = error;
	        StateID = to;
	        return true;
        }

        private ETmpFlag _TmpFlags;
        private Dictionary<string, object> _TmpStg;

        public bool GetTmp(ETmpFlag flag)
        {
	        return _TmpFlags.HasFlag(flag);
        }
 
        public void SetTmp(ETmpFlag flag, bool value = true)
        {
	        ETmpFlag f = _TmpFlags;
	        if (value)
		        f |= flag;
	        else
		        f &= ~flag;
	        _TmpFlags = f;
        }

        /// <summary>
        /// Returns false with default(T) when the store is null or has no such key. When the stored
        /// value is an UnsavedAttachment whose Data is a T, the Data is returned instead of the
        /// wrapper; otherwise the plain cast applies, and it throws if the types do not match.
        /// </summary>
        public bool GetTmp<T>(string strProp, out T value)
        {
	        value = default(T);
            if (!(_TmpStg?.TryGetValue(strProp, out object o) ?? false))
		        return false;
	        if (o is DB.UnsavedAttachment && (o as DB.UnsavedAttachment).Data is T)
		        o = (o as DB.UnsavedAttachment).Data;
	        value = (T)o;
	        return true;
        }
        /// <summary>
        /// A null value removes the key, and the store is created only on the first non-null write.
        /// </summary>
        public void SetTmp(string strProp, object value)
        {
	        if (value == null) _TmpStg?.Remove(strProp);
	        else
		        (_TmpStg ?? (_TmpStg = new Dictionary<string, object>()))[strProp] = value;
        }

        private ulong _RVLast;
        /// <summary>
        /// The RV is kept under the url as key in the same store as the named temporary properties,
        /// so a url and a property name share one key space.
        /// </summary>
        public void SetContentRV(string url, UInt64 rv)
        {
            _TmpStg ??= new Dictionary<string, object>();
            _TmpStg[url] = rv;
            _RVLast = RV;
        }

        // for attachment swaps
        protected void CopyUnsavedAttachments(Document other, Predicate<DB.UnsavedAttachment> pred = null)
        {
            // Only UnsavedAttachment entries are copied, and they overwrite entries with the same
            // key; a null predicate copies all of them.
            if (other._TmpStg.IsBlank()) return;
            if (_TmpStg == null) _TmpStg = new Dictionary<string, object>();
            foreach (var kv in other._TmpStg)
            {
                if (kv.Value is DB.UnsavedAttachment oa)
                {
                    if (pred == null || pred(oa))
                        _TmpStg[kv.Key] = oa;
                }
            }
        }
        /// <summary>
        /// A byte[] stored under "_.png" is saved as the thumbnail, then each UnsavedAttachment is
        /// saved with its url and timestamp; the entries stay in the store afterwards.
        /// </summary>
        internal void SavedAttachments()
        {
            if (_TmpStg.IsBlank()) return;
            if (_TmpStg.TryGet("_.png", out byte[] data))
            {
                DB.SetThumbnail(this, data);
            }
            foreach (var kv in _TmpStg)
            { 
                if (kv.Value is DB.UnsavedAttachment oa)
                    DB.Save(this, oa.Data, oa.Url, oa.TS);
            }
        }

        #endregion
    }

    /// <summary>
    /// Holds one row per document, revision and url, as the unique key states; DocID links to the
    /// owning Document.
    /// </summary>
    [Table(P.Content, Unique = "DocID,Revision,Url")]
    public class Content : ISyncable, IEntity
    {
        private Id mID;
        [Column(ECol.ID)] public Id ID
        {
            get { return mID; }
            set { mID = value; }
        }

        public virtual P ProfileID => P.Content;

        private Id mDocID;
        [Column(ECol.FK, Link = typeof(Document), LinkType = ERelation.OneMany | ERelation.Owner)] public Id DocID
        {
	        get { return mDocID; }
	        set { mDocID = value; }
        }

        private string mUrl;
		public string Url
		{
			get { return mUrl; }
			set { mUrl = value; }
		}

        private short mRevision;
        public short Revision
        {
	        get { return mRevision; }
	        set { mRevision = value; }
        }

        /// <summary>
        /// The default of 3 is given both by the attribute and by the field initializer, so new
        /// objects and defaulted rows agree.
        /// </summary>
        [AuDefault(3)] 
        public short Version { get => mVersion;
            set => mVersion = value; }

        private short mVersion = 3;

		private Id mUserID;
        [User, Column(ECol.SetOnCreate)] public Id UserID
        {
            get { return mUserID; }
            set { mUserID = value; }
        }

		private int mTStamp;
        [TStamp, Column(ECol.SetOnCreate)] public int TStamp
        {
	        get { return mTStamp; }
	        set { mTStamp = value; }
        }

        private int mBytes;
        [Nom(Str.FileSize), FileSize, AuDefault(0)]
        public int Bytes
        {
	        get { return mBytes; }
	        set { mBytes = value; }
        }

		private ulong mRV;
        [Column(ECol.RowVersion)] public ulong RV
        { 
	        get { return mRV; }
	        set { mRV = value; }
        }

        private Guid mUID;
        [Column(ECol.UID | ECol.SetOnCreate)]
        public Guid UID
        {
	        get { return mUID; }
	        set { mUID = value; }
        }
    }

    /// <summary>
    /// Uses its own table and profile while keeping every Content column, and adds the Hash text.
    /// </summary>
    [Table(P.HashReference, "ContentHashes")]
    public class ContentHash : Content
    {
	    private string mHash;
        public override P ProfileID => P.HashReference;
        public string Hash
        {
	        get { return mHash; }
	        set { mHash = value; }
        }
    }
}
