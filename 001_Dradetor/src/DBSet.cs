/*
 * Keeps a per-instance, in-memory cache of database documents and hands out typed views of it.
 * Every DocSet created by one DBSet shares a single Id-to-Document dictionary and a single
 * case-insensitive path-to-Id map, so a document read through one view is cached for the others.
 * The constructor flag picks whether misses are filled through DB.Load or DB.Fetch. Each miss
 * first reads the document's ProfileID and then reads it as the matching concrete type.
 * EntityCache holds the generic look-up-or-fetch logic, and EntExtensions adds path templating and
 * name-based bulk loading on top.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Dradetor
{
	public class DBSet
	{
		private DocSet<Document> _Documents;
		private DocSet<Part> _Parts;
		private DocSet<Layout> _Lyts;
		private DocSet<Job> _Jobs;
		private DocSet<Assy> _Assy;

		/// <summary>
		/// Shared by every DocSet of this DBSet; it holds documents of any concrete type, so a view
		/// of one type filters on the way out.
		/// </summary>
		private readonly Dictionary<Id, Document> DocumentsCache = new Dictionary<Id, Document>();
		/// <summary>
		/// Case-insensitive keys, so "A/x" and "a/X" resolve to the same cached Id.
		/// </summary>
		private readonly Dictionary<string, Id> NameIDMap = new Dictionary<string, Id>(System.StringComparer.OrdinalIgnoreCase);

		public DBSet(bool loadDocs = false)
		{
			mLoad = loadDocs;
		}

		/// <summary>
		/// Each view is created on first access and reused after that; all of them capture this
		/// owner's shared cache and map.
		/// </summary>
		public DocSet<Document> Documents => _Documents ?? (_Documents = new DocSet<Document>(this));
		public DocSet<Part> Parts => _Parts ?? (_Parts = new DocSet<Part>(this));
		public DocSet<Job> Jobs => _Jobs ?? (_Jobs = new DocSet<Job>(this));
		public DocSet<Assy> Assy => _Assy ?? (_Assy = new DocSet<Assy>(this));
		public DocSet<Layout> Lyts => _Lyts ?? (_Lyts = new DocSet<Layout>(this));

		#region Docs (Orm)
		private readonly bool mLoad;

		public class DocSet<T>
			: IEnumerable<T>
			where T : Document
		{
			private readonly EntityCache<Id, Document> mImp;
			private readonly Dictionary<string, Id> mNameID;
			private readonly bool mLoad;

			public DocSet(DBSet owner)
			{
				mLoad = owner.mLoad;

				if (owner.mLoad)
				{
					// A single miss first tries the T-specific reader; if the stored type is not a
					// T, that gives null, and the Document-level reader then caches the document
					// under its real type anyway.
					mImp = new EntityCache<Id, Document>(d => d.ID, owner.DocumentsCache, id => LoadOne(id) ?? DocSet<Document>.LoadOne(id), LoadAll);
				}
				else
				{
					mImp = new EntityCache<Id, Document>(d => d.ID, owner.DocumentsCache, id => FetchOne(id) ?? DocSet<Document>.FetchOne(id), FetchAll);
				}

				mNameID = owner.NameIDMap;
			}

			#region Fetch
			private static T FetchOne(Id id)
			{
				var type = DB.Query<P>("SELECT ProfileID FROM Documents WHERE ID={0}", id);
				// A ProfileID of zero is treated as no document, so nothing is read.
				if (type == (P)0) return null;

				switch (type)
				{
					case P.Assy: return DB.FetchOne<Assy>(id) as T;
					case P.Part: return DB.FetchOne<Part>(id) as T;
					case P.Lyt: return DB.FetchOne<Layout>(id) as T;
					case P.Job: return DB.FetchOne<Job>(id) as T;
					case P.Component: return DB.FetchOne<Component>(id) as T;
					default: return DB.FetchOne<T>(id);
				}
			}
			private static IEnumerable<T> FetchAll(IEnumerable<Id> ids)
			{
				var rows = DB.Query("SELECT ProfileID,ID FROM Documents WHERE ID IN ({0})", ids);
				return Fetch(rows.ToBags());
			}
			/// <summary>
			/// Groups rows by ProfileID so each concrete type is read in one batch. OfType&lt;T&gt;
			/// then drops documents that are not a T. Returns null, not an empty list, when given
			/// no rows.
			/// </summary>
			private static IEnumerable<T> Fetch(List<Bag> bags)
			{
				if (bags.IsBlank()) return null;
				var items = new List<T>();

				foreach (var row in bags.GroupBy(x => x.Get<P>("ProfileID")))
				{
					var guids = row.Select(g => g.Get<Id>("ID"));
					switch (row.Key)
					{
						case P.Assy:
							items.AddRange(DB.Fetch<Assy>(guids).OfType<T>());
							break;
						case P.Part:
							items.AddRange(DB.Fetch<Part>(guids).OfType<T>());
							break;
						case P.Lyt:
							items.AddRange(DB.Fetch<Layout>(guids).OfType<T>());
							break;
						case P.Job:
							items.AddRange(DB.Fetch<Job>(guids).OfType<T>());
							break;
						case P.Component:
							items.AddRange(DB.Fetch<Component>(guids).OfType<T>());
							break;
						default:
							items.AddRange(DB.Fetch<T>(guids));
							break;
					}
				}
				return items;
			}
			#endregion
			#region Load
			private static T LoadOne(Id id)
			{
				var type = DB.Query<P>("SELECT ProfileID FROM Documents WHERE ID={0}", id);
				if(type == (P)0) return null;

				switch (type)
				{
					case P.Assy: return DB.Load<Assy>(id) as T;
					case P.Part: return DB.Load<Part>(id) as T;
					case P.Lyt: return DB.Load<Layout>(id) as T;
					case P.Job: return DB.Load<Job>(id) as T;
					case P.Component: return DB.Load<Component>(id) as T;
					default: return DB.Load<T>(id);
				}
			}
			private static IEnumerable<T> LoadAll(IEnumerable<Id> ids)
			{
				var rows = DB.Query("SELECT ProfileID,ID,StateID FROM Documents WHERE ID IN ({0})", ids);
				return Load(rows.ToBags());
			}
			private static IEnumerable<T> Load(List<Bag> bags)
			{
				if (bags.IsBlank()) return null;
				var items = new List<T>();

				// Only rows with a non-zero StateID go through DB.Load; the rest are collected
				// below and read with Fetch instead.
				foreach (var row in bags.Where(x => x.Get<S>("StateID") != 0).GroupBy(x => x.Get<P>("ProfileID")))
				{
					var guids = row.Select(g => g.Get<Id>("ID"));
					switch (row.Key)
					{
						case P.Assy:
							Add(DB.Load<Assy>(guids));
							break;
						case P.Part:
							Add(DB.Load<Part>(guids));
							break;
						case P.Lyt:
							Add(DB.Load<Layout>(guids));
							break;
						case P.Job:
							Add(DB.Load<Job>(guids));
							break;
						case P.Component:
							Add(DB.Load<Component>(guids));
							break;
						default:
							Add(DB.Load<T>(guids));
							break;
					}
				}

				var unknowns = bags.Where(x => x.Get<S>("StateID") == 0).ToList();
				// The ItemCache returned by DB.Load is disposed as soon as its T items are copied
				// out.
				void Add(DB.ItemCache cache)
				{
					using(cache) items.AddRange(cache.OfType<T>());
				}

				if (unknowns.Any())
				{
					items.AddRange(Fetch(unknowns));
				}

				return items;
			}
			#endregion

			#region Select (Getters)
			/// <summary>
			/// Yields null when the cached document is of another type, even though it stays in the
			/// shared cache.
			/// </summary>
			public T this[Id id] => mImp[id] as T;

			public T this[string name] => ByPath(name);

			/// <summary>
			/// Resolves a path by first checking the path map. On a miss it splits the path into
			/// name and parent folder and looks the name up inside that folder. Only a found
			/// document is remembered in the map, so unknown paths are queried again on every call.
			/// </summary>
			private T ByPath(string path)
			{
				if (path.IsBlank()) return null;
				if (mNameID.TryGetValue(path, out var id)) return this[id];

				var (name, dir) = DBPath.GetNameAndParent(path);

				Folder folder = DB.GetFolder(dir);
				if (folder == null) return null;

				// In load mode the Id goes through the cache indexer, which already stores the
				// document; in fetch mode the document is stored by the Set call below.
				var doc = mLoad
					? (T)mImp[DB.Query<Id>("SELECT ID FROM Documents WHERE FolderID={0} AND Name={1}", folder.ID, name)]
					: DB.FetchOne<T>("FolderID={0} AND Name={1}", folder.ID, name);

				if (doc != null)
				{
					mNameID[path] = doc.ID;
					if (!mLoad) Set(doc);
				}

				return doc;
			}

			public IEnumerable<T> this[IEnumerable<Id> ids] => mImp[ids].OfType<T>();

			public void Set(T doc) => mImp.Set(doc);
			public void Set(IEnumerable<T> docs) => mImp.Set(docs);
			/// <summary>
			/// Caches every document in the folder and in every folder whose Lineage starts with
			/// this folder's Lineage, and records a Lineage/Name path for each.
			/// </summary>
			public void Set(string dir)
			{
				var folder = DB.GetFolder(dir);
				if (folder == null) return;

				var pattern = folder.Lineage + "%";
				var rows = DB.Query("SELECT ID, ProfileID FROM Documents WHERE FolderID IN (SELECT ID FROM Folders WHERE Lineage LIKE {0})", pattern);
				var results = Fetch(rows.ToBags());
				if (results == null) return;

				Folder cached = folder;
				// Sorting by FolderID lets consecutive items in the same folder reuse one folder
				// lookup instead of querying it per document.
				foreach (var item in results.OrderBy(x => x.FolderID))
				{
					if(item.FolderID != cached.ID)
					{
						cached = DB.GetFolder(item.FolderID);
					}
					if (cached != null) mNameID[cached.Lineage + '/' + item.Name] = item.ID;
				}

				Set(results);
			}
			public void Load(IEnumerable<Id> ids) => mImp.Load(ids);
			#endregion

			#region Props
			/// <summary>
			/// Returns 0 when the document is missing or is not a T.
			/// </summary>
			public P GetProfileID(Id docid) => (this[docid] as Document)?.ProfileID ?? 0;
			#endregion

			#region Enumerable
			public IEnumerator<T> GetEnumerator()
			{
				return mImp.OfType<T>().GetEnumerator();
			}
			/// <summary>
			/// Unlike the generic enumerator, this one yields every cached document of any type.
			/// </summary>
			IEnumerator IEnumerable.GetEnumerator()
			{
				return mImp.GetEnumerator();
			}
			#endregion
		}
		#endregion

		#region Entity
		private class EntSet<T>
			where T : class, IEntity
		{
			/// <summary>
			/// Unless a store is passed in, each EntSet gets its own dictionary, separate from the
			/// documents cache.
			/// </summary>
			private readonly EntityCache<Id, IEntity> mCache;

			public EntSet(DBSet owner, Dictionary<Id, IEntity> store = null)
			{
				if (store == null) store = new Dictionary<Id, IEntity>();
				mCache = new EntityCache<Id, IEntity>(
					d => (EntExtensions.GetID(d)),
					store, DB.FetchOne<T>, ids => DB.Fetch<T>(ids)
				);
			}

			public T this[Id id] => mCache[id] as T;

			public IEnumerable<T> this[IEnumerable<Id> ids] => mCache[ids].OfType<T>();

			public void Set(T doc) => mCache.Set(doc);
			public void Set(IEnumerable<T> docs) => mCache.Set(docs);
			public void Load(IEnumerable<Id> ids) => mCache.Load(ids);
		}

		#endregion

		#region Cache
		private class EntityCache<K, V>
			: IEnumerable<V>
			where V : class
		{
			private readonly System.Func<V, K> mKeyMapper;
			private readonly Dictionary<K, V> mCache;

			private readonly System.Func<K, V> mFetchOne;
			private readonly System.Func<IEnumerable<K>, IEnumerable<V>> mFetchMore;

			public EntityCache(
				System.Func<V, K> fnMap,
				Dictionary<K, V> cache,
				System.Func<K, V> fnFetchOne,
				System.Func<IEnumerable<K>, IEnumerable<V>> fnFetchMore
			)
			{
				mKeyMapper = fnMap;
				mCache = cache;
				mFetchOne = fnFetchOne;
				mFetchMore = fnFetchMore;
			}

			/// <summary>
			/// Whatever the fetch returns is stored, null included, so a key that gave null keeps
			/// giving null without another query.
			/// </summary>
			public V this[K key] =>
				(mCache.TryGetValue(key, out var item)) ? item :
				(mCache[key] = mFetchOne(key));

			/// <summary>
			/// Lazy: nothing is fetched until enumerated. Cached items are yielded first, in key
			/// order. All misses are then fetched in one batch and yielded in the order the fetch
			/// returns them; null results are skipped and not cached.
			/// </summary>
			public IEnumerable<V> this[IEnumerable<K> keys]
			{
				get
				{
					List<K> unknowns = null;
					foreach (var key in keys)
					{
						if (mCache.TryGetValue(key, out var item))
						{
							yield return item;
						}
						else
						{
							if (unknowns == null) unknowns = new List<K>();
							unknowns.Add(key);
						}
					}
					if (unknowns != null)
					{
						foreach (var item in mFetchMore(unknowns))
						{
							if (item != null)
							{
								mCache[mKeyMapper(item)] = item;
								yield return item;
							}
						}
					}
				}
			}

			public void Set(V val) => mCache[mKeyMapper(val)] = val;
			/// <summary>
			/// Null values are skipped; an existing entry with the same key is overwritten.
			/// </summary>
			public void Set(IEnumerable<V> vals) => vals.NonNull().ForEach(v => mCache[mKeyMapper(v)] = v);
			/// <summary>
			/// Fetches only keys not already cached, as one batch. Unlike the indexers, it returns
			/// nothing.
			/// </summary>
			public void Load(IEnumerable<K> keys)
			{
				if (keys == null) return;
				keys = keys.Where(k => !mCache.ContainsKey(k));
				if (keys.IsBlank()) return;

				foreach (var item in mFetchMore(keys))
				{
					if (item != null) mCache[mKeyMapper(item)] = item;
				}
			}

			#region Enumerable

			public IEnumerator<V> GetEnumerator()
			{
				return mCache.Select(x => x.Value).GetEnumerator();
			}
			IEnumerator IEnumerable.GetEnumerator()
			{
				return mCache.Select(x => x.Value).GetEnumerator();
			}
			#endregion
		}
		#endregion
	}

	#region Extensions
	public static class EntExtensions
	{
		/// <summary>
		/// Reads the field named "ID" through GetField.
		/// </summary>
		public static Id GetID(this IEntity item) => item.GetField<Id>("ID");

		public static string ExpandPath(this Part P, string path, int mcid, EnvSettings set) => ExpandPath(path, set, mcid, P.Material, P.Thickness, P.RM);
		public static string ExpandPath(this Layout L, string path, EnvSettings set) => ExpandPath(path, set, L.MachineID, L.Material, L.Thickness, L.RM);
		/// <summary>
		/// The machine-specific expansion by PX runs first, then the tokens are replaced. For
		/// example, thickness 2.5 in the configured unit with IODecimals 2 could turn "$THICKNESS"
		/// into "2.50". A null RM removes the "$RM" token.
		/// </summary>
		private static string ExpandPath(string path, EnvSettings set, int mcid, string mtl, float thk, string rm)
		{
			if (path.IsBlank()) return path;
			path = PX.ExpandPath(path, mcid);
			if (path.Contains("$MATERIAL"))
				path = path.Replace("$MATERIAL", mtl);
			if (path.Contains("$THICKNESS"))
				path = path.Replace("$THICKNESS", $"{thk.ToUnit(set.Unit, (int)set.IODecimals)}");
			if (path.Contains("$RM"))
				path = path.Replace("$RM", rm ?? "");

			return path;
		}

		/// <summary>
		/// A Garnish counts as blank if it is null or its GarnishID is Unknown.
		/// </summary>
		public static bool IsBlank(this Garnish g) => g.IsNull() || g.GarnishID == Garnish.Unknown;

		/// <summary>
		/// Drops names already matched, ignoring case, by a cached T. The rest are looked up in one
		/// query, loaded into the cache, and their content revision is updated. Only the newly
		/// found names are returned; names with no row are absent. Distinct uses the default
		/// comparer, so names that differ only in case both reach the query.
		/// </summary>
		public static Dictionary<string, Id> LoadByName<T>(this DBSet.DocSet<T> docs, IEnumerable<string> names)
				where T : Document
		{
			names = names
				.Where(name => !docs.Any(x => x.Name.EqualsIC(name)))
				.Distinct().ToList();

			if (names.IsBlank()) return new Dictionary<string, Id>(System.StringComparer.OrdinalIgnoreCase);

			var loaded = DB.Query("SELECT ID, Name FROM Documents WHERE Name IN ({0})", names)
				.ToBags()
				.ToDict(
					x => x.GetS("Name"), //Key
					x => x.GetID("ID"), //Val
					System.StringComparer.OrdinalIgnoreCase
				);

			if (!loaded.IsBlank())
			{
				docs.Load(loaded.Values);
				DB.UpdateContentRev(docs);
			}

			return loaded;
		}
	}
	#endregion
}
