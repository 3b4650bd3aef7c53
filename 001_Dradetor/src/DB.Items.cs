using System.Data;
using Dradetor.Net;

namespace Dradetor
{
    public static partial class DB
    {
        /// <summary>The user logged in (null before login).</summary>
        public static User User => mUser;

        /// <summary>The result shapes of a list query: all values of one row, or the first value of every row.</summary>
        internal static class QryFlags
        {
            public const int Row = 0;
            public const int Col = 1;
        }

        /// <summary>
        /// A query parameter; enum values (ids, states, profiles...) go as their numbers.
        /// </summary>
        public static KeyValuePair<string, object> Pair(string name, object value)
        {
            if (value is Enum e)
                value = Convert.ChangeType(e, Enum.GetUnderlyingType(e.GetType()));
            return new KeyValuePair<string, object>(name, value);
        }

        /// <summary>Reads the stored values of the items again (by their IDs).</summary>
        static void DoReadItems<T>(AuType aut, T[] items) where T : IEntity
        {
            var qb = new QueryBuilder(aut);
            if (qb.Table == null || items.Length == 0)
                return;
            var idCol = qb.Type.Table.Root.IDColumn;
            qb.AppendWhere($"{idCol.FullName} IN ({{0}})", items.Select(x => x.ID).ToList());
            var docs = Query(qb.Params, qb.ToString());
            if (docs == null)
                return;
            var rows = docs.Rows.Cast<DataRow>().Select(r => (IList<object>)r.ItemArray).ToList();
            var list = items.ToList();
            ReadItems(qb.Columns, rows, list);
            list.ForEach(x => QCache.Set(x));
        }

        /// <summary>
        /// Changes the state (and error) of the item of the given profile when its stored state is
        /// still from; false when another change came first.
        /// </summary>
        public static bool SetStateFrom(Id id, S from, S to, E error, P profile)
        {
            var table = AuType.TryGet(profile)?.Table?.Root;
            if (table == null)
                return false;
            if (error == E.Undef)
                error = E.Null;
            int n = Exec($"UPDATE [{table.Name}] SET StateID={{0}}, ErrorCode={{1}} WHERE ID={{2}} AND StateID={{3}}", (short)to, (short)error, (int)id, (short)from);
            if (n <= 0)
                return false;
            QCache.Flush();
            FireEvent(new EventData { Event = EventID.StateChanged, ItemType = profile, ItemID = id, Op = EventOp.StateEntred });
            return true;
        }

        /// <summary>
        /// Deletes the item (rows of derived tables go with it); a folder with recursive set also
        /// loses its documents and sub-folders.
        /// </summary>
        public static bool Delete(IEntity item, bool recursive = false)
        {
            if (item == null || item.ID == 0)
                return false;
            var table = AuType.Get(item.GetType())?.Table?.Root;
            if (table == null)
                return false;
            if (recursive && item is Folder folder)
            {
                foreach (var sub in FetchAll<Folder>("FolderID={0}", folder.ID))
                    Delete(sub, true);
                Exec("DELETE FROM [Documents] WHERE FolderID={0}", (int)folder.ID);
            }
            int n = Exec($"DELETE FROM [{table.Name}] WHERE ID={{0}}", (int)item.ID);
            QCache.Flush();
            FireEvent(item.ProfileID, item.ID, EventOp.Deleted);
            return n > 0;
        }
    }
}

namespace Dradetor
{
    public static partial class DB
    {
        partial class BatchItemSaver
        {
            /// <summary>Queues the item inside a BatchSave scope (once); false outside one.</summary>
            internal static bool Add(IEntity item)
            {
                if (It == null)
                    return false;
                if (It.mItems.Add(item))
                    It.mObjs.Add(item);
                // A plain statement after an item starts a new batch, so the order is kept.
                It.mQuery = null;
                return true;
            }
        }
    }
}

namespace Dradetor
{
    public static partial class DB
    {
        /// <summary>Stores the thumbnail of a document revision on the server.</summary>
        static void SetThumbnail(Id id, short revision, byte[] data, short format)
            => Server.SetThumbnail((int)id, revision, data, format);
    }

    public static partial class Local
    {
        /// <summary>
        /// The thumbnail (format, data) of a document revision from the server; rv is the row
        /// version the caller holds, kept as it is.
        /// </summary>
        public static Tuple<short, byte[]> GetDocThumbnail(Id id, short revision, ref ulong rv)
            => id == 0 ? null : DB.Server.GetThumbnail((int)id, revision);
    }
}
