/*
 * Stores per-material routing rules that say which machines and factory tags may process parts of
 * a raw material, optionally limited by width and height ranges and a bend flag. The rule list
 * lives in a ConfigDb and is read and saved through GetAll and SaveAll. Import replaces the list
 * from a CSV file, and Export writes it back, adding default routes for materials with no stored
 * rule. OK(Part, Machine) and CanApply query the list at planning time, grouping rules by
 * material.
 */
using Aegis;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PX = Dradetor.PX;

namespace Dradetor
{
	public class CADRoute
	{
		/// <summary>
		/// Backing store for the rule list; GetAll, Reset, Reload and SaveAll all go through it.
		/// </summary>
		static readonly ConfigDb<CADRoutes> Cfg = new (EFactoryData.CADRoutes, true);

		public string Matl
		{
			get => mMatl;
			set => mMatl = value;
		}
		string mMatl;
		
		public DRange? W
		{
			get => mW;
			set => mW = value;
		}
		DRange? mW;
		
		public DRange? H
		{
			get => mH;
			set => mH = value;
		}
		DRange? mH;
		
		public string SPTool
		{
			get => mSPTool;
			set => mSPTool = value;
		}
		string mSPTool;
		
		public bool? HasBend
		{
			get => mHasBend;
			set => mHasBend = value;
		}
		bool? mHasBend;

		/// <summary>
		/// A route with neither machine IDs nor tags allows nothing, and Export's default builder
		/// drops such routes.
		/// </summary>
		public bool IsEmpty => mMacs.IsBlank() && mTags.IsBlank();

		public IEnumerable<int> Macs => mMacs;
		/// <summary>
		/// Stays null until the first Add; a null list means no machines were named, which
		/// IsOK(Part, Machine) treats as allowing any machine.
		/// </summary>
		List<int> mMacs;

		public IEnumerable<string> Factories => mTags;
		List<string> mTags;

		/// <summary>
		/// With an explicit machine list, membership alone decides. Without one, W is compared with
		/// a cutter's MaxLength or a bender's TableLength and H with a cutter's MaxWidth, and the
		/// route then passes only if it carries tags.
		/// </summary>
		bool IsOK(Machine mac)
		{
			if (mMacs != null) return mMacs.Contains(mac.ID);

			if (mac is CutMachine m)
			{
				if (mW?.Contains(m.MaxLength) == false) return false;
				if (mH?.Contains(m.MaxWidth) == false) return false;
			}
			if (mac is BendMachine b)
			{
				if (mW?.Contains(b.TableLength) == false) return false;
			}
			return !IsEmpty;
		}

		bool IsOK(string tag)
		{
			if (mTags.IsBlank()) return false;
			return mTags.Contains(tag, StringComparer.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Returns null when the part does not belong to this route (wrong material or outside the
		/// size range), false when the route lists machines that exclude mac, and true otherwise,
		/// including for a null mac.
		/// </summary>
		bool? IsOK(Part part, Machine mac)
		{
			if (!CheckPart(part, mac)) return null;
			if (mac != null)
			{
				if (mMacs?.Contains(mac.ID) == false) return false;
			}
			return true;
		}

		bool? IsOK(Part part, string tag)
		{
			if (!CheckPart(part, null)) return null;
			return IsOK(tag);
		}

		bool CheckPart(Part part, Machine mac)
		{
			if (part == null) return false;
			if (part.RM?.Equals(mMatl) != true) return false;
			// Size limits are checked only for cutting machines; a null mac, as CanApply passes,
			// skips them.
			if (mac is CutMachine)
			{
				if (mW?.Contains(part.Size2D.X) == false) return false;
				if (mH?.Contains(part.Size2D.Y) == false) return false;
			}
			return true;
		}

		/// <summary>
		/// Duplicates are ignored so each ID appears once; tags are matched case-sensitively here,
		/// although IsOK(string) compares them ignoring case.
		/// </summary>
		void Add(int macid)
		{
			mMacs ??= new List<int>();
			if (mMacs.Contains(macid)) return;
			mMacs.Add(macid);
		}
		void Add(string tag)
		{
			mTags ??= new List<string>();
			if (mTags.Contains(tag)) return;
			mTags.Add(tag);
		}

		/// <summary>
		/// Creates and stores an empty list on first use, so callers get the live list and can edit
		/// it in place before SaveAll.
		/// </summary>
		public static IList<CADRoute> GetAll() => Cfg.DB.All ??= new List<CADRoute>();
		internal static void Reset() { Cfg.DB.All?.Clear(); SaveAll(); }
		internal static void Reload() => Cfg.Reload();
		public static void SaveAll() => Cfg.Save(true);

		static readonly string[] CADRouteSchema = ["Material", "MinWidth", "MaxWidth", "MinHeight", "MaxHeight", "SpecialTool", "HasBend"];

		public static bool Export(string file)
		{
			var bigpic = Machine.Available.StdOrderBy().ToList();
			var routes = GetAll().ToList();
			// Defaults: one route per raw material, listing every non-cutting machine plus each
			// cutter whose MinThk..MaxThk covers that material's thickness.
			var defroutes = CreateDefault(bigpic);
			if (routes.IsBlank()) routes = defroutes;
			else
			{
				// A default survives only for a material with no stored route, and the survivors
				// are appended after the stored routes.
				var dictio = routes.ToDict(x => x.Matl);
				var dictdef = defroutes.ToDict(x => x.Matl);
				foreach (var item in defroutes)
					if (dictio.Remove(item.Matl))
						dictdef.Remove(item.Matl);
				routes.AddRange(dictdef.Values);
			}

			// Layout: a "1" line, a Unit= line, a header row, then one row per route; Import reads
			// the unit line and finds the header by its Material column.
			var lines = new List<string> { "1", "Unit=" + PX.Unit.ToString().ToLower() };
			var row = new List<object>(CADRouteSchema);
			row.AddRange(bigpic.Select(x => x.Name));
			// Columns for every distinct factory tag across all routes follow the machine columns.
			var mine = routes.Where(x => x.Factories != null).SelectMany(x => x.Factories).Distinct().ToList();
			if (!mine.IsBlank()) row.AddRange(mine);

			var w = routes.Any(x => x.W.HasValue);
			var h = routes.Any(x => x.H.HasValue);

			List<CADRoute> CreateDefault(IEnumerable<Machine> macs)
			{
				var ret = new List<CADRoute>();
				foreach (var mat in Material.All.SelectMany(x => x.RawMaterials).OrderBy(x => x.Name))
				{
					var route = new CADRoute { Matl = mat.Name };
					foreach (var mac in macs)
					{
						if (mac is CutMachine c)
						{
							if (c.MaxThk >= mat.Thickness && c.MinThk <= mat.Thickness)
								route.Add(mac.ID);
						}
						else route.Add(mac.ID);
					}
					if (!route.IsEmpty)
						ret.Add(route);
				}
				return ret;
			}

			// Width or height column pairs appear only if some route has that range, and the data
			// rows below follow the same flags, so cells stay aligned with the header.
			if (!w)
			{
				row.Remove("MinWidth");
				row.Remove("MaxWidth");
			}
			if (!h)
			{
				row.Remove("MinHeight");
				row.Remove("MaxHeight");
			}

			var iodecimals = PX.Env.IODecimals;
			lines.Add(row.ToCSV());
			for (int i = 0; i < routes.Count; i++)
			{
				row.Clear();
				var rec = routes[i];
				row.Add(rec.Matl);
				if (w)
				{
					row.Add(u(rec.W?.Min));
					row.Add(u(rec.W?.Max));
				}
				if (h)
				{
					row.Add(u(rec.H?.Min));
					row.Add(u(rec.H?.Max));
				}
				// SpecialTool is written as an empty cell, and HasBend as "1" or empty.
				row.Add("");
				row.Add(rec.HasBend == true ? "1" : "");
				// For a route without a machine list, a cutter whose MaxLength falls outside the
				// route's W range gets an empty cell.
				foreach (var mac in bigpic)
					row.Add(rec.IsOK(mac) ? "1" : "");
				if (mine.Count > 0)
				{
					foreach(var tag in mine)
						row.Add(rec.IsOK(tag) ? "1" : "");
				}
				lines.Add(row.ToCSV());
			}

			File.WriteAllLines(file, lines);
			return true;

			// Converts a mm value to the export unit with the configured IO decimals; a missing
			// bound stays null.
			object u(float? f)
			{
				if (f == null) return null;
				return f.Value.ToUnit(PX.Unit, iodecimals);
			}
		}

		public static bool Import(string file)
		{
			var lines = File.ReadAllLines(file);
			var schema = CADRouteSchema;
			// idx maps each schema column to its position in the header row; idx[0] stays -1 until
			// the header is seen, which separates preamble lines from data rows.
			var idx = schema.Select(_ => -1).ToArray();
			var bigpic = Machine.All.StdOrderBy().ToList();
			var routes = new List<CADRoute>();
			List<object> mapping = null;

			var unit = EUnit.mm;
			string[] w = null;
			for (int i = 0; i < lines.Length; i++)
			{
				w = lines[i]
				   .SplitCSV()
				   .Select(x => x.Trim())
				   .ToArray();

				if (idx[0] < 0)
				{
					if (w.First().StartsWithIC("Unit="))
						Enum.TryParse(w[0].Substring(5), true, out unit);
					if (w.IndexOf(x => schema[0].EqualsIC(x)) >= 0)
					{
						for (int j = 0; j < schema.Length; j++)
							idx[j] = w.IndexOf(x => schema[j].EqualsIC(x));
						mapping = Enumerable.Range(0, w.Length).Select(x => (object)null).ToList();
						for (int j = 0; j < w.Length; j++)
						{
							if (idx.Contains(j)) continue;
							if (w[j].IsBlank()) continue;

							// Non-schema header cells become machine or tag columns: the text
							// after the last backslash is matched to a machine name, and if none
							// matches, the text before the first backslash is kept as a factory
							// tag.
							var parts = w[j].Split('\\');
							var ePartname = parts.First();
							var mac = bigpic.FirstOrDefault(x => x.Name.EqualsIC(parts.Last()));
							if (mac != null)
								mapping[j] = mac.ID;
							else mapping[j] = ePartname;
						}
					}
				}
				else
				{
					// offset walks idx in schema order, so Material, both width bounds, both
					// height bounds, SpecialTool and HasBend must be read in exactly that order;
					// an absent column still advances offset and yields null.
					int offset = 0;
					float? NextMM() => ReadMM(ref offset);
					string NextText() => ReadText(ref offset);
					// Rows whose material is not found are dropped.
					var mat = RawMaterial.Find(w[idx[offset++]]);
					if (mat != null)
					{
						var route = new CADRoute { Matl = mat.Name };
						var x = NextMM();
						var y = NextMM();
						// A range is set when either bound is present, with the missing bound
						// becoming 0; e.g. a blank MinWidth and a MaxWidth of 3000 in mm give
						// DRange(0, 3000).
						if (x != null || y != null)
							route.W = new DRange(x ?? 0, y ?? 0);
						x = NextMM();
						y = NextMM();
						if (x != null || y != null)
							route.H = new DRange(x ?? 0, y ?? 0);
						route.SPTool = NextText();
						route.HasBend = NextText() == "1" ? true : null;
						// A positive integer in a mapped column enables that machine or tag;
						// blanks, zero and text are skipped, and column 0 is never read here.
						for (int j = 1; j < w.Length; j++)
						{
							if (mapping[j] == null) continue;
							if (!(int.TryParse(w[j], out var check) && check > 0))
								continue;
							if (mapping[j] is int mid)
								route.Add(mid);
							else route.Add((string)mapping[j]);
						}
						routes.Add(route);
					}

					float? ReadMM(ref int n)
					{
						if (idx[n] < 0)
						{
							++n;
							return null;
						}
						var s = w[idx[n++]];
						// float.Parse throws on non-numeric text, which ends the import before the
						// stored routes are touched.
						if (!s.IsBlank()) return float.Parse(s).ToMM(unit);
						return null;
					}

					string ReadText(ref int n)
					{
						if (idx[n] < 0)
						{
							++n;
							return null;
						}
						var s = w[idx[n++]];
						if (s.IsBlank()) return null;
						return s;
					}
				}
			}
			// Without a header row nothing is replaced and false is returned; otherwise the stored
			// list is cleared, refilled sorted by material and saved.
			if (idx[0] < 0) return false;
			var target = GetAll();
			target.Clear();
			target.AddRange(routes.OrderBy(x => x.Matl));
			SaveAll();
			return true;
		}

		public bool OK(Part part, string factory)
			=> GetAll().Any(x => x.IsOK(part, factory) == true);

		/// <summary>
		/// Among one material's routes, a part with bends prefers the first route flagged HasBend;
		/// otherwise the first route without a HasBend value is used, and null means none applies.
		/// </summary>
		static CADRoute GetConditionRoute(IEnumerable<CADRoute> routes, Part part)
		{
			if (part.BendCount > 0)
			{
				var route = routes.FirstOrDefault(x => x.mHasBend == true);
				if (route != null) return route;
			}
			return routes.FirstOrDefault(x => x.mHasBend.IsNull());
		}

		/// <summary>
		/// Each material group contributes its condition route. A route accepting part and mac
		/// gives None; if no route even matched the part, it is unrestricted and also gets None;
		/// otherwise the result is NoMachines. Machine limits follow: a 3100 x 1500 part on a
		/// cutter with MaxLength 3000 returns Dimension.
		/// </summary>
		public static E OK(Part part, Machine mac)
		{
			var res = E.NoMachines;
			bool allnull = true;
			foreach(var routes in GetAll().GroupBy(x => x.Matl))
			{
				var rt = GetConditionRoute(routes, part);
				if (rt.IsNull()) continue;

				var ok = rt.IsOK(part, mac);
				if (ok == true)
				{
					res = E.None;
					break;
				}
				if (ok == false)
					allnull = false;
			}

			if (allnull)
				res = E.None;

			if (res == E.None)
			{
				if (mac is CutMachine c)
				{
					if (part.Size2D.X > c.MaxLength) return E.Dimension;
					if (part.Size2D.Y > c.MaxWidth) return E.Dimension;
					var mat = RawMaterial.Find(part.RM);
					if (mat != null)
					{
						if (mat.Thickness > c.MaxThk) 
							return E.Thickness;
					}
				}
				else if(mac is BendMachine b)
				{
					if (part.BendCount == 0) return E.NoBends;
					if (part.LongestBend > b.TableLength) return E.Dimension;
				}
			}
			return res;
		}

		/// <summary>
		/// Scans routes matching the part's material, with no size check: the first with no machine
		/// list gives false, and the first listing an available machine of proc gives true. No
		/// match gives true; matches naming only other machines give false.
		/// </summary>
		public static bool CanApply(Part part, EProcess proc)
		{
			var routes = GetAll();
			if (routes == null) return true;

			var macs = Machine.Available
				.Where(x => x.Process == proc)
				.Select(x => x.ID).ToList();
			bool all = true;
			foreach (var x in routes.GroupBy(x => x.Matl))
			{
				foreach (var y in x)
				{
					if (y.CheckPart(part, null))
					{
						all = false;
						if (y.mMacs.IsBlank()) return false;
						if (y.Macs.Any(macs.Contains)) return true;
					}
				}
			}
			if (all) return true;
			return false;
		}
	}

	/// <summary>
	/// Serialized containers pairing a list with a format version; CADRoutes is the type held by
	/// Cfg.
	/// </summary>
	public class Machines
	{
		public List<Machine> All;
		public int Version = 1;
	}

	public class CADRoutes
	{
		public List<CADRoute> All;
		public int Version = 1;
	}
}
