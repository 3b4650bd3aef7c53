/*
 * Models the folder tree, the settings documents attached to items, and checkout records. A folder
 * points to its parent through FolderID and loads Parent and Settings from DB lazily, caching each
 * one in a field. Settings is a Document stored under the Setting profile that attaches to an item
 * by ItemID and ItemType and keeps an SH-keyed dictionary that is not stored as a column.
 * FolderSettings finds its sheaf parent by climbing to the parent folder's settings and, failing
 * that, the site settings. Checkout's static helpers add, delete and read one checkout row per
 * item.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Dradetor.Internal;

namespace Dradetor
{
    [Table(P.Folder, Unique = "FolderID,Name")]
    public class Folder : Bag, ISyncable, IEntity
    {
        private Id mID;
        private string mName;
        private int mTSCreated;
        private int mTSModified;
        private Id mFolderID;
        private string mLineage;
        private string mAuthorName;
        private bool mActive;
        private Folder _Parent;
        private Id mSettingsID;
        private FolderSettings mSettings;
        /// <summary>
        /// Refreshed from WriteTime each time Settings is assigned, including when it is cleared.
        /// </summary>
        private WriteTime? _TSSettings;
        private UInt64 mRV;
        private Guid mUID;

        [Column(ECol.ID)]
        public Id ID
        {
            get { return mID; }
            set { mID = value; }
        }

        public P ProfileID => P.Folder;

        /// <summary>The folder holding this one (null for the root).</summary>
        public Folder Parent => _Parent ??= (FolderID == 0 || FolderID == ID ? null : DB.GetFolder(FolderID));

        [Column(ECol.Name, MaxLen = 64)]
        public string Name
        {
            get { return mName; }
            set { mName = value; }
        }

        [Column(ECol.SetOnCreate | ECol.Unique, MaxLen = 512)]
        public string Lineage
        {
            get { return mLineage;}
            set { mLineage = value; }
        }

        [User, Column(ECol.Required | ECol.SetOnCreate, MaxLen = 48)]
        public string AuthorName
        {
            get { return mAuthorName; }
            set { mAuthorName = value; }
        }

        [TStamp, Column(ECol.SetOnCreate)]
        public int TSCreated
        {
            get { return mTSCreated; }
            set { mTSCreated = value; }
        }

        [Nom(Str.Modified), TStamp, Column(ECol.SetOnCreate | ECol.SetOnUpdate)]
        public int TSModified
        {
            get { return mTSModified; }
            set { mTSModified = value; }
        }

        [Column(ECol.FK, Link = typeof(Folder))]
        public Id FolderID
        {
	        get { return mFolderID; }
	        set { mFolderID = value; }
        }

        public bool Active
        {
	        get{return mActive;}
	        set{ mActive = value;}
        }

        public Id SettingsID
        {
	        get { return mSettingsID; }
	        set { mSettingsID = value; }
        }

        [Column(ECol.Descendant, Link = typeof(Settings), LinkType = ERelation.OneOne)]
        public FolderSettings Settings
        {
	        // Fetched only when a settings ID exists. A null result is not cached, so later reads
	        // try again.
	        get => mSettings ??= (mSettingsID == 0 ? null : DB.FetchOne<FolderSettings>(mSettingsID));
	        set
	        {
		        // Clearing the property deletes the existing settings row, and the ID then falls
		        // back to default.
		        if (value == null && mSettings != null)
			        DB.Delete(mSettings);
		        mSettings = value;
		        mSettingsID = mSettings?.ID ?? default;
		        _TSSettings = WriteTime.Get(mSettingsID);
	        }
        }

        [Column(ECol.RowVersion)]
        public UInt64 RV
        {
	        get { return mRV; }
	        set { mRV = value; }
        }

        [Column(ECol.UID | ECol.SetOnCreate)]
        public Guid UID
        {
	        get { return mUID; }
	        set { mUID = value; }
        }

        public override string ToString() { return Lineage; }

        /// <summary>
        /// Without includesub, returns a one-item list or null when no folder has that lineage.
        /// With includesub, always returns a list, which holds the folder itself first only when it
        /// was found.
        /// </summary>
        public static IList<Folder> Fetch(string lineage, bool includesub)
        {
	        var fold = DB.FetchOne<Folder>("Lineage={0}", lineage);
	        if (!includesub)
		        return fold == null ? null : new List<Folder>(){fold};
            // The LIKE prefix ends in the path separator and its wildcard characters are wrapped in
            // brackets, so only folders below this one match, not siblings whose name begins with
            // the same text; the folder itself is left out, as it is inserted at the front.
            var prefix = lineage.TrimEnd('/').Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]");
            // For example, the lineage "/a_b" gives the pattern "/a[_]b/%", which matches "/a_b/c"
            // but not "/axb/c" or "/a_b" itself.
            IList<Folder> ret = DB.FetchAll<Folder>(@"Lineage LIKE {0} AND Lineage<>{1}", prefix + "/%", lineage);
            if (fold != null)
                ret.Insert(0,fold);
            return ret;
        }
    }

    [Table(P.Setting)]
    public class Settings : Document, ISheafSite
    {
        private Id mItemID;
        private P mItemType;
        protected string mSHName;
        private Dictionary<SH, object> mSHDict;

        public Settings() : base(P.Setting) { }

        public Id ItemID
        {
            get { return mItemID; }
            set { mItemID = value; }
        }

        public P ItemType
        {
            get { return mItemType; }
            set { mItemType = value; }
        }

        [Column(ECol.Skip)]
        public string SHName
        {
            get { return mSHName; }
            private set { mSHName = value; }
        }

        [Column(ECol.Skip)]
        public Dictionary<SH, object> SHDict
        {
            // Created on first read, so the getter never returns null.
            get { return mSHDict ?? (mSHDict = new Dictionary<SH, object>()); }
            set { mSHDict = value; }
        }

        /// <summary>
        /// Null means no parent; FolderSettings overrides it.
        /// </summary>
        public virtual ISheafSite SHParent => null;
    }

    public class FolderSettings : Settings
    {
        private Folder _Owner;
        private ImportSettings _Import;
        private WatchSettings _Watch;

        public FolderSettings() { Name = ".settings"; }
        /// <summary>
        /// ItemID and FolderID both take the owner's ID, so the settings document lives inside the
        /// folder it configures, and its sheaf name is the owner's lineage.
        /// </summary>
        public FolderSettings(Folder owner) : this() { _Owner = owner; ItemID = FolderID = owner.ID; ItemType = owner.ProfileID; mSHName = owner.Lineage; }

        public Folder Owner => _Owner ?? (_Owner = DB.GetFolder(ItemID));

        public ImportSettings Import => _Import ?? (_Import = new ImportSettings(this));

        /// <summary>
        /// Null when Lic.Watch is off, and because null is not cached, the license is checked again
        /// on each read.
        /// </summary>
        public WatchSettings Watch => _Watch ?? (_Watch = Lic.Watch ? new WatchSettings(this) : null);

        /// <summary>
        /// For a root folder, or a parent without settings, this falls back to PX.Settings.Site.
        /// </summary>
        public override ISheafSite SHParent => Owner.Parent?.Settings ?? PX.Settings.Site;
    }

    /// <summary>
    /// Allows one row per item and type, as the unique key states.
    /// </summary>
    [Table(P.Checkout, Unique = "ItemID,ItemType")]
    public class Checkout : IEntity
    {
        private Id mID;
        
        [Column(ECol.ID)]
        public Id ID { get => mID;
            set => mID = value;}

        public Id ItemID;
        public P ItemType = P.Document;
        [User, Column(ECol.SetOnCreate)]
        public Id UserID;
        [TStamp, Column(ECol.SetOnCreate)]
        public int TStamp;
        [Column(ECol.Name, MaxLen = 256)]
        public string Comments;
        public P ProfileID => P.Checkout;

        internal static bool Add(Id id, string reason) { return Add(id, P.Document, reason); }
        /// <summary>
        /// Reports success when the saved row came back with a positive ID.
        /// </summary>
        internal static bool Add(Id id, P type, string reason) { return DB.Save(new Checkout() { ItemID = id, ItemType = type, Comments = reason }).ID > 0; }
        /// <summary>
        /// True when at least one row was deleted.
        /// </summary>
        internal static bool Delete(Id id, P type) { return 0 < DB.Exec("DELETE FROM Checkouts WHERE ItemID={0} AND ItemType={1}", id, type); }
        public static Checkout Get(Document doc) { return Get(doc.ID, doc.ProfileID); }
        /// <summary>
        /// Builds a key-only object and lets DB.Read fill it; the same instance is returned
        /// whatever the read finds, so a missing checkout is not signalled by null.
        /// </summary>
        public static Checkout Get(Id item, P profile) { var c = new Checkout() { ItemID = item, ItemType = profile }; DB.Read(c); return c; }
    }
}
