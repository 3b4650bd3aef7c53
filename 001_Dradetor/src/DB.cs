/*
 * Serves as the static client-side data layer. It builds parameterized SQL, sends it over the IPC
 * server channel, and maps the returned rows onto entity objects. Reads go through QCache, a
 * DataCache whose entries expire after a number of milliseconds and which is flushed after writes.
 * An ItemCache can temporarily swap in a longer-lived QCache, and once enabled it registers
 * preloaded entities in sLive, so fetches by id are answered from memory. While a BatchSave scope
 * is open on the current thread, saves, Exec statements and events are queued in order and run
 * when it is disposed. It also tracks the signed-in user and session, folders by lineage, task
 * locks, checkout flags and document attachments.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Aegis;
using Dradetor.Internal;
using Dradetor.Net;
using P = System.Int16;

namespace Dradetor
{
    public static partial class DB
    {
        /// <summary>
        /// Lazily resolved through GetFolder("/"), which loads all folders and picks the "/" entry
        /// into mRoot. If no such folder exists, mRoot stays null and every access tries again.
        /// </summary>
        public static Folder Root { get { return mRoot ?? (mRoot = GetFolder("/")); } }
        static Folder mRoot;
        /// <summary>
        /// The null-conditional yields null whenever no user is set.
        /// </summary>
        public static string UserName { get { return User?.Login; } }
        static Nullable<DateTime> mTSUpdate;

        static User mUser;
        static string SessionID;
        static byte[] SessionData;
        /// <summary>
        /// Folders keyed by lineage path, compared case-insensitively (see LoadAllFolders). It is
        /// null until the first folder lookup, and ResetDatabase and RefreshFolders set it back to
        /// null so the next lookup reloads everything.
        /// </summary>
        static Dictionary<string, Folder> sFolders;
        public static IntVars Ints = new IntVars();
        public static StrVars Strs = new StrVars();

        /// <summary>
        /// Shared read cache with a 300 ms lifetime per entry. The ItemCache constructor replaces
        /// this reference with a 10000 ms cache, and disposing a top-level ItemCache puts the
        /// previous one back, so readers must always go through the field rather than keep a copy.
        /// </summary>
        static DataCache QCache = new(300);
        static bool mSigninIn = false;
        /// <summary>
        /// ItemCaches made visible to lookups by ItemCache.Enable, keyed by entity type, and
        /// removed again by ItemCache.Dispose.
        /// </summary>
        static readonly Dictionary<AuType, ItemCache> sLive = new Dictionary<AuType, ItemCache>();

        public static int TSNow { get { return BA.TSNow; } }
        public static int TSServer
        {
            get
            {
                // Sends TimeGetStamp with an empty payload. Any non-Ok result gives 0; otherwise
                // the stamp is read as an integer from the start of the reply.
                var (res, data) = Server.Do(EDo.TimeGetStamp, BA.NoBytes);
                if (res != ERes.Ok)
                    return 0;
                return data.ToN(0);
            }
        }

        public static string GetOption(string key, string def=null)
        {
            // Reads the key from the "Options" INI section and falls back to def, which is null by
            // default, when the server returns nothing.
            var v = Server.GetINIValue("Options", key);
            return v ?? def;
        }

        public static event Action<Id> UserSessionChanged;
        /// <summary>
        /// Pairs the query with the projection fnUV in a two-type QueryBuilder and wraps it in a
        /// VCollection. With no query given, a default QueryBuilder&lt;U&gt; for the whole type is
        /// used.
        /// </summary>
        public static IList<V> Fetch<U, V>(Func<U, V> fnUV, QueryBuilder<U> query = null) where U : IEntity
        {
            if (query == null)
                query = new QueryBuilder<U>();

            return new VCollection<V>(new QueryBuilder<U, V>(query, fnUV));
        }

        public static IList<T> Fetch<T>(QueryBuilder<T> qb = null) where T : IEntity
        {
            if (qb == null)
                qb = new QueryBuilder<T>();

            return new VCollection<T>(qb);
        }

        public static IList<T> Fetch<T>(string where, params object[] args) where T : IEntity
        {
            var qb = new QueryBuilder<T>();
            // Gives null rather than an empty list when T has no mapped table, so callers must
            // test for null.
            if( qb.Table == null ) return null;

            qb.AppendWhere(where, args);
            return new VCollection<T>(qb);
        }

        /// <summary>
        /// Blank ids return an empty list at once. Otherwise FetchItems fills the list from the
        /// caches and then the server, in whatever order the items resolve, not in the order of
        /// ids.
        /// </summary>
        public static IList<T> Fetch<T>(IEnumerable<Id> ids) where T : IEntity
        {
            var items = new List<T>();

            if (ids.IsBlank())
                return items;

            FetchItems(AuType.TryGet(typeof(T)), ids, items);
            return items;
        }

        static void FetchItems<T>(AuType aut, IEnumerable<Id> ids, IList<T> items) where T : IEntity
        {
            var idList = ids.ToList();
            // Up to 1000 ids are fetched in one pass. For example, 2500 ids become batches 0–999,
            // 1000–1999 and 2000–2499: three DoFetchItems calls, each run through Act.Try, that
            // all append to the same items list.
            if (idList.Count <= 1000)
            {
                // IDs fit in single query
                Act.Try(() => DoFetchItems(aut, idList, items));
                return;
            }

            // Break IDs out into multiple queries, probably slower
            for (int s = 0; s < idList.Count; s += 1000)
            {
                var set = idList.Skip(s).Take(1000).ToList();
                Act.Try(() => DoFetchItems(aut, set, items));
            }
        }

        /// <summary>
        /// Each id is first resolved from the live ItemCache for the type, or failing that from
        /// QCache's item store, and is removed from idList when found. Only the ids left over are
        /// queried. The results are merged into items by ReadItems, and then every item in the list
        /// is written back to QCache. idList is the caller's list and is shortened in place.
        /// </summary>
        static void DoFetchItems<T>(AuType aut, List<Id> idList, IList<T> items) where T : IEntity
        {
            var qb = new QueryBuilder(aut);
            if (qb.Table == null)
                return;

            var cache = QCache;
            AuTable at = qb.Type.Table;
            ItemCache.TryGet(aut, out ItemCache sub);

            // Check caches
            for (int i = idList.Count - 1; i >= 0; --i)
            {
                // The loop runs backwards so that RemoveAt(i) only shifts entries that have
                // already been checked.
                var id = idList[i];
                T src = default(T);
                // When there is no live cache (sub is null) or it misses, the check falls back to
                // QCache, keyed by id together with the table's profile, so equal ids under
                // different profiles do not collide.
                if (sub?.TryGetValue(id, out src) != true)
                    cache.TryGet(id, at.Profile, out src);

                if (src != null)
                {
                    // item is in linked cache(s), use
                    idList.RemoveAt(i);

                    // If the caller's list already holds a different instance with this id, the
                    // cached values are copied into it column by column. The caller's object
                    // reference stays valid instead of being replaced.
                    var target = items.FirstOrDefault(x => x.ID == id);
                    if (target == null)
                    {
                        items.Add(src);
                    }
                    else if (!Equals(src, target))
                    {
                        qb.Columns.ForEach(col => col.SetValue(target, col.GetValue(src)));
                    }
                }
            }
            // Every id was served from a cache, so no query is sent.
            if (idList.Count == 0)
                return;

            var results = new List<IList<object>>();
            var IDCol = at.Root.IDColumn;
            // Several ids are matched with one IN clause whose placeholder takes the whole id
            // list. A single id uses a plain equality instead.
            if (idList.Count > 1)
            {
                // Use IN operator to select multiple items
                qb.AppendWhere($"{IDCol.FullName} IN ({{0}})", idList);
                var docs = Query(qb.Params, qb.ToString());
                if (docs != null)
                {
                    foreach (DataRow row in docs.Rows)
                        results.Add(row.ItemArray);
                }
            }
            else
            {
                // Single item, slightly faster lookup
                qb.AppendWhere($"{IDCol.FullName}={{0}}", idList.FirstOrDefault());
                var doc = QueryRow(qb.Params, qb.ToString());
                // A missing row leaves items untouched and skips the cache update below.
                if (doc.IsBlank()) return;
                results.Add(doc);
            }

            // ReadItems updates existing instances that share an id and appends new ones.
            // Afterwards every item, including those taken from caches, is stored in QCache with a
            // fresh expiry.
            ReadItems(qb.Columns, results, items);
            items.ForEach(x => cache.Set(x));
        }

        /// <summary>
        /// Bypasses both caches and always queries the server. A blank where returns every row of
        /// the table, and a type without a table gives an empty list.
        /// </summary>
        public static IList<T> FetchAll<T>(string where = "", params object[] args) where T : IEntity
        {
            var qb = new QueryBuilder(AuType.TryGet(typeof(T)));
            var items = new List<T>();
            if (qb.Table == null)
                return items;

            var results = new List<IList<object>>();
            if (!where.IsBlank())
                qb.AppendWhere(where, args);
            var docs = Query(qb.Params, qb.ToString());
            if (docs != null)
            {
                foreach (DataRow row in docs.Rows)
                    results.Add(row.ItemArray);
            }
            ReadItems(qb.Columns, results, items);
            return items;
        }
        /// <summary>
        /// Goes through the id overload of Fetch, so the live ItemCache and QCache are consulted
        /// before the server.
        /// </summary>
        public static T FetchOne<T>(Id id) where T : IEntity
        {
            return Fetch<T>(new[] { id }).FirstOrDefault();
        }

        /// <summary>
        /// Looks up by the Name column through the where-clause overload, so it skips the caches
        /// and returns the lowest-ID match.
        /// </summary>
        public static T FetchOne<T>(string name) where T : IEntity
        {
            return FetchOne<T>("Name={0}", name);
        }

        /// <summary>
        /// The row version is read from the root table of T's table hierarchy. Query&lt;Int64&gt;
        /// returns 0 when there is no row, and the SQL casts RV to bigint so that the boxed result
        /// unboxes as Int64 in Query&lt;T&gt;.
        /// </summary>
        public static UInt64 GetRV<T>(Id id) where T : IEntity
        {
            var aut = AuType.TryGet(typeof(T));
            if (aut?.Table == null)
                return 0;

            var root = aut.Table.Root;
            Int64 rv0 = default;
            if (root.Profile == P.Document)
            {
                // When the root holds documents of several profiles and T maps to a narrower
                // profile, ProfileID is added to the filter. An id that belongs to another profile
                // then yields 0 instead of a foreign version.
                if (aut.Table.Profile == P.Document)
                    rv0 = Query<Int64>($"SELECT CAST (RV AS bigint) AS RV FROM {root.Name} WHERE {root.IDColumn.Name}={{0}}", id);
                else
                    rv0 = Query<Int64>($"SELECT CAST (RV AS bigint) AS RV FROM {root.Name} WHERE {root.IDColumn.Name}={{0}} AND ProfileID={{1}}", id, aut.Table.Profile);
            }
            else
            {
                rv0 = Query<Int64>($"SELECT CAST (RV AS bigint) AS RV FROM {root.Name} WHERE {root.IDColumn.Name}={{0}}", id);
            }
            return (UInt64)rv0;
        }

        /// <summary>
        /// Uses the Query overload that takes an id sequence, so more than 1000 ids are split into
        /// batches and their rows merged. Ids with no row are simply absent from the result.
        /// </summary>
        public static Dictionary<Id, UInt64> GetRV<T>(IEnumerable<Id> ids) where T : IEntity
        {
            var rvs = new Dictionary<Id, UInt64>();
            var aut = AuType.TryGet(typeof(T));
            DataTable tbl;
            if (aut?.Table == null)
                return rvs;

            var root = aut.Table.Root;
            if (root.Profile == P.Document)
            {
                if (aut.Table.Profile == P.Document)
                    tbl = Query($"SELECT {root.IDColumn.Name} AS ID, CAST (RV AS bigint) AS RV FROM {root.Name} WHERE {root.IDColumn.Name} IN ({{0}})", ids);
                else
                    tbl = Query($"SELECT {root.IDColumn.Name} AS ID, CAST (RV AS bigint) AS RV FROM {root.Name} WHERE {root.IDColumn.Name} IN ({{0}}) AND ProfileID={{1}}", ids, aut.Table.Profile);
            }
            else
            {
                tbl = Query($"SELECT {root.IDColumn.Name} AS ID, CAST (RV AS bigint) AS RV FROM {root.Name} WHERE {root.IDColumn.Name} IN ({{0}})", ids);
            }

            tbl.ToBags().ForEach(x => rvs[x.GetID("ID")] = (UInt64)x.Get<Int64>("RV"));
            return rvs;
        }
        /// <summary>
        /// The keys are grouped by (Revision, Url) so that each group becomes one clause of the
        /// form "DocID IN (...) AND Revision=... AND Url=...", and the clauses are OR-ed together
        /// inside OrBlock. For example, keys (1,0,"_"), (2,0,"_") and (3,1,"a") produce two
        /// clauses. Keys with no Contents row are missing from the dictionary.
        /// </summary>
        public static Dictionary<(Id DocID, short Revision, string Url), UInt64> GetContentRV(IEnumerable<(Id DocID, short Revision, string Url)> docids)
        {
            var sql = "SELECT DocID, Revision, Url, CAST (RV AS bigint) AS RV FROM Contents";
            var rvs = new Dictionary<(Id DocID, short Revision, string Url), UInt64>();
            var qb = new QueryBuilder(sql);
            using (qb.OrBlock())
            {
                // Group by (Revision, Url)
                foreach (var grp in docids.GroupBy(x => (x.Revision, x.Url)))
                    // DocID IN (...) AND Revision=? AND Url=?
                    qb.AppendWhere("DocID IN ({0}) AND Revision={1} AND Url={2}", grp.Select(x => x.DocID), grp.Key.Revision, grp.Key.Url);
            }
            Query(qb).ToBags().ForEach(
                x => rvs[(x.GetID("DocID"), x.Get<Int16>("Revision"), x.GetS("Url"))] = (UInt64)x.Get<Int64>("RV"));
            return rvs;
        }

        public static UInt64 GetContentRV(Id docid, Int16 revision, string url)
        {
            // A null url is looked up as "_", the same value that the stream Save overload treats,
            // alongside null, as the main content when it updates Bytes.
            url ??= "_";
            return (UInt64)Query<Int64>("SELECT CAST (RV AS bigint) AS RV FROM Contents WHERE DocID={0} AND Revision={1} AND Url={2}", docid, revision, url);
        }

        /// <summary>
        /// Uses each document's own GetUrl as the content key.
        /// </summary>
        public static IEnumerable<T> UpdateContentRev<T>(this IEnumerable<T> coll) where T : Document
        {
            UpdateContentRev(coll, x => x.GetUrl());
            return coll;
        }

        public static IEnumerable<T> UpdateContentRev<T>(this IEnumerable<T> coll, Func<T, string> fnGetUrl) where T : Document
        {
            // tuples is a deferred LINQ query, so coll is enumerated, and fnGetUrl is called, once
            // for GetContentRV and again in the ForEach below.
            var tuples = coll.Select<T, ((Id DocID, Int16 Revision, string Url) Key, T)>(x => ((x.ID, x.RevisionID, fnGetUrl(x)), x));
            var rvs = GetContentRV(tuples.Select(x => x.Key));
            tuples.ForEach(x =>
            {
                // A key that GetContentRV did not return leaves rv at its default of 0, and 0 is
                // passed to SetContentRV.
                rvs.TryGetValue(x.Key, out var rv);
                x.Item2.SetContentRV(x.Key.Url, rv);
            });
            return coll;
        }
        
        /// <summary>
        /// Reads directly from the server with no caches. The ORDER BY on the ID column together
        /// with OFFSET 0 / FETCH NEXT 1 makes the result deterministic: the matching row with the
        /// lowest id, or default(T) when nothing matches.
        /// </summary>
        public static T FetchOne<T>(string where, params object[] args) where T : IEntity
        {
            var qb = new QueryBuilder(AuType.TryGet(typeof(T)));
            var items = new List<T>();
            if (qb.Table == null)
                return default(T);

            var results = new List<IList<object>>();
            qb.AppendWhere(where, args);
            qb.Append($" ORDER BY {qb.Table.IDColumn} OFFSET 0 ROWS FETCH NEXT 1 ROWS ONLY");
            var doc = QueryRow(qb.Params, qb.ToString());
            if (doc.IsBlank())
                return default(T);
            results.Add(doc);

            ReadItems(qb.Columns, results, items);
            return items.FirstOrDefault();
        }
        /// <summary>
        /// Refreshes the fields of an existing instance in place from the database.
        /// </summary>
        public static void Read<T>(T item) where T : IEntity
        {
            ReadItems(new[] { item });
            return;
        }

        public static void ReadItems<T>(T[] items) where T : IEntity
        {
            if (items.Length == 0)
                return;
            // The AuType is taken from the runtime type of the first element, so a mixed array is
            // read entirely as that type. An empty array returns without a query.
            ReadItems(AuType.TryGet(items[0].GetType()), items);
        }
        
        public static void ReadItems<T>(AuType aut, T[] items) where T : IEntity
        {
            if (aut == null)
                aut = AuType.TryGet(typeof(T));

            // As with FetchItems, work is split into chunks of at most 1000 items, each chunk run
            // through Act.Try.
            if (items.Length <= 1000)
            {
                // Read items in single query
                Act.Try(() => DoReadItems(aut, items));
                return;
            }

            // Break IDs out into multiple queries, probably slower
            for (int s = 0; s < items.Length; s += 1000)
            {
                var set = items.Skip(s).Take(1000).ToArray();
                Act.Try(() => DoReadItems(aut, set));
            }
        }

        /// <summary>
        /// Maps raw rows onto entities by column position. When items already has entries, the rows
        /// are matched by the ID column so those instances are updated. Otherwise new instances of
        /// the first item's runtime type (or T) are created and appended. When items starts empty,
        /// idIdx stays -1 and every row creates a new instance.
        /// </summary>
        internal static void ReadItems<T>(IList<AuColumn> cols, IList<IList<object>> rows, IList<T> items) where T : IEntity
        {
            if (rows.Count == 0)
                return;

            var args = new List<object>();
            
            Dictionary<Id, T> lookup = null;
            int idIdx = -1;

            var atyp = typeof(T);
            if (items.Count > 0)
            {
                atyp = items[0].GetType();
                // The lookup is built once from the items present on entry. Instances created
                // during the loop are not added to it, so a repeated id within rows yields two
                // objects.
                lookup = items.ToDict(x => x.ID, x => x);
                idIdx = cols.IndexOf(x=> x.IsID());
            }

            T src = default(T);
            foreach (var row in rows)
            {
                // If IDs are included in query, check cache
                T item = src;
                bool found = false;
                Id id;
                if (idIdx >= 0)
                {
                    id = (Id)row[idIdx];
                    found = lookup.TryGetValue(id, out item);
                }
                if (!found)
                {
                    // This requires the entity type to have a public parameterless constructor.
                    item = (T)Activator.CreateInstance(atyp);
                    items.Add(item);
                }

                // i walks the columns and ci walks the row values. They drift apart after a
                // composite column, which consumes one value per sub-column. For example, columns
                // [ID, C, Name], where C has two sub-columns, and a row [7, 10, 20, "A"] give
                // ID←7, C←new(10, 20), Name←"A". The loop stops when either side runs out.
                for (int i = 0, ci = 0; i < cols.Count && ci < row.Count; ++i)
                {
                    var col = cols[i];
                    if (col is AuCompositeColumn comp)
                    {
                        args.Clear();
                        comp.Columns.ForEach(sub => args.Add(row[ci++]));
                        // Create object of column 'Field' type
                        var val = Activator.CreateInstance(col.Field.MType, args.ToArray());
                        col.SetValue(item, val);
                        continue;
                    }
                    col.SetValue(item, row[ci++]);
                }
            }
        }

        /// <summary>
        /// Documents flagged NoDBSave are returned unsaved. Inside a BatchSave scope on this
        /// thread, the item is queued and returned at once, and the real save happens when the
        /// scope is disposed.
        /// </summary>
        public static T Save<T>(T item) where T : IEntity
        {
            if (item is Document doc && doc.GetTmp(ETmpFlag.NoDBSave))
                return item;
            
            if (BatchItemSaver.Add(item))
                return item;

            // A fresh per-profile key map for a single save. BatchItemSaver clears its own map
            // before each queued item for the same reason.
            var keylookup = new Dictionary<P, Id>();
            return Save(item, keylookup);
        }

        static T Save<T>(T item, Dictionary<P, Id> keylookup) where T : IEntity
        {
            return Save(item, keylookup, null, 0);
        }

        /// <summary>
        /// Intended for a using block. Entities, Exec statements and events issued on the same
        /// thread are collected and then run in order on Dispose, with events fired last.
        /// </summary>
        public static IDisposable BatchSave()
        {
            return new BatchItemSaver();
        }

        /// <summary>
        /// Exec may be deferred by an open BatchSave. In that case it returns 1 without touching
        /// the database, so callers that test the affected-row count see success.
        /// </summary>
        public static int Exec(string s)
        {
            return Exec(null, s);
        }
        public static int Exec(string fmt, params object[] args)
        {
            return Exec(Parameterize(ref fmt, args), fmt);
        }
        static int Exec(List<KeyValuePair<string, object>> args, string s)
        {
            if (BatchItemSaver.Add(s, args))
                return 1;

            return DoExec(args, s);
        }
        public static int DoExec(string s)
        {
            return DoExec(null, s);
        }
        public static int DoExec(string fmt, params object[] args)
        {
            return DoExec(Parameterize(ref fmt, args), fmt);
        }
        /// <summary>
        /// Runs at once, bypassing any batch. A positive row count flushes all of QCache, so stale
        /// reads cannot outlive a write made through this path.
        /// </summary>
        static int DoExec(List<KeyValuePair<string, object>> args, string s)
        {
            var ret = Server.Exec(new QueryData(s, args));
            if (ret > 0)
                QCache.Flush();
            return ret;
        }

        /// <summary>
        /// The builder's pending commands are flushed before they are copied into a BatchQuery.
        /// Queuing this BatchQuery also closes the batch's current string group, which keeps later
        /// statements in order after it.
        /// </summary>
        public static int Exec(QueryBuilder script)
        {
            script.Flush();
            var query = new BatchQuery(script.Cmds);
            if (BatchItemSaver.Add(query))
                return 1;
            return DoExec(query);
        }
        static int DoExec(BatchQuery query)
        {
            var ret = Server.BatchExec(query);
            if (ret > 0)
                QCache.Flush();
            return ret;
        }

        internal static IPXChannel Server { get { return IPC.GetServer(); } }

        public static Id ExecInsert(string fmt, params object[] args)
        {
            return ExecInsert(Parameterize(ref fmt, args), fmt);
        }
        /// <summary>
        /// Never queued in a batch, because the new id is needed immediately. A blank statement
        /// returns id 0 without calling the server, and QCache is flushed after every insert
        /// regardless of the result.
        /// </summary>
        public static Id ExecInsert(List<KeyValuePair<string, object>> args, string s)
        {
            if (s.IsBlank())
                return (Id)0;

            var ret = Server.ExecInsert(new QueryData(s, args));
            QCache.Flush();
            return (Id)ret;
        }

        static Id ExecInsert(QueryBuilder script)
        {
            var ret = Server.BatchExecInsert(new BatchQuery(script.Cmds));
            QCache.Flush();
            return (Id)ret;
        }

        /// <summary>
        /// Scalar query cached in QCache's single-value slot. A null result, including a cached
        /// null, becomes default(T). The unboxing cast requires the server value to be exactly T.
        /// </summary>
        public static T Query<T>(string s, params object[] args)
        {
            T ret = default(T);
            if (s.IsBlank())
                return ret;

            var val = QueryOne(Parameterize(ref s, CleanupArgs(ref s, args)), s);

            if (val != null)
                ret = (T)val;
            return ret;
        }


        /// <summary>
        /// Many callers pass one IN list as several loose arguments. When there is more than one
        /// argument, the first is not enumerable and fmt contains " IN ({0})", the whole array is
        /// wrapped as a single argument. For example, "Name IN ({0})" with ("a", "b") becomes one
        /// list argument, so both values land inside the IN.
        /// </summary>
        internal static object[] CleanupArgs(ref string fmt, object[] args)
        {
            if (!args.IsBlank() && args.Length > 1)
            {
                // Many cases where arg 0 is enumerable and 1 following arg(s) are for = or LIKE, such as
                //  'Series=Exercise' or 'Series LIKE Shortboard%'
                // So unpack args here if necessary
                var format = args[0];
                if (format.IsEnumerable() == false)
                {
                    if ((fmt.Contains(" IN ({0})")))
                        args = new[] { args };
                }
            }
            return args;
        }

        internal static List<KeyValuePair<string, object>> Parameterize(ref string fmt, object[] args, int seed = 0)
        {
            if (args.IsBlank())
                return BA.NoPairs;

            var pairs = new List<KeyValuePair<string, object>>();
            int paramCount = 0;
            StringBuilder names = null;
            for (int i = 0; i < args.Length; ++i)
            {
                var arg = args[i];
                if (arg.IsEnumerable())
                {
                    // Expand enumerable into a list of parameters
                    if (names == null)
                        names = new StringBuilder();
                    names.Clear();
                    foreach (var val in (IEnumerable)arg)
                    {
                        var name = "@p" + (seed + paramCount++);
                        pairs.Add(Pair(name, val));
                        names.Append(name + ",");
                    }
                    // This guard keeps an empty enumerable from setting a negative length. An
                    // empty list therefore formats as an empty IN ().
                    if (names.Length > 0)
                        names.Length -= 1;
                    args[i] = names.ToString();
                }
                else
                {
                    var name = "@p" + (seed + paramCount++);
                    pairs.Add(Pair(name, arg));
                    args[i] = name;
                }
            }
            fmt = fmt.Fmt(args);
            return pairs;
        }

        public static List<T> QueryCol<T>(string s)
        {
            return QueryCol<T>(null, s);
        }
        /// <summary>
        /// A builder with no queued commands runs as one parameterized, cached query. Otherwise it
        /// is sent as an uncached batch, and the first column of every row is collected.
        /// </summary>
        public static List<T> QueryCol<T>(QueryBuilder query)
        {
            if (query.Cmds.Count == 0)
                return QueryCol<T>(query.Params, query.ToString());

            var list = new List<T>();
            var docs = Query(query);
            var rows = docs.Rows;
            if (rows.Count == 0)
                return list;

            for (int i = 0; i < rows.Count; ++i)
            {
                object col = rows[i][0];
                try
                {
                    // A direct cast is tried first, and PX.Convert handles values whose boxed type
                    // differs from T.
                    list.Add((T)col);
                }
                catch
                {
                    list.Add(PX.Convert<T>(col));
                }
            }
            return list;
        }


        public static List<T> QueryCol<T>(string fmt, params object[] args)
        {
            return QueryCol<T>(Parameterize(ref fmt, CleanupArgs(ref fmt, args)), fmt);
        }
        internal static List<T> QueryCol<T>(List<KeyValuePair<string, object>> args, string s)
        {
            var list = new List<T>();
            if (s.IsBlank())
                return list;
            // Cached in QCache's list slot. The Col flag asks the server for a single column.
            list.AddRange(QueryList(new QueryData(s, args) { Flags = QryFlags.Col }).Cast<T>());
            return list;
        }

        public static List<object> QueryRow(string s)
        {
            return QueryRow(null, s);
        }
        /// <summary>
        /// Only the first row is returned, with one entry per column. No rows gives an empty list.
        /// </summary>
        public static List<object> QueryRow(QueryBuilder query)
        {
            if (query.Cmds.Count == 0)
                return QueryRow(query.Params, query.ToString());

            var row = new List<object>();
            var docs = Query(query);
            var rows = docs.Rows;
            if (rows.Count == 0)
                return row;

            for (int c = 0; c < docs.Columns.Count; ++c)
                row.Add(rows[0][c]);
            
            return row;
        }

        public static List<object> QueryRow(string fmt, params object[] args)
        {
            return QueryRow(Parameterize(ref fmt, CleanupArgs(ref fmt, args)), fmt);
        }
        internal static List<object> QueryRow(List<KeyValuePair<string, object>> args, string query)
        {
            var row = new List<object>();
            if (query.IsBlank())
                return row;
            // The Row flag asks the server for a single row, and the result shares QCache's list
            // slot with column queries.
            row.AddRange(QueryList(new QueryData(query, args) { Flags = QryFlags.Row }).Cast<object>());
            return row;
        }

        public static DataTable Query(string s)
        {
            return Query(null, s);
        }
        /// <summary>
        /// The ids are prepended as argument 0, so {0} in fmt is the id list and any further
        /// arguments start at {1}. Beyond 1000 ids, each chunk is queried separately and its rows
        /// appended to one table.
        /// </summary>
        public static DataTable Query(string fmt, IEnumerable<Id> ids, params object[] args)
        {
            DataTable DoQuery(string h, Id[] arr, object[] i)
            {
                var list = new List<object>{ arr };
                if (i.IsBlank() == false)
                    list.AddRange(i);
                return Query(Parameterize(ref h, list.ToArray()), h);
            }
            
            var idarr = ids.ToArray();
            if (idarr.Length <= 1000)
                // IDs fit in single query
                return DoQuery(fmt, idarr, args);

            // Break IDs out into multiple queries, probably slower
            DataTable dt = null;
            for (int s = 0; s < idarr.Length; s += 1000)
            {
                var set = idarr.Skip(s).Take(1000).ToArray();
                var tbl = DoQuery(fmt, set, args);
                if (s == 0)
                    dt = tbl.Copy();
                else
                {
                    foreach (DataRow row in tbl.Rows)
                        dt.Rows.Add(row.ItemArray);
                }
            }
            return dt;
        }
        public static DataTable Query(string fmt, params object[] args)
        {
            // Unlike the QueryRow and QueryCol string overloads, this skips CleanupArgs, so an IN
            // list must be passed as one enumerable argument.
            return Query(Parameterize(ref fmt, args), fmt);
        }
        /// <summary>
        /// Batch queries are not cached. The builder is flushed so that every pending command is
        /// included.
        /// </summary>
        public static DataTable Query(QueryBuilder script)
        {
            script.Flush();

            var msg = Server.QueryBatch(new BatchQueryMsg(script.Cmds));
            return msg.Deserialize();
        }

        internal static DataTable Query(List<KeyValuePair<string,object>> args, string s)
        {
            // A blank query gives an empty table named "Data" rather than null.
            if (s.IsBlank())
                return new DataTable { TableName = "Data" };
            return Query(new QueryData(s, args));
        }

        internal static object QueryOne(List<KeyValuePair<string, object>> args, string s)
        {
            var qry = new QueryData(s, args);
            if (QCache.TryGet(qry, out object item))
                return item;
            // The server's answer is cached even when it is null, so a repeated miss within the
            // expiry window is not sent again.
            return QCache.Set(qry, Server.QueryOne(qry));
        }
        private static IList QueryList(QueryData query)
        {
            if (QCache.TryGet(query, out IList list))
                return list;
            return QCache.Set(query, Server.QueryList(query).ToList());
        }
        private static DataTable Query(QueryData query)
        {
            if (QCache.TryGet(query, out DataTable tbl))
                return tbl;
            
            // Queries are keyed by QueryData, so cache hits depend on how QueryData compares
            // statement text and parameters.
            tbl = Server.Query(new QueryMsg(query)).Deserialize();
            QCache.Set(query, tbl);
            return tbl;
        }

        /// <summary>
        /// The returned scope builds an ItemCache for T but never enables it. The only effect is
        /// that QCache is replaced by a 10-second cache until the scope is disposed.
        /// </summary>
        public static IDisposable EnableCache<T>()
        {
            return new CacheContext(typeof(T));
        }

        /// <summary>
        /// Clears the folder map and root after the server resets, so the next folder access
        /// reloads from the fresh database.
        /// </summary>
        public static void ResetDatabase(bool dropExisting)
        {
            Server.ResetDatabase(dropExisting);
            if (sFolders != null)
            {
                sFolders.Clear();
                sFolders = null;
            }
            mRoot = null;
        }

        internal static void RestoreTestBackup(string filepath)
        {
            // Does nothing outside test mode.
            if (BA.Testing == false)
                return;
            IPC.GetServer().Do(EDo.RestoreDB, filepath.ToB());
        }

        /// <summary>
        /// Returns false for an unknown user or a wrong password. On success it stores the user,
        /// passes the name to FX and acquires a session, but it does not raise UserSessionChanged,
        /// which Logout and Relogin do.
        /// </summary>
        public static bool Login(string user, string pass)
        {
            var usr = User.Get(user);
            if (usr == null)
                return false;

            if (usr.CheckPassword(pass))
            {
                mUser = usr;
                FX.SetUsername(user);
                AcquireSession();
                return true;
            }
            return false;
        }

        /// <summary>
        /// The payload is the user id (0 when nobody is signed in) followed by the application id.
        /// Without a SessionID, a session exported to the environment by SharedSession is tried
        /// first. Only when that yields nothing is the session id appended and AppSignOn sent. A
        /// successful reply is parsed as feature, term and new session id, and is kept whole in
        /// SessionData.
        /// </summary>
        public static (EFeature, ERes, int) AcquireSession()
        {
            var buffer = (mUser == null ? (Id)0 : mUser.ID).ToB().Add(BA.AppID.ToB());
            var cmd = EDo.AppSignOn;

            var sid = SessionID;
            // -1 marks "no result yet". It is replaced either by the shared-session path or by the
            // server reply.
            ERes res = (ERes)(-1);
            byte[] data = null;
            if (sid.IsBlank())
            {
                (sid, data) = SharedSession.Get();
                if (data.IsBlank() == false)
                    res = 0;
            }

            if (data.IsBlank())
            {
                buffer = buffer.Add(sid.ToB());
                (res, data) = Server.Do(cmd, buffer);
            }

            EFeature prod = 0;
            int term = 0;
            // On failure, or on an empty reply, the feature and term stay 0 and the previous
            // SessionID and SessionData are kept.
            if (res == ERes.Ok && data.Length > 0)
            {
                int retIdx = 0;
                prod = data.ToEnum<EFeature>(ref retIdx);
                term = data.ToN(ref retIdx);
                SessionID = data.ToS(retIdx);
                SessionData = data;
            }

            return (prod, res, term);
        }

        /// <summary>
        /// Only holds the ItemCache so that disposing the scope disposes it and restores the
        /// previous QCache.
        /// </summary>
        class CacheContext : IDisposable
        {
            ItemCache mCache;

            public CacheContext(Type type)
            {
                // Falls back to Document when the type is null or has no AuType.
                var aut = AuType.TryGet(type ?? typeof(Document)) ?? AuType.Get(typeof(Document));
                mCache = new ItemCache(aut);
            }

            public void Dispose()
            {
                mCache?.Dispose();
                mCache = null;
            }
        }

        /// <summary>
        /// Query results live in three slots (tables, lists, single values), and entities live in a
        /// separate dictionary keyed by (ID, profile). Each has its own lock, so query lookups and
        /// item lookups do not block each other. Every entry stores its own expiry time.
        /// </summary>
        class DataCache
        {
            static readonly bool Off;
            // Slots: 0 = tables, 1 = lists, 2 = single values
            readonly Dictionary<QueryData, (object Value, DateTime Expires)>[] QCaches =
            {
                new Dictionary<QueryData, (object Value, DateTime Expires)>(),
                new Dictionary<QueryData, (object Value, DateTime Expires)>(),
                new Dictionary<QueryData, (object Value, DateTime Expires)>()
            };
            readonly Dictionary<(Id, P), (IEntity Item, DateTime Expires)> Items = new Dictionary<(Id, P), (IEntity Item, DateTime Expires)>();
            /// <summary>
            /// Lifetime of each entry in milliseconds. The constructor always overwrites this
            /// default.
            /// </summary>
            readonly int Expiry = 100;
            readonly object _qsync = new object();
            readonly object _isync = new object();

            public DataCache(int expiry = 300)
            {
                Expiry = expiry;
            }

            /// <summary>
            /// Drops every query result and every entity. It is called after any write that may
            /// have changed data.
            /// </summary>
            public void Flush()
            {
                lock (_qsync)
                {
                    foreach (var qc in QCaches)
                        qc.Clear();
                }
                lock (_isync)
                    Items.Clear();
            }

            /// <summary>
            /// Once more than 32 entities are stored, expired ones are purged before the lookup. A
            /// hit needs a matching (id, profile), an expiry still in the future and an entry of
            /// type T. For example, an item stored at time t with a 300 ms expiry is served until t
            /// + 300 ms.
            /// </summary>
            public bool TryGet<T>(Id id, P profile, out T item) where T : IEntity
            {
                item = default(T);
                if (Off)
                    return false;

                lock (_isync)
                {
                    var cache = Items;
                    if (cache.Count > 0)
                    {
                        var now = DateTime.Now;
                        if (cache.Count > 32)
                        {
                            // Purge expired entries
                            cache.Where(x => x.Value.Expires < now).ToArray().ForEach(x => cache.Remove(x.Key));
                        }
                        if (cache.TryGetValue((id, profile), out var entry) && entry.Expires > now && entry.Item is T val)
                        {
                            item = val;
                            return true;
                        }
                    }
                }
                return false;
            }

            public bool TryGet(QueryData query, out DataTable table)
            {
                return TryGet<DataTable>(query, 0, out table);
            }

            public bool TryGet(QueryData query, out IList list)
            {
                return TryGet<IList>(query, 1, out list);
            }

            public bool TryGet(QueryData query, out object obj)
            {
                return TryGet<object>(query, 2, out obj);
            }

            public DataTable Set(QueryData query, DataTable table)
            {
                Set(query, table, 0);
                return table;
            }

            public IList Set(QueryData query, IList list)
            {
                Set(query, list, 1);
                return list;
            }

            public object Set(QueryData query, object obj)
            {
                Set(query, obj, 2);
                return obj;
            }

            /// <summary>
            /// Overwrites any entry with the same (ID, ProfileID), which also restarts its expiry.
            /// </summary>
            public T Set<T>(T item) where T : IEntity
            {
                if (Off)
                    return item;

                lock (_isync)
                    Items[(item.ID, item.ProfileID)] = (item, DateTime.Now.AddMilliseconds(Expiry));
                return item;
            }

            /// <summary>
            /// Expired entries are purged only after a miss and only when the slot holds more than
            /// 32 entries. The cast assumes each slot is filled only through the matching typed
            /// Set.
            /// </summary>
            bool TryGet<T>(QueryData query, int slot, out T value)
            {
                value = default(T);
                if (Off)
                    return false;

                lock (_qsync)
                {
                    var cache = QCaches[slot];
                    if (cache.Count > 0)
                    {
                        var now = DateTime.Now;
                        if (cache.TryGetValue(query, out var entry) && entry.Expires > now)
                        {
                            value = (T)entry.Value;
                            return true;
                        }
                        if (cache.Count > 32)
                        {
                            // Purge expired entries
                            cache.Where(x => x.Value.Expires < now).ToArray().ForEach(x => cache.Remove(x.Key));
                        }
                    }
                }
                return false;
            }

            void Set(QueryData query, object value, int slot)
            {
                if (Off)
                    return;

                lock (_qsync)
                    QCaches[slot][query] = (value, DateTime.Now.AddMilliseconds(Expiry));
            }
        }

        partial class BatchItemSaver : IDisposable
        {
            /// <summary>
            /// The open group of consecutive Exec statements. It is reset when a whole BatchQuery
            /// is queued, so later statements start a new group.
            /// </summary>
            BatchQuery mQuery;
            /// <summary>
            /// One active saver per thread. Work issued on other threads is not queued.
            /// </summary>
            [ThreadStatic]
            static BatchItemSaver It;
            /// <summary>
            /// mObjs keeps entities and query groups in the order they were issued. mEvents is a
            /// set, so equal events queued several times fire once.
            /// </summary>
            readonly HashSet<IEntity> mItems = new HashSet<IEntity>();
            readonly HashSet<EventData> mEvents = new HashSet<EventData>();
            readonly List<object> mObjs = new List<object>();

            public BatchItemSaver()
            {
                It = this;
            }

            /// <summary>
            /// It is cleared before SaveAll, so the saves and Execs that SaveAll performs run
            /// immediately instead of being queued again into this saver.
            /// </summary>
            public void Dispose()
            {
                It = null;
                SaveAll();
            }

            void SaveAll()
            {
                var keylookup = new Dictionary<P, Id>();
                foreach (var obj in mObjs)
                {
                    if (obj is IEntity item)
                    {
                        // Each queued entity gets an empty per-profile key map, just as a direct
                        // Save does.
                        keylookup.Clear();
                        DB.Save(item, keylookup);
                    }
                    else if (obj is BatchQuery query)
                    {
                        DB.DoExec(query);
                    }
                }
                // Events fire only after all writes have run, so listeners see the saved data.
                foreach (var ev in mEvents)
                    DB.DoFireEvent(ev);

                mItems.Clear();
                mObjs.Clear();
                mEvents.Clear();
            }

            internal static bool Add(EventData ev)
            {
                if (It == null)
                    return false;
                It.mEvents.Add(ev);
                return true;
            }

            /// <summary>
            /// Consecutive statements are grouped into one BatchQuery. For example, Exec A, Exec B,
            /// Exec(builder C) and Exec D leave mObjs as [Batch(A, B), C, Batch(D)].
            /// </summary>
            internal static bool Add(string s, List<KeyValuePair<string, object>> args)
            {
                if (It == null)
                    return false;

                var qry = new QueryData(s, args);
                if (It.mQuery == null)
                {
                    It.mQuery = new BatchQuery(new[] { qry });
                    It.mObjs.Add(It.mQuery);
                }
                else
                    It.mQuery.Qs.Add(qry);
                return true;
            }

            internal static bool Add(BatchQuery query)
            {
                if (It == null)
                    return false;
                // A whole script is queued as its own entry, and clearing mQuery keeps later
                // statements ordered after it.
                It.mObjs.Add(query);
                It.mQuery = null;
                return true;
            }
        }

        internal static int GetSeats(EApp app, bool all = true)
        {
            // The payload is the Core product, the app and a flag (1 for all, 0 otherwise). Any
            // non-zero result yields 0 seats.
            var buffer = EProduct.Core.ToB().Add(app.ToB());
            buffer = buffer.Add((all ? 1 : 0).ToB());
            var (res, data) = Server.Do(EDo.GetSeats, buffer);
            if (res != 0)
                return 0;

            return data.ToN(0);
        }

        static void FireSessionChanged()
        {
            UserSessionChanged?.Invoke(mUser == null ? (Id)0 : mUser.ID);
        }

        /// <summary>
        /// Clears the user and the update stamp, sets the process variable pxuserkey to "?", and
        /// re-acquires a session with user id 0. The current SessionID is kept and sent along.
        /// Listeners then receive id 0.
        /// </summary>
        public static void Logout()
        {
            // Clear current user
            mUser = null;
            mTSUpdate = null;
            Environment.SetEnvironmentVariable("pxuserkey", "?", EnvironmentVariableTarget.Process);


            AcquireSession();
            FireSessionChanged();
        }

        /// <summary>
        /// Same as Logout but leaves pxuserkey untouched, so a later Login() reads the same user
        /// name.
        /// </summary>
        public static void Relogin()
        {
            // Clear current user
            mUser = null;
            mTSUpdate = null;

            
            AcquireSession();
            FireSessionChanged();
        }

        internal static void Login()
        {
            // Credentials come from process environment variables, and a missing password is
            // treated as an empty string.
            var user = Environment.GetEnvironmentVariable("pxuserkey", EnvironmentVariableTarget.Process);
            var pass = Environment.GetEnvironmentVariable("pxpasskey", EnvironmentVariableTarget.Process) ?? "";

            Login(user, pass);
        }

        public static bool AcquireTaskLock(Int64 task, int duration)
        {
            // The payload is the task key followed by the duration. Only an Ok reply counts as
            // holding the lock.
            byte[] buffer = task.ToB().Add(duration.ToB());
            if (Server.Do(EDo.TaskGet, buffer).Item1 == ERes.Ok)
                return true;
            return false;
        }

        /// <summary>
        /// Sending a duration of 0 is how the lock is released.
        /// </summary>
        public static bool ReleaseTaskLock(Int64 task)
        {
            return AcquireTaskLock(task, 0);
        }

        public static bool CheckTaskLock(Int64 task)
        {
            if (Server.Do(EDo.TaskCheck, task.ToB()).Item1 == ERes.Ok)
                return true;
            return false;
        }

        /// <summary>
        /// For admins, the UPDATE matches whatever CheckedOut value the item currently holds.
        /// Others can only clear a row that is checked out. Zero affected rows returns false before
        /// any local change. After that, the local flag is cleared, the checkout record is removed,
        /// and an Updated event is fired only if that removal succeeds.
        /// </summary>
        public static bool CancelCheckout(this IWorkItem item)
        {
            var root = AuType.Get(item.GetType()).Table.Root;
            bool checkedOut = true;
            if (Vault.CheckPermissions(User, EPermit.Admin))
                checkedOut = item.CheckedOut;

            if (Exec("UPDATE " + root.Name + " SET CheckedOut='False' WHERE ID={0} AND CheckedOut={1}", item.ID, checkedOut) == 0)
                return false;

            PX.SetField(item, "CheckedOut", false);
            if (Dradetor.Checkout.Delete(item.ID, item.ProfileID))
            {
                FireEvent(root.Profile, item.ID, EventOp.Updated);
                return true;
            }
            return false;
        }

        public static bool Checkout(this IWorkItem item, string reason = null)
        {
            var root = AuType.Get(item.GetType()).Table.Root;
            // The condition on CheckedOut='False' makes this a compare-and-set: only an UPDATE
            // that finds the row not checked out affects a row and returns a non-zero count.
            if (Exec("UPDATE " + root.Name + " SET CheckedOut='True' WHERE ID={0} AND CheckedOut='False'", item.ID) == 0)
                return false;

            PX.SetField(item, "CheckedOut", true);
            // Without a reason, no checkout record is written and no event is fired.
            if (reason == null)
                return true;

            if (Dradetor.Checkout.Add(item.ID, item.ProfileID, reason))
            {
                FireEvent(root.Profile, item.ID, EventOp.Updated);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Ends the checkout the same way as CancelCheckout.
        /// </summary>
        public static bool Checkin(this IWorkItem item, string comments, byte[] data = null)
        {
            return CancelCheckout(item);
        }

        /// <summary>
        /// Returns false for a null or empty sequence, true when none of the items has a checkout
        /// row, and false if any row belongs to another user. All items are looked up with the
        /// first item's ProfileID.
        /// </summary>
        public static bool CanReadWrite(this IEnumerable<IWorkItem> items)
        {
            if (items == null)
                return false;

            // FirstOrDefault() gives null when the sequence is empty.
            var first = items.FirstOrDefault();
            if (first == null)
                return false;

            var rows = Query("SELECT ItemID, UserID FROM Checkouts WHERE ItemID IN ({0}) AND ItemType={1}", items.Select(x => x.ID), first.ProfileID).ToBags();
            // When a live cache exists for the type, its "CheckedOutBy" slot is updated. Every
            // item is first set to 0, then the returned rows overwrite that with the holder's user
            // id.
            if (ItemCache.TryGet(AuType.Get(first.GetType()), out ItemCache cache) && cache != null)
            {
                // Remember who has each item checked out
                var dict = cache.Get("CheckedOutBy");
                items.ForEach(x => dict[x.ID] = (Id)0);
                rows.ForEach(x => dict[x.GetID("ItemID")] = x.GetID("UserID"));
            }

            if (rows.IsBlank())
                return true;

            var user = User;
            if (rows.Any(x => !(x.GetID("UserID") == user.ID)))
                return false;
            return true;
        }

        public static string GetInstalledApps()
        {
            // An empty string is returned on any non-Ok reply.
            var (res, data) = Server.Do(EDo.GetInstalledApps, null);
            if (res != ERes.Ok)
                return "";
            return data.ToS();
        }

        /// <summary>
        /// This is a linear scan of the loaded folders, because the map is keyed by lineage. A
        /// folder found only in the database is added to the map under its lineage.
        /// </summary>
        public static Folder GetFolder(Id id)
        {
            LoadAllFolders();
            var folder = sFolders.Values.FirstOrDefault(x => x.ID == id);
            if (folder != null)
                return folder;

            folder = FetchOne<Folder>(id);
            if (folder != null)
                sFolders[folder.Lineage] = folder;
            return folder;
        }

        /// <summary>
        /// Trims the path, returns mRoot for "/" and strips trailing slashes, so "/Parts/" and
        /// "/parts" both find "/Parts" in the case-insensitive map. A database miss with ensure set
        /// creates the folder. Each missing ancestor is created first through the recursive call,
        /// and the chain stops with null if a parent cannot be resolved.
        /// </summary>
        public static Folder GetFolder(string path, bool ensure = false)
        {
            LoadAllFolders();
            path = path.Trim();
            if (path == "/")
                return mRoot;

            path = path.TrimEnd('/');
            if (sFolders.TryGetValue(path, out var folder))
                return folder;

            if ((folder = FetchOne<Folder>("Lineage={0}", path)) != null)
            {
                sFolders[folder.Lineage] = folder;
            }
            else if (ensure)
            {
                // Create missing folder, including parents
                var (name, parentPath) = DBPath.GetNameAndParent(path);
                var parent = parentPath.IsBlank() ? Root : GetFolder(parentPath, ensure);
                if (parent == null)
                    return null;

                folder = new Folder { Name = name, Lineage = path, FolderID = parent.ID, AuthorName = UserName };
                // The folder is registered before saving so a lookup during the save finds it; a
                // failed save takes it out again, so no later lookup gets a folder the database lacks.
                sFolders[path] = folder;
                try { Save(folder); } catch { sFolders.Remove(path); throw; }
            }
            return folder;
        }

        /// <summary>
        /// Loads every folder once, on the first folder lookup. The root is picked from the "/"
        /// entry only if it is not already set.
        /// </summary>
        static void LoadAllFolders()
        {
            if (sFolders != null)
                return;

            sFolders = new Dictionary<string, Folder>(StringComparer.OrdinalIgnoreCase);
            foreach (var folder in FetchAll<Folder>())
                sFolders[folder.Lineage] = folder;

            if (mRoot == null)
                sFolders.TryGetValue("/", out mRoot);
        }

        /// <summary>
        /// Does nothing if folders were never loaded. Otherwise it refetches the root, replaces
        /// mRoot only when its UID has changed, and drops the folder map so that the next lookup
        /// reloads all folders.
        /// </summary>
        public static void RefreshFolders()
        {
            if (sFolders == null)
                return;

            var root = FetchOne<Folder>(Root.ID);
            if (root.UID != mRoot.UID)
                mRoot = root;
            sFolders = null;
        }

        /// <summary>
        /// Exports the current session through process environment variables so that a later
        /// AcquireSession without a SessionID, via Get, can reuse it instead of signing on again.
        /// The exported data is a version number, an expiry as file time and then SessionData.
        /// Dispose removes the variables and restores the previous pxuserkey.
        /// </summary>
        class SharedSession : IDisposable
        {
            bool mShared;
            string mOldUser;

            const Int32 Version = 1;

            public SharedSession(int duration = 60)
            {
                // Without session data or a user, nothing is exported, and Dispose is then a no-op
                // because mShared stays false.
                if (SessionData.IsBlank() || User == null)
                    return;

                mShared = true;
                mOldUser = Environment.GetEnvironmentVariable("pxuserkey", EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("AegisSessionID", SessionID, EnvironmentVariableTarget.Process);
                var data = Version.ToB().Add(DateTime.Now.AddSeconds(duration).ToFileTime().ToB()).Add(SessionData);
                Environment.SetEnvironmentVariable("SessionData", Convert.ToBase64String(data), EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("pxuserkey", UserName, EnvironmentVariableTarget.Process);
            }

            public void Dispose()
            {
                if (!mShared)
                    return;

                Environment.SetEnvironmentVariable("AegisSessionID", null, EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("SessionData", null, EnvironmentVariableTarget.Process);
                Environment.SetEnvironmentVariable("pxuserkey", null, EnvironmentVariableTarget.Process);
                if (mOldUser != null)
                    Environment.SetEnvironmentVariable("pxuserkey", mOldUser, EnvironmentVariableTarget.Process);
                mShared = false;
            }

            /// <summary>
            /// Returns ("", empty) when the session id or the data variable is missing, when the
            /// version differs, or when the expiry has passed. Otherwise it returns the session id
            /// and the bytes after the version and expiry.
            /// </summary>
            internal static (string, byte[]) Get()
            {
                var buf = Array.Empty<byte>();
                var sid = Environment.GetEnvironmentVariable("AegisSessionID", EnvironmentVariableTarget.Process) ?? "";
                if (sid.IsBlank())
                    return (sid, buf);

                var encdata = Environment.GetEnvironmentVariable("SessionData", EnvironmentVariableTarget.Process);
                if (encdata.IsBlank())
                    return (String.Empty, buf);

                var data = Convert.FromBase64String(encdata);

                // First int 1 is version
                // Second DateTime is expiration
                if (data.IsBlank() == false)
                {
                    int idx = 0;
                    if (data.ToN(ref idx) != Version || DateTime.FromFileTime(data.ToL(ref idx)) < DateTime.Now)
                        return (String.Empty, buf);
                    buf = data.Slice(idx);
                }
                return (sid, buf);
            }
        }

        public static IDisposable CreateSharedSession(int duration = 60)
        {
            return new SharedSession(duration);
        }

        /// <summary>
        /// Holds a preloaded set of entities for one type, an id lookup and named side
        /// dictionaries, plus child caches for element types of descending-children fields.
        /// Constructing one swaps a 10-second DataCache into QCache. Enable makes it, and its
        /// children, visible to fetches through sLive. Dispose unregisters them and, for a
        /// top-level cache, restores the previous QCache. Top-level caches must therefore be
        /// disposed in reverse order of creation.
        /// </summary>
        public class ItemCache : IEnumerable, IDisposable
        {
            bool mDisposed;
            AuType mType;
            DataCache mCache;
            DataCache mPrev;
            ItemCache mParent;

            static object _sync = new object();

            /// <summary>
            /// An exact type match is tried first. Otherwise the first registered cache whose type
            /// is assignable from aut's type is used, so a cache for a base type serves lookups for
            /// derived types.
            /// </summary>
            internal static bool TryGet(AuType aut, out ItemCache batch)
            {
                batch = null;
                if (sLive.Count == 0)
                    return false;

                if (sLive.TryGetValue(aut, out batch))
                    return true;

                var typ = aut.Type;
                foreach (var kvp in sLive)
                {
                    if (kvp.Key.Type.IsAssignableFrom(typ))
                    {
                        batch = kvp.Value;
                        return true;
                    }
                }
                return false;
            }

            public static bool TryGet<T>(AuType aut, string slot, object key, out T value)
            {
                value = default(T);
                if (!TryGet(aut, out var cache))
                    return false;
                return cache.TryGet(slot, key, out value);
            }
            
            public static bool TryGet<T>(Id id, out T item) where T : IEntity
            {
                return TryGet(AuType.Get(typeof(T)), id, out item);
            }
            public static bool TryGet<T>(AuType aut, Id id, out T item) where T : IEntity
            {
                item = default(T);
                if (!TryGet(aut, out var batch))
                    return false;
                return batch.TryGetValue(id, out item);
            }

            public ItemCache(AuType aut)
            {
                mType = aut;
                mPrev = QCache;
                QCache = mCache = new DataCache(10000);
                var iface = typeof(IEntity);
                // For fields whose elements are entities, a child cache is created that shares
                // this cache's DataCache. The children are enabled and disposed together with this
                // one.
                foreach (var field in aut.AllFields.Where(x => x.Column.IsDescendant()))
                {
                    if (field.Column.IsDescendingChildren())
                    {
                        var elmTyp = field.MType.GetVectorElementType();
                        if (elmTyp != null && iface.IsAssignableFrom(elmTyp))
                        {
                            var descendantType = AuType.Get(elmTyp);
                            if (descendantType != null)
                                mDecendents.Add(new ItemCache(descendantType, this));
                        }
                    }
                }
            }
            /// <summary>
            /// Child caches reuse the parent's DataCache and never replace QCache themselves.
            /// </summary>
            private ItemCache(AuType aut, ItemCache parent)
            {
                mType = aut;
                mCache = parent.mCache;
                mParent = parent;
            }

            List<IEntity> mItems = new List<IEntity>();
            Dictionary<Id, IEntity> mLookup = new Dictionary<Id, IEntity>();

            Dictionary<string, IDictionary> mMisc = new Dictionary<string, IDictionary>();
            List<ItemCache> mDecendents = new List<ItemCache>();

            /// <summary>
            /// A repeated id replaces the lookup entry, while the enumeration list keeps both
            /// instances.
            /// </summary>
            public void Add(IEntity item)
            {
                mLookup[item.ID] = item;
                mItems.Add(item);
            }

            /// <summary>
            /// False when the slot or key is missing, or when the stored value is not a T.
            /// </summary>
            public bool TryGet<T>(string slot, object key, out T value)
            {
                value = default(T);
                if (!mMisc.TryGetValue(slot, out var dict))
                    return false;
                if (dict.Contains(key) == false)
                    return false;
                T val;
                var o = dict[key];
                if (o is T val2)
                    val = val2;
                else
                    return false;
                value = val;
                return true;
            }

            public void Set(string slot, object key, object value)
            {
                Get(slot)[key] = value;
            }

            /// <summary>
            /// Creates the slot dictionary on first use, so callers can write into it directly.
            /// </summary>
            public IDictionary Get(string slot)
            {
                if (!mMisc.TryGetValue(slot, out var dict))
                    mMisc[slot] = dict = new Dictionary<Object, object>();
                return dict;
            }

            public bool TryGetValue<T>(Id id, out T value)
            {
                value = default(T);
                if (mLookup.TryGetValue(id, out var item))
                {
                    if (item is T val)
                    {
                        value = val;
                        return true;
                    }
                }
                return false;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return mItems.GetEnumerator();
            }

            /// <summary>
            /// Safe to call twice. Children are disposed first, then this type is removed from
            /// sLive. Only the top-level cache restores the QCache it replaced.
            /// </summary>
            public void Dispose()
            {
                if (mDisposed)
                    return;
                mDisposed = true;

                mDecendents.ForEach(x => x.Dispose());
                lock (_sync)
                    sLive.Remove(mType);
                if (mParent == null)
                    QCache = mPrev;
            }

            internal void Enable()
            {
                lock(_sync)
                    sLive[mType] = this;

                mDecendents.ForEach(x => x.Enable());
            }
        }

        /// <summary>
        /// Builds a cache for T, reads each document's current RevisionID, and asks the server for
        /// the "_.px" content of all of them as one zip stream. Every entry is deserialized into a
        /// document, and the current database column values are then read over them. When the
        /// stream cannot be obtained, the cache is disposed and null is returned. On any read
        /// failure it is disposed and the exception rethrown. Callers must dispose the returned
        /// cache to restore QCache.
        /// </summary>
        public static ItemCache Load<T>(System.Collections.Generic.IEnumerable<Id> ids) where T : Document
        {
            var items = new ItemCache(AuType.Get(typeof(T)));

            // Blank ids still produce an enabled, empty cache, which the caller must dispose.
            if (ids.IsBlank())
            {
                items.Enable();
                return items;
            }
            var docrefs = new List<ContentRefMsg>();
            foreach (var row in DataUtil.ToBags(DB.Query("SELECT ID, RevisionID FROM Documents WHERE ID IN ({0})", ids)))
                docrefs.Add(new ContentRefMsg(row.Get("ID"), row.Get<short>("RevisionID"), PXUrl));

            var stm = Act.Try(() => Server.LoadBatch(docrefs));
            if (stm == null)
            {
                items.Dispose();
                return null;
            }
            try
            {
                using (stm)
                {
                    using (var zip = new ZipArchive(stm, ZipArchiveMode.Read))
                    {
                        foreach( var en in zip.Entries)
                        {
                            // Skips zero-length entries whose names end in a backslash, which are
                            // directory entries.
                            if (en.Length == 0 && en.FullName.EndsWith("\\"))
                                continue;
                            using (var entrm = en.Open())
                            {
                                var doc = LoadPX<T>(entrm);
                                if (doc == null)
                                    continue;
                                items.Add(doc);
                            }
                        }
                    }
                }
            }
            catch
            {
                items.Dispose();
                throw;
            }

            // Overlays the current column values from the database onto the deserialized documents
            // before they become visible to lookups.
            DB.ReadItems(items.Cast<T>().ToArray());
            items.Enable();
            return items;
        }

        const string PXUrl = "_.px";

        static T LoadPX<T>(Stream stm) where T : Document
        {
            if(stm == null)
                return default(T);
            var doc = AuStream.Load(stm);
            return (T)doc;
        }

        static void SavePX<T>(T item) where T : Document
        {
            using (var stm = new MemoryStream())
            {
                // PXUrl ends in "px", so AuStream serialization is the branch taken, and the
                // result is stored under PXUrl for the document's revision.
                if(PXUrl.EndsWith("px"))
                    AuStream.Save(item, stm);
                else
                    AuCurl.Save(item, stm, true);
                Save(stm, item.ID, item.RevisionID, PXUrl);
            }
        }

        static void Save(Stream stm, Id id, Int16 revision, string url)
        {
            DB.Save(stm, id, revision, url, null);
        }

        public static Stream Load(this Document doc, string url)
        {
            if (doc == null)
                return null;

            return DB.Load(doc.ID, doc.RevisionID, url);
        }

        public record UnsavedAttachment(string Url, byte[] Data, Nullable<int> TS);

        /// <summary>
        /// For a document flagged NoDBSave, the data is kept in the document's temporary storage as
        /// an UnsavedAttachment keyed by url instead of being written.
        /// </summary>
        public static void Save(this Document doc, byte[] data, string url=null, Nullable<int> ts = default)
        {
            if (doc == null)
                return;

            if (doc.GetTmp(ETmpFlag.NoDBSave))
            {
                doc.SetTmp(url, new UnsavedAttachment(url, data, ts));
                return;
            }
            using (var stm = new MemoryStream(data))
                doc.Save(stm, url, ts);
        }

        /// <summary>
        /// The content is always stored. A ts of 0 skips the metadata update, and a null ts means
        /// now. Bytes changes only for the main content (url null or "_"). The author is replaced
        /// when it is blank, or when the current user exists and is not an engine user. With no
        /// user, ?? true leaves a non-blank author alone.
        /// </summary>
        public static void Save(this Document doc, Stream stm, string url=null, Nullable<int> ts=default, string hash=null)
        {
            if (doc == null)
                return;

            Save(stm, doc.ID, doc.RevisionID, url, hash);
            if(ts != 0)
            {
                ts =  ts ?? TSNow;
                // For example, a null ts becomes TSNow, which is positive, so the row is updated.
                // The other two conditions only matter for non-positive stamps.
                if (ts > 0 || ts - doc.TSModified > 2 || (url == null && stm.CanSeek && stm.Length != doc.Bytes))
                {
                    if (url == null || url == "_")
                        doc.Bytes = (int)stm.Length;
                    doc.TSModified = ts.Value;
                    if (doc.AuthorName.IsBlank() || !(User?.IsEngine() ?? true))
                        doc.AuthorName = UserName;

                    // Goes through Exec, so inside a BatchSave this update is queued with the
                    // rest.
                    Exec("UPDATE Documents SET Bytes={1}, TSModified={2}, AuthorName={3} WHERE ID={0}",
                    doc.ID, doc.Bytes, doc.TSModified, doc.AuthorName);
                }
            }
        }

        public static byte[] GetThumbnail(this Document doc)
        {
            if (doc == null)
                return null;
            UInt64 rv = doc.RV;
            // The document's RV is passed by reference to the local thumbnail lookup, and only the
            // byte part of the result is returned.
            var res = Local.GetDocThumbnail(doc.ID, doc.RevisionID, ref rv);
            return res?.Item2;
        }

        public static async Task<byte[]> GetThumbnailAsync(this Document doc)
        {
            if (doc == null)
                return null;
            var res = await GetThumbnailAsync(doc.ID, doc.RevisionID);
            return res?.Item2;
        }

        /// <summary>
        /// Id 0 yields null without any lookup. Otherwise the lookup runs on the thread pool with a
        /// version of 0.
        /// </summary>
        public static async Task<Tuple<Int16, byte[]>> GetThumbnailAsync(Id id, Int16 revision)
        {
            if (id == 0)
                return null;
            return await Task.Run(() =>
            {
                UInt64 rv = 0;
                return Local.GetDocThumbnail(id, revision, ref rv);
            });
        }
        
        public static void SetThumbnail(this Document doc, byte[] data, Int16 format=1)
        {
            if (doc == null)
                return;
            DB.SetThumbnail(doc.ID, doc.RevisionID, data, format);
        }

        /// <summary>
        /// Returns null when the path is not an existing file. Otherwise it imports the CSV as a
        /// job or assembly and returns the first document that the import produced.
        /// </summary>
        public static Document AddJobOrAssembly(string csvfile, bool assembly = false, TmpDir tmpDir = null, IProgressMeter progress = null)
        {
            if (!csvfile.IsFile())
                return null;

            var import = assembly ? ENewJob.Assembly : ENewJob.Default;
            var docs = AddFiles(new[] { csvfile }, progress: progress, import: import, tmpDir: tmpDir);
            return docs.Item2.FirstOrDefault();
        }

        public static (int, int) AddParts(IEnumerable<string> files, ImportSettings set = null, IProgressMeter progress = null, ENewJob? import = null, Job newjob = null)
        {
            var (parts, docs) = AddFiles(files, set, progress, import, newjob);
            return (parts.Count, docs.Count);
        }

        /// <summary>
        /// Imports with per-part raw materials and returns the id and name of each created part.
        /// </summary>
        public static List<(Id ID, string Name)> AddParts(IEnumerable<string> files, Dictionary<string, RawMaterial> partsRMs)
        {
            var parts = AddFiles(files, null, null, null, null, null, partsRMs).Item1;
            return parts.Select(x => (x.ID, x.Name)).ToList();
        }

        /// <summary>
        /// Gets document by name and optional folder.
        /// </summary>
        public static T DocByName<T>(string name, Id folder = default(Id)) where T : Document
        {
            if (folder == 0)
                return FetchOne<T>("Name={0}", name);
            return FetchOne<T>("Name={0} AND FolderID={1}", name, folder);
        }

        public static (string Name, string Extn) GetPartNameAndExtn(string filepath)
        {
            string fn = Path.GetFileName(filepath);
            string extn = fn.GetPathExtn();
            string name = fn.GetPathWOExtn();
            // For names containing ".prt." in any case, one more suffix is stripped from the name,
            // and the extension is taken from that remaining name.
            if (fn.ContainsIC(".prt."))
                return (name.GetPathWOExtn(), name.GetPathExtn());

            return (name, extn);
        }

        public static void FireEvent(P profile, Dradetor.Net.EventOp op = Dradetor.Net.EventOp.Updated)
        {
            DB.FireEvent(new EventData { Op = op, ItemType = profile });
        }
        public static void FireEvent(P profile, Id id = default, Dradetor.Net.EventOp op = Dradetor.Net.EventOp.Updated)
        {
            DB.FireEvent(new EventData { ItemType = profile, Op = op, ItemID = id});
        }
        public static void FireEvent(Dradetor.Net.EventID ev, object item, Dradetor.Net.EventOp op = Net.EventOp.Ready)
        {
            DB.FireEvent(new EventData { Event = ev, Op = op, Item = item});
        }
        public static void FireMachineQChanged(int idMac, Dradetor.Net.EventOp op = Net.EventOp.Group)
        {
            DB.FireEvent(EventID.MachineQ, idMac, op);
        }
        /// <summary>
        /// Inside a BatchSave scope, the event is queued and fired after all queued writes.
        /// Otherwise it goes straight to the server.
        /// </summary>
        public static void FireEvent(EventData eventData)
        {
            if (BatchItemSaver.Add(eventData))
                return;
            DB.DoFireEvent(eventData);
        }

        static void DoFireEvent(EventData eventData)
        {
            Server.FireEvent(eventData);
        }

        /// <summary>
        /// Keeps a counter in Ints. A missing key is set to 1 and returns 1. Otherwise it retries a
        /// compare-and-set of old to old+1 up to 1000 times, re-reading the value after each
        /// conflict. For example, a counter at 41 becomes 42 and returns 42. When every attempt
        /// fails, 0 is returned.
        /// </summary>
        internal static Id NextID(string key)
        {
            var old = DB.Ints[key];
            if (old == null)
            {
                DB.Ints[key] = 1;
                return (Id)1;
            }
            for (int s = 0; s < 1000; ++s)
            {
                if (DB.Ints.SetFrom(key, old, old + 1))
                    return (Id)(old.Value + 1);
                old = DB.Ints[key];
            }
            return 0;
        }

        /// <summary>
        /// Builds an unsaved part in the root folder. data[4] names a material or raw material,
        /// data[5] holds a thickness or a raw material name, and data[6] holds an optional grain.
        /// For example, with data[4] "Steel" and data[5] "0.125", the thickness parses and
        /// FindRaw(0.125, grain) is used. When no raw material is found that way, data[4] is
        /// retried as a raw material name.
        /// </summary>
        static Part MakePart(string name, string file, string[] data)
        {
            var prt = new Part { Name = name, FolderID = DB.Root.ID, AuthorName = DB.UserName, CADPath = file, StateID = S.NA, LegacyPart = file.IsLegacyPart() };

            Material m= null;
            RawMaterial rm = null;
            string rmname = "";
            if (data != null && data.Length >= 5)
            {
                // Format is Matl, thick, grain
                rmname = data[4];
                if (data.Length >= 6)
                {
                    m = Material.Find(data[4]);
                    if (m != null)
                    { 
                        if (!float.TryParse(data[5], out var thick))
                            rm = m.FindRaw(data[5]);
                        else
                            rm = m.FindRaw(thick, data.Length >= 7 ? data[6] : null);
                    }
                }

                // Check raw material
                if (rm == null && !rmname.IsBlank())
                {
                    rm = RawMaterial.Find(rmname);
                    if (rm != null)
                        m = rm.Matl;
                }
            }

            if (rm != null)
            {
                prt.Material = m.Name;
                prt.Thickness = rm.Thickness;
                prt.RM = rm.Name;
                // The drawing's material text is kept in DwgMaterial only when it matched neither
                // the resolved raw material name nor the material name.
                if (!rmname.IsBlank() && prt.RM != rmname && prt.Material != rmname)
                    prt.DwgMaterial = rmname;
            }
            return prt;
        }

        class UploadItem
        {
            public Part Part;
            public bool Skip;
            public Dictionary<string,string> PPI;
        }

        /// <summary>
        /// Loads the layouts into a DBSet and deletes each layout's outputs through PEngine.
        /// </summary>
        internal static void DeleteLayoutOutputs(IEnumerable<Id> lytids)
        {
            var dbSet = new DBSet(true);
            dbSet.Lyts.Load(lytids);
            dbSet.Lyts.ForEach(x => PEngine.DeleteOutputs(x));
        }
    }
}
