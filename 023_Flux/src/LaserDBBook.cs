/*
 * Keeps one laser cutting parameter database per machine, made of pages that are matched to a
 * material, thickness, film and surface treatment. Get builds each book once and caches it: it
 * loads the factory file and applies the user file's per-page changesets and extra pages. Save
 * works the other way, pruning the book against the factory book so that only differences and
 * user-added pages are written. Lookups filter pages by the machine's excluded focal lengths, and
 * page usage counts are kept in a separate text file.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;

namespace Flux
{
	public class LaserDBBook : ISheafSite
	{
		public LaserDBBook(string macId, int[] ccField, int[] pcField, int[] ecField)
		{
			MachineID = macId;
			CCField = ccField;
			PCField = pcField;
			ECField = ecField;
		}

		/// <summary>
		/// Builds an empty book that shares the reference's field-order arrays; only the array
		/// references are assigned.
		/// </summary>
		private LaserDBBook(LaserDBBook reference, string macId)
		{
			MachineID = macId;
			CCField = reference.CCField;
			PCField = reference.PCField;
			ECField = reference.ECField;
		}

		private LaserDBBook() { }


		public IEnumerable<LaserDBPage> AllowedPages
		{
			get
			{
				var cutDef = Machine.Cut;
				// The filter is re-evaluated on every access, so a change to the machine's cut
				// definition takes effect at once.
				if (cutDef.ExcludedFocalLengths.Any())
					return Pages.Where(a => !cutDef.ExcludedFocalLengths.Any(f => (f).EQ(a.FocalLength)));

				return Pages;
			}
		}

		public CutMachine Machine => CutMachine.Get(MachineID);
		public string MacId => MachineID;

		public IEnumerable<Material> SupportedMaterial
		{
			get
			{
				// Materials that Material.Find cannot resolve are dropped. Any material whose
				// BendAlias points to a found one is also listed as supported.
				var baseMaterial = AllowedPages.Select(a => a.Material).Distinct().Select(a => Material.Find(a)).NonNull().ToArray();
				var aliasMaterial = Material.All.Where(mat => mat.BendAlias > 0 && baseMaterial.Any(bmat => bmat.Id == mat.BendAlias));

				return baseMaterial.Concat(aliasMaterial);
			}
		}

		public int GetNextPageId()
		{
			// Post-increment hands out the current value, so a fresh book's first id is
			// UserPageIdStart (100001); MergeUserChanges and CreatePrunedDB carry the counter
			// forward.
			return mNextPageId++;
		}

		internal Dictionary<string, int> LTTUsageDict => _lttUsage ??= LoadLTTUsageData();

		public IEnumerable<LaserDBPage> GetPagesFor(Material mat, double thickness, Sheaf.EFilm film, Sheaf.ETreatment surfaceTreatment)
		{
			// An aliased material is looked up under its target's pages, falling back to itself
			// when the target id is unknown.
			if (mat.BendAlias > 0) mat = Material.FindById(mat.BendAlias) ?? mat;    // Vorsicht mit Zyklen!
			var matThick = (float)thickness;
			// Thickness must match within 0.01 and film and treatment exactly; results are ordered
			// by the page's own comparison.
			return AllowedPages.Where(a => a.Material.EqualsIC(mat.Name) && (a.Thickness).EQ(matThick, 0.01) && a.Film == film && a.SurfaceTreatment == surfaceTreatment)
				.OrderBy(a => a);
		}

		/// <returns>null if no page is configured for the material.</returns>
		public List<LaserDBPage> GetLenientPagesFor(Material mat, double thickness, Sheaf.EFilm film, Sheaf.ETreatment surfaceTreatment, out int bestPageUsageCount)
		{
			if (mat.BendAlias > 0) mat = Material.FindById(mat.BendAlias) ?? mat;    // Vorsicht mit Zyklen!
			var matThick = (float)thickness;
			var hasFilm = film != Sheaf.EFilm.None;
			var matPages = AllowedPages.Where(a => a.Material.EqualsIC(mat.Name));
			List<LaserDBPage> rslt = new();
			bestPageUsageCount = 0;
			if (!matPages.Any())
				return null;                // material not supported at all

			// Find pages with exact or similar thickness.
			IEnumerable<LaserDBPage> pages;
			// The relative tolerance doubles each round (0.05, 0.1, 0.2, …), but the absolute
			// floor of 1 means the first round already accepts pages within 1 of the request. The
			// loop ends once any page matches, and matPages is known to be non-empty.
			for (double threshold = 0.05; ; threshold *= 2)
			{
				pages = matPages.Where(a => (a.Thickness).EQ(matThick, Math.Max(1, a.Thickness * threshold))).ToList();
				if (pages.Any())
					break;
			}

			List<(LaserDBPage, int)> pook = pages.Select(page =>
			{
				// Lower scores are better. Thickness counts 10000 per unit unless it is within
				// 0.01, a page without the wanted film adds 5, an unwanted film adds 500 and a
				// different treatment adds 1500. For example, asking for 2.0 with film: a 2.0 page
				// without film scores 5, and a 2.1 page with film scores about 1000.
				int diff = (page.Thickness).EQ(matThick, 0.01) ? 0 : (int)(Math.Abs(matThick - page.Thickness) * 10000F);
				if (hasFilm)
				{
					if (page.Film == Sheaf.EFilm.None)
						diff += 5;
				}
				else
				{
					if (page.Film != Sheaf.EFilm.None)
						diff += 500;
				}
				if (page.SurfaceTreatment != surfaceTreatment)
					diff += 1500;
				return (page, diff);
			}).ToList();

			pook.Sort((a, b) =>
			{
				if (a.Item2 < b.Item2) return -1;
				if (a.Item2 > b.Item2) return 1;

				// Ties on score fall back to the page ordering, so equal candidates always come
				// out in the same order.
				return a.Item1.CompareTo(b.Item1);     // Stets identisches Ergebnis beim Suchen liefern
			});

			if (pook.Count > 0)
			{
				bestPageUsageCount = pook[0].Item1.GetUsageCount();
			}

			// show some alternatives
			HashSet<int> diffs = new();
			foreach (var item in pook)
			{
				var page = item.Item1;
				var diff = item.Item2;
				// Scores are bucketed by tens, so a film mismatch alone (5) still counts as bucket
				// 0. Once a bucket-0 page is taken, the first non-zero bucket ends the list.
				// Otherwise pages are added until a fourth distinct bucket appears. For example,
				// buckets 50,100,100,150,200 yield four pages and stop at 200, while buckets
				// 0,0,100 yield two pages.
				var dd = diff / 10;
				if (dd != 0)
				{
					if (diffs.Contains(0))
						break;

					if (!diffs.Contains(dd) && diffs.Count >= 3)
						break;
				}
				rslt.Add(page);
				diffs.Add(dd);
			}

			return rslt;
		}

		public LaserDBPage GetDefaultPage(Material mat, double thickness, Sheaf.EFilm film, Sheaf.ETreatment surfaceTreatment)
		{
			return GetPagesFor(mat, thickness, film, surfaceTreatment).FirstOrDefault();
		}

		public LaserDBPage GetBestPage(Material mat, double thickness, Sheaf.EFilm film, Sheaf.ETreatment surfaceTreatment)
		{
			var alts = GetLenientPagesFor(mat, thickness, film, surfaceTreatment, out _);

			return alts?.FirstOrDefault();
		}

		public int GetCCFieldIndex(LaserDBField.EFields field)
		{
			lock (_locker)
			{
				if (_ccFieldIndexes == null)
				{
					// The reverse lookup from field value to column position is built once under
					// the static lock and then read without locking.
					_ccFieldIndexes = BA.MakeArray<byte>(255, 16);
					for (int i = 0; i < CCField.Length; i++)
						_ccFieldIndexes[CCField[i]] = (byte)i;
				}
			}

			return _ccFieldIndexes[(int)field];
		}

		public int GetPCFieldIndex(LaserDBField.EFields field)
		{
			lock (_locker)
			{
				if (_pcFieldIndexes == null)
				{
					_pcFieldIndexes = BA.MakeArray<byte>(255, 16);
					for (int i = 0; i < PCField.Length; i++)
						_pcFieldIndexes[PCField[i]] = (byte)i;
				}
			}

			return _pcFieldIndexes[(int)field];
		}

		public bool HasPagesForMaterial(string materialName)
		{
			// Matches the name exactly, without the alias redirection or case-insensitive
			// comparison used by the page lookups.
			return AllowedPages.Any(a => a.Material == materialName);
		}

		public void Save()
		{
			// Unless the machine uses an imported database, only the differences from the factory
			// book are written, and Get reapplies them through MergeUserChanges.
			var pruned = Machine.UseImportedDB ? this : CreatePrunedDB(GetFactoryDB(MachineID.ToInt()), this);
			using var stream = BA.OpenWrite(@"mc:" + MachineID + @"/cutdbUser.curl");
			AuCurl.Save(pruned, stream);
			Hub.ConfigChanged();
		}

		/// <returns>filename</returns>
		public string SaveFactory()
		{
			string filename = @"X:/Data/Archive/Machines/" + MachineID + @"/cutdbFactory.curl";
			using var stream = BA.OpenWrite(filename);
			AuCurl.Save(this, stream);
			return filename;
		}

		/// <summary>
		/// Sets ids so that they match those of pages with the same name in a reference database.
		/// </summary>
		public void SynchIds(LaserDBBook reference)
		{
			// ToDictionary throws if the reference has two pages with the same name.
			var referenceDictionary = reference.Pages.ToDictionary(page => page.PageName);
			var nowPages = new List<LaserDBPage>();
			// Unmatched pages are numbered above every id in the reference book.
			int highestIdSoFar = reference.Pages.Select(p => p.Id).DefaultIfEmpty(0).Max();
			foreach (var page in Pages)
			{
				if (referenceDictionary.TryGetValue(page.PageName, out var referencePage))
					page.Id = referencePage.Id;
				else
					nowPages.Add(page);
			}
			
			foreach (var page in nowPages)
			{
				page.Id = ++highestIdSoFar;            // New pages are allocated with new ids
			}
		}

		/// <summary>
		/// Copies all user settings from reference database to current database (this).
		/// Does not copy dynamically updated data like usage counts.
		/// Must be called after SynchId.
		/// </summary>
		public void CopySettingsFrom(LaserDBBook reference)
		{
			var pages = Pages.ToDictionary(a => a.Id);
			foreach (var refPage in reference.Pages)
			{
				if (pages.TryGetValue(refPage.Id, out var page))
				{
					// A blank page or condition settings dictionary in the reference leaves the
					// current one untouched, while GeomSize and Layer are always copied for
					// matching conditions.
					if (!refPage.SHDict.IsBlank())
						page.SHDict = new(refPage.SHDict);
					foreach (var refCond in refPage.Conds)
					{
						var cond = page.Conds.FirstOrDefault(a => a.Id == refCond.Id);
						if (cond != null)
						{
							if (!refCond.SHDict.IsBlank())
								cond.SHDict = new (refCond.SHDict);

							cond.GeomSize = refCond.GeomSize;
							cond.Layer = refCond.Layer;
						}
					}
				}
			}
		}

		public override string ToString()
		{
			return $"LaserDBBook({MachineID}): {Pages.Count} pages";
		}

		internal void Used(LaserDBPage ltt)
		{
			// Counts are neither changed nor written under testing or the developer flag.
			if (BA.Testing || BA.DeveloperMC)
				return;

			var lttUse = LTTUsageDict;
			if (!lttUse.TryGetValue(ltt.PageName, out var count))
				count = 0;

			// Each use rewrites the whole usage file.
			lttUse[ltt.PageName] = count + 1;
			SaveLTTUsageData();
		}


		public readonly List<LaserDBPage> Pages = new List<LaserDBPage>();
		public readonly List<LaserPageChangeset> Changes = new List<LaserPageChangeset>();
		private string MachineID;

		/// <summary>
		/// Records how one page differs from its factory version so that only the difference has to
		/// be stored in the user file.
		/// </summary>
		public class LaserPageChangeset
		{
			private LaserPageChangeset() { }

			// create factory changeset
			private LaserPageChangeset(LaserDBPage page, List<LaserCondChangeset> condChanges)
			{
				mPageId = page.Id;
				if (page.SHDict != null)
					mSettings = new(page.SHDict);
				mCondChanges = condChanges;
			}

			public static LaserPageChangeset Create(LaserDBPage factory, LaserDBPage current)
			{
				// Conditions are paired by index, so the current page is expected to have its
				// conditions in factory order.
				var condChanges = IntExtensions.Generate(factory.Conds.Count).Select(i => LaserCondChangeset.Create(factory.Conds[i], current.Conds[i])).NonNull().ToList();
				if (condChanges.Any() || !factory.SHDict.EQ(current.SHDict))
					return new(current, condChanges);
				else
					return null;
			}

			public int PageId => mPageId;

			public void Apply(LaserDBPage page)
			{
				if (page.Id != mPageId)
					Debug.WarnOnce("Laser page Id does not match");

				// Settings are replaced as a whole, including with null, and a fresh dictionary is
				// made so the changeset and the page never share one.
				page.SHDict = (mSettings == null) ? null : new(mSettings);

				foreach (var cond in page.Conds)
				{
					// Conditions without a matching changeset keep their factory values.
					var condChange = mCondChanges.FirstOrDefault(a => a.CondId == cond.Id);
					condChange?.Apply(cond);
				}
			}

			private int mPageId;
			private Dictionary<SH, object> mSettings;
			private List<LaserCondChangeset> mCondChanges;
		}

		public class LaserCondChangeset
		{
			private LaserCondChangeset()
			{ }

			private LaserCondChangeset(LaserCondition cond)
			{
				mCondId = cond.Id;
				mGeoSize = cond.GeomSize;
				mLayer = cond.Layer;
				if (cond.SHDict != null)
					mSettings = new(cond.SHDict);
			}

			public static LaserCondChangeset Create(LaserCondition factory, LaserCondition current)
			{
				// A condition is recorded only if its size, layer or settings differ, and the
				// record then holds all three current values.
				if (!current.GeomSize.EQ(factory.GeomSize) || current.Layer != factory.Layer || !current.SHDict.EQ(factory.SHDict))
					return new(current);
				else
					return null;
			}


			public int CondId => mCondId;

			public void Apply(LaserCondition cond)
			{
				if (mCondId != cond.Id)
					Debug.WarnOnce("Laser condition Id does not match");
				cond.GeomSize = mGeoSize;
				cond.Layer = mLayer;
				cond.SHDict = (mSettings == null) ? null : new(mSettings);
			}

			private int mCondId;
			private float mGeoSize;
			private string mLayer;
			private Dictionary<SH, object> mSettings;
		}

		/// <summary>Returns the LaserDBBook for the specified machine.</summary>
		/// <param name="idMC">CutMachine ID</param>
		public static LaserDBBook Get(string idMC)
		{
			LaserDBBook GetUserDB()
			{
				using var stream = BA.OpenRead(@"mc:" + idMC + @"/cutdbUser.curl");
				return (LaserDBBook)AuCurl.Load(stream);
			}

			lock (sAll)
			{
				if (!sAll.TryGetValue(idMC, out var ltc))
				{
					// An imported database is taken from the user file alone, with no factory
					// merge.
					if (CutMachine.Get(idMC).UseImportedDB)
						ltc = GetUserDB();
					if (ltc == null)
					{
						// factory initial
						ltc = LoadFactoryDB(idMC.ToInt());
						// In testing, a factory book that already has pages is used without the
						// user changes.
						if (ltc != null && 
							(!BA.Testing || ltc.Pages.Count == 0)	          // Preserve tester board template
						   )
						{
							ltc.MergeUserChanges(GetUserDB());
						}
					}

					// The id is set from the requested string because the factory loader stores
					// the numeric form.
					ltc.MachineID = idMC;
					sAll.Add(idMC, ltc);
					FX.Out(EOut.Info, 137, ltc.Machine.Name);
                }
				return ltc;
			}
		}

		/// <summary>Returns the pure LaserDBBook from FACTORY.</summary>
		/// <param name="idMC">CutMachine ID</param>
		internal static LaserDBBook GetFactoryDB(int idMC)
		{
			lock (sFactoryDBs)
			{
				if (!sFactoryDBs.TryGetValue(idMC, out var ltc))
				{
					ltc = LoadFactoryDB(idMC);
					if (ltc != null)
					{
						ltc.MachineID = idMC.ToString();
						sFactoryDBs.Add(idMC, ltc);
					}
				}
				return ltc;
			}
		}

		private static LaserDBBook LoadFactoryDB(int idMC)
		{
			using var stream = BA.OpenRead(@"mc:" + idMC + @"/cutdbFactory.curl");
			var ltc = (LaserDBBook)AuCurl.Load(stream);
			if (ltc != null)
			{
				ltc.MachineID = idMC.ToString();
				foreach (var page in ltc.Pages.Where(a => a.Material == "1.0038"))
				{
					// TryAdd leaves an existing value alone and only supplies 0.25 when the key is
					// missing.
					page.SHDict?.TryAdd(SH.S265_ScaleDown, 0.25);
				}
			}
			return ltc;
		}

		public static void Unload(string idMC)
		{
			lock (sAll)
			{
				sAll.Remove(idMC);
			}
		}

		internal static void UnloadAll()
		{
			sFactoryDBs.Clear();
			sAll.Clear();
		}

		private Dictionary<string, int> LoadLTTUsageData()
		{
			lock (Pages)
			{
				Dictionary<string, int> dict = new();
				string fn = @"mc:" + MachineID + @"/lttUse.txt";
				if (BA.ExistsRead(fn))
				{
					using var stream = BA.OpenRead(fn);
					using var reader = new StreamReader(stream);
					for (string line; (line = reader.ReadLine()) != null;)
					{
						var sf = line.SplitCSV(',');
						// Lines that lack exactly two fields, have an empty name or a non-integer
						// count are skipped, and a repeated name keeps its last count.
						if (sf.Length == 2 && sf[0].Length > 0 && int.TryParse(sf[1], out int count))
							dict[sf[0]] = count;
					}
				}
				return dict;
			}
		}

		private void MergeUserChanges(LaserDBBook userDB)
		{
			if (userDB == null)     // no changes?
				return;

			var changeDict = userDB.Changes.ToDictionary(a => a.PageId);
			// Changesets are matched to factory pages by id, not by position.
			for (int i = 0, count = Pages.Count; i < count; i++)
			{
				if (changeDict.TryGetValue(Pages[i].Id, out var change))
					change.Apply(Pages[i]);
			}

			// Pages that exist only in the user file are re-parented to this book and appended
			// after the factory pages.
			userDB.Pages.ForEach(a => a.Owner = this);
			Pages.AddRange(userDB.Pages);
			if (SHDict == null && userDB.SHDict != null)
				SHDict = userDB.SHDict;

			// Keeps newly created page ids above those already used by user pages.
			mNextPageId = userDB.mNextPageId;
		}

		private void SaveLTTUsageData()
		{
			lock (Pages)
			{
				// If no counts exist, the file is not touched.
				if (_lttUsage.IsBlank())
					return;
				string fn = @"mc:" + MachineID + @"/lttUse.txt";
				using var stream = BA.OpenWrite(fn);
				using var sw = new StreamWriter(stream);
				foreach (var kvp in _lttUsage)
					sw.WriteLine("\"" + kvp.Key + "\"," + kvp.Value.ToString());
			}
		}

		private static LaserDBBook CreatePrunedDB(LaserDBBook factoryDB, LaserDBBook fullDB)
		{
			var rslt = new LaserDBBook(factoryDB, fullDB.MachineID);
			// Factory pages are compared by position. A position whose ids differ produces only a
			// warning and no changeset, and pages beyond the factory count are stored in full.
			for (int i = 0, count = fullDB.Pages.Count; i < count; i++)
			{
				if (i < factoryDB.Pages.Count)
				{
					var facPage = factoryDB.Pages[i];
					var curPage = fullDB.Pages[i];
					if (facPage.Id != curPage.Id)
						Debug.WarnOnce("Different page order in factory laser DB and current laser DB.");
					else
					{
						var changeSet = LaserPageChangeset.Create(facPage, curPage);
						if (changeSet != null)
							rslt.Changes.Add(changeSet);
					}
				}
				else
				{
					rslt.Pages.Add(fullDB.Pages[i]);
				}
			}
			if (factoryDB.SHDict == null && fullDB.SHDict != null)
				rslt.SHDict = fullDB.SHDict;

			rslt.mNextPageId = fullDB.mNextPageId;
			return rslt;
		}

		private static readonly object _locker = new();
		private static Dictionary<string, LaserDBBook> sAll = new();
		private static Dictionary<int, LaserDBBook> sFactoryDBs = new();
		/// <summary>
		/// User-created pages are numbered from here, apart from factory page ids.
		/// </summary>
		internal static int UserPageIdStart = 100001;
		public readonly int[] CCField, PCField, ECField;
		private int mNextPageId = UserPageIdStart;
		private Dictionary<string, int> _lttUsage;
		private byte[] _ccFieldIndexes, _pcFieldIndexes;

		#region ISheafSite
		public string SHName => MiscExtensions.XL(6421, MachineID);
		public Dictionary<SH, object> SHDict { get => mSHDict; set => mSHDict = value; }
		public ISheafSite SHParent => Machine;
		#endregion ISheafSite
		private Dictionary<SH, object> mSHDict;
	}
}
