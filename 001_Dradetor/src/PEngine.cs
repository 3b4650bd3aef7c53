/*
 * Processes imported parts in stages. It records forming features as garnish rows, rotates and
 * exports the flat drawing, fills in part name, material, thickness and revision from misc
 * property bags, and builds and exports bend tooling per machine. Property bags come from a
 * sidecar PPI file, from DXF or IGES text, or from the part opened through FX. The TryGetMisc
 * overloads search a key list in order and write each match back into the part's misc fields.
 * Temporary part flags such as PartnameResolved and NoDBSave carry state between these steps.
 */
using EResult = Flux.API.EResult;
using EProgOutput = Flux.API.EProgOutput;
using System.Runtime.CompilerServices;
using System.Text;

namespace Dradetor;
public static partial class PEngine
{
	/// <summary>
	/// Rebuilds the part's forming garnishes from the model's non-engraving formings. Types that
	/// are already identified are grouped by GUID. Types that are not identified are registered as
	/// new library formings. The finally block puts a summary entry first whenever nident &gt; 0,
	/// including after the early return at the no-unidentified check.
	/// </summary>
	private static void IdentifyFormings(Part P, Flux.API.Part part, bool reidentify = false)
	{
		// Old forming rows are removed both in memory and in the DB, so calling this again does
		// not duplicate them.
		if (P.Garnishes.IsNotBlank())
		{
			P.Garnishes.Clear();
			DB.Exec("DELETE FROM Garnishes WHERE DocID={0} AND Kind={1}", P.ID, (int)EGarnish.Forming);
		}
		// A null model gives a null list, which counts as blank and sets FormCount to 0.
		var formings = part.Model?.Formings.Where(x => !x.IsEngraving).ToList();
		if (formings.IsBlank())
		{
			P.FormCount = 0;
			return;
		}
		int nident = 0, ntyping = 0;
		try
		{
			P.FormCount = formings.Count;
			List<Flux.API.Garnish>? toUntyped = null;
			// On reidentify, library data is copied from formings that have a Layer onto this
			// part's formings that have a GUID but no Layer. Every instance sharing that GUID gets
			// the same copy and is removed from the list, so each GUID is looked up once.
			if (reidentify)
			{
				var untypedRetyped = Flux.API.Garnish.Formings.Where(x => x.Layer.IsNotBlank()).ToList();
				toUntyped = formings.Where(x => !x.GUID.IsEmpty() && x.Layer.IsBlank()).ToList();
				while (toUntyped.Count > 0 && untypedRetyped.Count > 0)
				{
					var x = toUntyped[0]; toUntyped.RemoveAt(0);
					var g = untypedRetyped.FirstOrDefault(y => y.GUID == x.GUID);
					g?.CopyTo(x);
					// Iterating backwards keeps RemoveAt from shifting indices that have not been
					// visited yet.
					for (int i = toUntyped.Count - 1; i >= 0; i--)
					{
						if (toUntyped[i].GUID == x.GUID)
						{
							g?.CopyTo(toUntyped[i]);
							toUntyped.RemoveAt(i);
						}
					}
				}
			}
			// Each identified GUID becomes one garnish whose Count is its number of instances and
			// whose Height is taken from the first instance. A blank Layer means identified but
			// not yet typed, and those also add to nident and ntyping.
			foreach (var g in formings.Where(x => x.IsIdentified).GroupBy(x => x.GUID))
			{
				var first = g.First();
				var cnt = g.Count();
				if (first.Layer.IsBlank())
				{
					nident++;
					ntyping += cnt;
				}
				P.Garnishes.Add(new Garnish
				{
					Kind = EGarnish.Forming,
					DocID = P.ID,
					GarnishID = g.Key,
					Count = cnt,
					Height = (float)first.Height,
				});
			}
			// add newly identified forming instances to db
			toUntyped = formings.Where(x => !x.IsIdentified).ToList();
			if (toUntyped.Count == 0) return;
			// Snapshot of nident, used to tell whether any new types were added below.
			var configured = nident;
			while (toUntyped.Count > 0)
			{
				// Each new type gets the next value of a DB counter and is named Form-N. Example:
				// unidentified [A, A2, B] with A2 similar to A gives two types with counts 2 and
				// 1, so nident rises by 2 and ntyping by 3.
				var fid = DB.NextID("PX:LastFormingIdx");
				var first = toUntyped[0];
				first.Name = $"Form-{fid}";
				var cnt = 1;
				nident++;
				Act.TrySafeWrite(() => Flux.API.Garnish.Add(first), first.Name);
				toUntyped.RemoveAt(0);
				for (int i = toUntyped.Count - 1; i >= 0; i--)
				{
					if (toUntyped[i].SimilarTo(first))
					{
						// Similar instances take the registered first instance's GUID, so they
						// share one type.
						toUntyped[i].GUID = first.GUID;
						toUntyped.RemoveAt(i);
						cnt++;
					}
				}
				ntyping += cnt;
				P.Garnishes.Add(new Garnish
				{
					Kind = EGarnish.Forming,
					DocID = P.ID,
					GarnishID = first.GUID,
					Count = cnt,
					Height = (float)first.Height,
				});
			}
			// The config is synced only when at least one new type was registered.
			if (nident > configured) FX.SyncConfig();
		}
		finally
		{
			if (nident > 0) P.Garnishes.Insert(0, Garnish.UnidentifiedForm(nident, ntyping));
		}
	}
	#region Flat processing

	/// <summary>
	/// Rotates the flat to horizontal when it is taller than wide by at least 1 and its width is
	/// above the threshold. Example: 100x300 with threshold 50 gives 300 &gt;= 101 and 100 &gt; 50,
	/// so it rotates and Size2D takes the rotated size. Parts without RM are skipped.
	/// </summary>
	private static void NormalizePart(Part P, Flux.API.Part part, ImportSettings set)
	{
		if (P.RM.IsNull()) return;
		var dwg = part.Dwg;
		if (dwg == null || !set.NormalizeFlat || dwg.Size.Y < dwg.Size.X + 1f || dwg.Size.X <= set.NormalizationThreshold) return;
		dwg.RotateHorizontal();
		P.Size2D = new Size2(dwg.Size.X, dwg.Size.Y);
	}

	/// <summary>Export the prepared flat (DXF or GEO) to the configured flat-destination folder.</summary>
	private static void ExportFlatOutput(Part P, Flux.API.Part part, ImportSettings set, EnvSettings env)
	{
		if (!set.SaveFlat || P.RM.IsBlank()) return;
		var dwg = part.Dwg;
		if (dwg == null) return;
		// The NoDBSave temp flag also suppresses the flat export.
		if (P.GetTmp(ETmpFlag.NoDBSave)) return;
		var dir = P.ExpandPath(set.FlatDestination, 0, env);
		// On a developer machine, a blank destination falls back to Out\Flats\material\thickness,
		// with thickness in the environment unit and decimals.
		if (BA.DeveloperMC && dir.IsBlank())
		{
			dir = Path.Combine(Local.Out, "Flats", P.Material, P.Thickness.ToUnit(env.Unit, (int)env.IODecimals).ToString() ?? "");
		}
		if (!PX.IsFilenameValid(dir)) return;
		try
		{
			// The file name is the part name plus .dxf or .geo. Failures are logged, not thrown.
			var path = Path.Combine(dir.EnsureDir(), P.Name);
			if (set.FlatFormat == EFlatFormat.DXF) dwg.SaveDXF(path + ".dxf");
			else dwg.SaveGEO(path + ".geo");
		}
		catch (Exception e) { Log(e, "Error in '" + P.Name + "' flat export to '" + dir + "'."); }
	}

	#endregion
	#region Partname, Material, Revision from misc fields

	/// <summary>
	/// Runs once per part, because the flag is set before any lookup. On a match the part is
	/// renamed, and the loaded props are handed back through ppi so later steps can reuse them.
	/// </summary>
	public static void ResolvePartname(Part P, ImportSettings set, ref Dictionary<string, string>? ppi)
	{
		if (P.GetTmp(ETmpFlag.PartnameResolved)) return;
		P.SetTmp(ETmpFlag.PartnameResolved, true);
		if (set.PartNameKeys.IsNotBlank() && P.CADPath.IsFile())
		{
			var props = ppi ?? LoadMiscProps(P.CADPath);
			if (props.TryGetMisc(set.PartNameKeys, out var key, out var name))
			{
				P.Name = name.CleanupFilename();
				ppi = props; PartUtils.SetMisc(P, key!, P.Name, set.PartNameKeys);
			}
		}
	}
	/// <summary>
	/// True when the revision in the CAD file's misc fields (the revision keys) is no newer than the
	/// stored part of that name. updates gets the file's misc fields and its path (PXCADPATH).
	/// </summary>
	public static bool IsRevisionLessOrEqual(ref Part P, ImportSettings set, Dictionary<string, Part> parts, DBSet dics, ref Dictionary<string, string>? updates)
	{
		// File props and PXCADPATH are merged into updates even when the method returns false.
		updates ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		var props = LoadMiscProps(P.CADPath);
		if (props != null) updates.Add(props);
		updates["PXCADPATH"] = P.CADPath;
		var h = dics.Parts.LoadByName(parts.Keys);
		var stored = h.TryGetValue(P.Name, out var id) ? dics.Parts[id] : null;
		// No stored part with this name means there is nothing to compare against, so the result
		// is false.
		if (stored == null) return false;
		// True when no revision key matches, when the value is not a short, or when it is at most
		// the stored RevisionID. Example: stored 3 with "3" or "B" gives true, and "4" gives
		// false.
		return !(TryGetMisc(updates, set.GetRevisionKeysOrDefault(), out _, out var rev) && short.TryParse(rev, out var r)) || r <= stored.RevisionID;
	}
	/// <summary>Resolve MTL-name, Thickness, RM-name from PartMiscFields. Requires file related info.</summary>
	public static RawMaterial? ResolveMaterial(Part P, ImportSettings set, Dictionary<string, string>? ppi)
	{
		// Blank material keys leave material properties untouched.
		var mtlkeys = set.GetMtlKeysOrDefault();
		if (mtlkeys.IsBlank())
		{
			return null; // loading from db, do not update material properties
		}
		// Without a supplied bag, one is built from the part's misc fields followed by the file's
		// props.
		if (ppi == null)
		{
			var misc = P.MiscFields?.ToDict(x => x.Key, x => x.Value?.ToString() ?? "");
			ppi = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			ppi.Add(misc).Add(LoadMiscProps(P.CADPath));
		}
		// This overload writes matched keys back into the part's misc fields. The revision lookup
		// below runs only for that side effect.
		TryGetMisc(ppi, mtlkeys, P, out var mtl);
		if (set.GetRevisionKeysOrDefault().IsNotBlank()) TryGetMisc(ppi, set.GetRevisionKeysOrDefault()!, P, out _); // ignore result
		if (TryGetMisc(ppi, set.PartNameKeys, out var key, out var n))
		{
			PartUtils.SetMisc(P, key!, n.CleanupFilename(), set.PartNameKeys);
		}
		if (Material.All.IsBlank()) return null; // cannot do anything if there is no RM
		// First tries the material value as a raw material name. Failing that, it combines
		// material name and thickness. Example: "S235" is not a raw name and thickness "2"
		// converts to mm, so the raw is taken from Material "S235" at thickness 2.
		var oraw = RawMaterial.Find(mtl); // match mtl is in raw list (only prop in file)
		Material? omatl = null;
		float othk = 0f;
		if (oraw == null)
		{
			var thkKeys = set.GetThicknessKeysOrDefault();
			if (!thkKeys.IsBlank() && TryGetMisc(ppi, thkKeys, P, out var thkstr) && float.TryParse(thkstr, out othk))
			{
				othk = othk.ToMM(PX.Settings.Import.DXFUnit);
				if (othk > 0 && !mtl.IsBlank())
				{
					if ((omatl = Material.Find(mtl)) != null) oraw = omatl.FindRaw(othk, "");
				}
			}
		}
		if (oraw != null)
		{
			P.RM = oraw.Name;
			omatl = oraw.Matl;
			othk = oraw.Thickness;
		}
		if (omatl != null) P.Material = omatl.Name;
		else if (!mtl.IsBlank()) P.Material = P.RM = "";
		if (othk > 0) P.Thickness = othk;
		return oraw;
	}
	/// <summary>
	/// Tries PPI, DXF or IGES text first, then opens the part through FX and uses its info
	/// dictionary. Any exception yields null.
	/// </summary>
	public static Dictionary<string, string>? LoadMiscProps(string file)
	{
		if (!file.IsFile()) return null;
		var props = LoadPPIProps(file);
		if (props != null) return props;
		try
		{
			var p = FX.OpenPart(file);
			return p?.Info.Dict;
		}
		catch { }
		return null;
	}
	private static Dictionary<string, string>? LoadPPIProps(string file)
	{
		// Each text is split on ':' or '='; the first piece is the key and the last is the value,
		// so "a:b=c" becomes a to c. Texts like "#12" are also stored under the one-character key
		// "#" with value "12".
		Dictionary<string, string> KVPairs(IEnumerable<string> texts)
		{
			var dic = texts.NonNull()
				.Select(x => x.Split(':', '='))
				.Where(x => x.Length > 1)
				.ToDict(w => w.First(), w => w.Final(), StringComparer.OrdinalIgnoreCase);
			texts.NonNull().Where(x => x.Length >= 2 && char.IsPunctuation(x[0]) && char.IsLetterOrDigit(x[1]))
				.ForEach(x => dic[x[0].ToString()] = x.Substring(1).Trim());
			return dic;
		}
		if (!file.IsFile()) return null;
		var ppif = file.ChangePathExtn("ppi");
		// A sidecar .ppi file next to the CAD file takes precedence over the file's own text.
		// Extensions other than dxf, igs and iges give null.
		if (ppif.IsFile()) return GetPPIProps(ppif);
		var ext = file.GetPathExtn().ToLower();
		if (".dxf" == ext) return KVPairs(GetStringsFromDXF(file));
		if (".igs" == ext || ".iges" == ext) return KVPairs(GetStringsFromIGS(file));
		return null;
	}
	/// <summary>
	/// A single-key lookup whose value is normalized by GetValue.
	/// </summary>
	private static bool TryGetMisc(this Dictionary<string, string> bag, string prop, out string? val)
	{
		val = null;
		if (bag == null) return false;
		if (bag.TryGetValue(prop, out val))
		{
			val = val.GetValue();
			return true;
		}
		return false;
	}
	/// <summary>
	/// After a hit, internal keys are resolved to the key they point to. Only non-internal keys are
	/// written into the part's misc fields.
	/// </summary>
	internal static bool TryGetMisc(this Dictionary<string, string> bag, IEnumerable<string>? props, Part P, out string? val)
	{
		bool ok = TryGetMisc(bag, props, out var key, out val);
		if (ok) LoadInternalKeyValue(bag, ref key!, ref val);
		if (ok && !key.IsInternalMiscKey()) PartUtils.SetMisc(P, key!, val!, props!);
		return ok;
	}
	/// <summary>
	/// Keys are tried in order and the first non-blank value wins. If every matching value is
	/// blank, it still returns true with the last matching key. Example: keys [REV, REVISION] with
	/// REV="" and REVISION="B" give REVISION and "B".
	/// </summary>
	internal static bool TryGetMisc(this Dictionary<string, string> bag, IEnumerable<string>? props, out string? key, out string? val)
	{
		val = null; key = null;
		if (props == null) return false;
		foreach (var k in props)
		{
			if (TryGetMisc(bag, k, out val))
			{
				val = val.GetValue();
				key = k;
				if (!val.IsBlank()) return true;
			}
		}
		return key != null;
	}
	/// <summary>
	/// For an internal key, the value names another entry; when that entry exists, key and val are
	/// replaced by it.
	/// </summary>
	private static bool LoadInternalKeyValue(this Dictionary<string, string> bag, ref string key, ref string? val)
	{
		if (!key.IsInternalMiscKey()) return false;
		if (bag.TryGetMisc(val, out var nval))
		{
			key = val!;
			val = nval;
			return true;
		}
		return false;
	}
	/// <summary>
	/// Keeps the trimmed text after the last '=' or ':', so "Rev: B" becomes "B".
	/// </summary>
	private static string GetValue(this string val)
	{
		if (val.IsNotBlank()) return val.Split('=', ':').Final().Trim();
		return val;
	}
	private static Dictionary<string, string>? GetPPIProps(string? ppifile)
	{
		// Lines that do not start with "(+" are ignored. For example, "(+MAT S235+)" yields MAT
		// mapped to S235.
		if (!ppifile.IsFile() || !ppifile.EndsWithIC(".ppi")) return null;
		// PPI property lines read "(+key value+)": the key ends at the first space.
		return File.ReadAllLines(ppifile)
			.Where(z => z.StartsWith("(+"))
			.Select(x => x.Trim('(', ')', '+', ' ').Split(new[] { ' ' }, 2))
			.Where(x => x.Length > 1)
			.ToDict(w => w[0], w => w.Final());
	}
	/// <summary>
	/// Reads DXF as group-code/value line pairs. A 0 code with TEXT or MTEXT arms the state, and
	/// the next code-1 value is collected. Any read or parse error ends the scan and returns the
	/// strings found so far.
	/// </summary>
	public static List<string> GetStringsFromDXF(string dxffile)
	{
		List<string> strings = new List<string>();
		int state = 0;
		try
		{
			var sb = new StringBuilder();
			using (System.IO.StreamReader sr = new System.IO.StreamReader(dxffile))
			{
				while (!sr.EndOfStream)
				{
					int gc = int.Parse(sr.ReadLine());
					var s = sr.ReadLine();
					if (state > 0 && gc == 1)
					{
						s = s.Trim();
						if (state == 2)
						{
							sb.Clear();
							int i = 0;
							// MTEXT formatting runs from a backslash to the next semicolon are
							// dropped, so "\fArial;HELLO" becomes "HELLO".
							while (i < s.Length)
							{
								int i1 = s.IndexOf("\\", i); if (i1 == -1) break;
								int i2 = s.IndexOf(";", i1 + 1); if (i2 == -1) break;
								sb.Append(s.Substring(i, i1 - i));
								i = i2 + 1;
							}
							if (i < s.Length) sb.Append(s.Substring(i));
							s = sb.ToString();
						}
						if (s.Length > 0) strings.Add(s);
						state = 0;
					}
					else if (gc == 0)
					{
						if ("TEXT" == s) state = 1;
						else if ("MTEXT" == s) state = 2;
					}
				}
			}
		}
		catch (Exception) { }
		return strings;
	}
	/// <summary>
	/// Scans IGES parameter lines, marked 'P' at column 73, that start with entity "212,". Each
	/// record is joined from 60 characters of its first line and 64 of the next. Reading stops at
	/// the first blank line.
	/// </summary>
	public static List<string> GetStringsFromIGS(string igsfile)
	{
		List<string> strings = new List<string>();
		var lines = File.ReadAllLines(igsfile);
		for (int i = 0; i < lines.Length; i++)
		{
			var s = lines[i];
			if (s.IsBlank()) break;
			if (s.Length >= 80 && 'P' == s[72] && s.StartsWith("212,"))
			{
				if (++i >= lines.Length) break;
				s = s.Substring(4, 60).Trim() + lines[i].Substring(0, 64).Trim();
				for (int commaCount = 0, j = 0; commaCount <= 12 && j < s.Length; j++)
				{
					if (s[j] == ',') commaCount++;
					// After the 12th comma comes a Hollerith string: the digits up to 'H' give the
					// character count, so "5HHELLO" yields HELLO.
					if (commaCount == 12)
					{
						int nidx = ++j;
						while (j < s.Length)
						{
							if (s[j] == 'H') break;
							++j;
						}
						int.TryParse(s.Substring(nidx, j - nidx), out var charCount);
						if (++j >= s.Length)  break;
						// A string running past the joined text pulls in one more line, or is cut
						// to what remains on the last line.
						if (j + charCount > s.Length)
						{
							if (i < lines.Length - 1) s += lines[++i].Substring(0, 64).Trim();
							else charCount = s.Length - j;
						}
						var k = s.Substring(j, charCount).Trim();
						strings.Add(k);
					}
				}
			}
		}
		return strings;
	}
	#endregion
	#region Material
	/// <summary>
	/// Blank, "-" and "NONE" all count as no material.
	/// </summary>
	private static bool IsBlankMatl(string? strMat) { return strMat.IsBlank() || strMat == "-" || strMat == "NONE"; }
	#endregion
    #region Bending

    #region Half-automatic

    public static EResult DoBending(Id partid, List<Dradetor.Net.Status>? status = null)
    {
        // Checks out the part at state BendsReady, then delegates to the Part overload.
        var P = Checkout<Part>(partid, S.BendsReady);
        return DoBending(P, status);
    }
    #endregion

    /// <param name="ignoreerrors">If ignoreerrors, update tooling state even if Part had errors. <paramref name="ignoreerrors"/> should be true when user invokes this, and false when automated task invokes this.</param>
    public static bool UpdateBendTooling(Part P, Flux.API.Part part, BendMachine bmc, bool ignoreerrors) { return UpdateBendTooling(P, part, bmc, ignoreerrors, true, null, true); }
    private static bool UpdateBendTooling(Part P, Flux.API.Part part, BendMachine bmc, bool ignoreerrors, bool updatePartState, List<Dradetor.Net.Status>? status, bool useredited)
    {
        // Tooling arguments that exist but have none for this machine with a blank Diagram mean
        // this machine is skipped unchanged.
        if (P.ToolingArguments.Count > 0 && !P.ToolingArguments.Any(bdt => bdt.MachineID == bmc.ID && bdt.Diagram.IsBlank())) return false;
        var tooling = (BendTooling?)P.Toolings.FirstOrDefault(bdu => bdu.MachineID == bmc.ID && bdu is BendTooling);
        if (tooling == null) P.Toolings.Add((tooling = new BendTooling { MachineID = bmc.ID, PartID = P.ID }));
        // The user-suppressed state is read before Reset, so it can be reapplied to the new
        // status.
        bool suppressed = tooling.IsUserSuppressed();
        PartUtils.ClearToolingStatus(P, bmc);
        tooling.Reset(S.IncompleteBP, E.Tooling);
        if (part.BendTech != null)
        {
            var cbm = PX.Settings.Bend;
            UpdatePartSizes(part, tooling);
            // BendLength is filled only when zero, as the sum of the bend operations' lengths.
            if (P.BendLength == 0) P.BendLength = (float)part.BendTech.Ops.Sum(x => x.Length);
            tooling.Setups = part.BendTech.Setups.Length;
            tooling.Mounts = GatherBendMounts(part.BendTech, bmc);
            var lvle = GetBendingStatus(P, part);
            if (suppressed) SuppressTooling(tooling, ref lvle);
            PartUtils.SetToolingStatus(P, bmc, lvle, ignoreerrors, updatePartState, false);
            var bds = part.BendTech.Ops;
            tooling.Ops = bds.Length;
            tooling.OpStates = string.Join(",", bds.Select(x => x.State));
            tooling.UpdateUserEditedTS(P, useredited);
            // Serializes the part to the repository; folder outputs depend on
            // BendSettings.SaveOutputs.
            ExportBendTooling(P, part, bmc, tooling, cbm, ESaveOutput.SaveToRepo);
            ApplyFlatCorrection(P, part, tooling, cbm);
            status?.Add(new Net.Status(tooling.StateID, tooling.ErrorCode, bmc.Name));
            return true;
        }
        // Without bend technology, the reset tooling state is still reported and the result is
        // false.
        status?.Add(new Net.Status(tooling.StateID, tooling.ErrorCode, bmc.Name));
        return false;
    }

    private static void UpdatePartSizes(Flux.API.Part part, BendTooling tooling)
    {
        // Unfolding first gives the drawing size; Info.FlatSize is used when there is no drawing.
        part.UnfoldTo2D();
        var bsz = part.Dwg?.Size ?? part.Info.FlatSize;
        tooling.Size2D = new Size2(bsz.X, bsz.Y);
        var psz = part.Model.Size;
        tooling.Size3D = new Size3(psz.X, psz.Y, psz.Z);
    }
    public static bool ExportBendTooling(this Part P, Flux.API.Part? part, BendMachine bmc, Tooling tooling, BendSettings set) { return ExportBendTooling(P, part, bmc, tooling, set, ESaveOutput.None); }
    private static bool ExportBendTooling(this Part P, Flux.API.Part? part, BendMachine bmc, Tooling tooling, BendSettings set, ESaveOutput save)
    {
        if (P == null || bmc == null || tooling == null) return false;
        bool save2repo = save == ESaveOutput.SaveToRepo;
        // SaveToRepo always proceeds; other modes need SaveOutputs. Only OnlyDelete may run
        // without a part.
        if (!save2repo && !set.SaveOutputs) return false;
        if (save != ESaveOutput.OnlyDelete && part == null) return false;
        // Deletes earlier outputs: name.*, name-1.* to name-N.* for multi-NC jobs, and
        // program-number files when program numbers are used.
        void DeleteBendOps(string dir)
        {
            var bdt = part?.BendTech;
            var fdt = part?.FoldTech;
            var delLst = Directory.GetFiles(dir, P.Name + ".*").ToList();
            if (bdt?.NCCount > 1)
            {
                for (int i = 0; i < bdt.NCCount; i++)
                {
                    delLst.AddRange(Directory.GetFiles(dir, P.Name + "-" + (i + 1) + ".*"));
                }
            }
            delLst.ForEach(x => x.DeletePath());
            if (tooling.ProgNo > 0 || bdt?.Machine.UseProgramNo == true)
            {
                Directory.GetFiles(dir, P.Name + "-X*.*").ForEach(x => x.DeletePath());
                Directory.GetFiles(dir, $"X{tooling.ProgNo}.*").ForEach(x => x.DeletePath());
            }
        }
        byte[]? FX = null;
        var saveFX = set.SaveOutputs;
        // The serialized FX bytes go to DB.Save under the machine ID. With NoDBSave they also go
        // to temporary output, and folder output is skipped.
        if (save2repo)
        {
            var saveToDb = !P.GetTmp(ETmpFlag.NoDBSave);
            using var os = new MemoryStream();
            part.SaveFX(os);
            DB.Save(P, FX = os.ToArray(), bmc.ID.ToString());
            if (!saveToDb)
            {
                saveFX = false;
                SaveTmpOutput(P, tooling, FX, "fx");
            }
        }
        if (saveFX)
        {
            // A machine OutPath overrides the global bend destination.
            var saveBendDestination = bmc.OutPath.IsBlank() ? set.BendDestination : bmc.OutPath;
            var odir = P.ExpandPath(saveBendDestination, bmc.ID, PX.Env);
            if (odir.IsDir() && !part.IsNull()) DeleteBendOps(odir);
            // OnlyDelete without a part loads the stored part for this machine, so DeleteBendOps
            // knows its NC count.
            if (odir.IsDir() && save == ESaveOutput.OnlyDelete && part.IsNull())
            {
                part = P.GetFPart(bmc);
                if (!part.IsNull()) DeleteBendOps(odir);
            }
            if (save == ESaveOutput.OnlyDelete) return true;
            if (part != null && tooling.OK() && PX.IsFilenameValid(odir))
            {
                TmpDir? tpd = null;
                var bdt = part.BendTech;
                var fdt = part.FoldTech;
                try
                {
                    var opath = Path.Combine(odir.EnsureDir(), P.Name + ".fx");
                    // Bytes already serialized are reused instead of saving the part again.
                    if (FX.IsBlank()) part.SaveFX(opath);
                    else File.WriteAllBytes(opath, FX);
                    // The .fx file is kept only with SaveBendFX or when there is no bend
                    // technology.
                    if (!set.SaveBendFX && bdt != null) opath.DeletePath();
                    var ndir = odir;
                    bool cf = bmc.CodeFinisher.IsNotBlank();
                    if (set.SaveBendReports && part.BendTech != null)
                    {
                        part.Info.DisplayName = P.Name;
                        UpdateProgNo(part, tooling, bmc);
                        // With a code finisher, outputs are generated into a temp folder and
                        // copied to the destination by DoRunCodeFinisher. The temp folder is
                        // disposed in finally.
                        if (cf)
                        {
                            tpd = TmpDir.New();
                            ndir = tpd;
                        }
                        if (fdt == null && bdt != null)
                        {
                            // Drawings keep the part's material name. Report and program take the
                            // RM name, and the original name is restored in finally.
                            if (set.ShowRMInReports)
                            {
                                bdt.GenerateOutputs(ndir, EProgOutput.Drawings);
                                var oname = part.Info.MatlName; if (P.RM.IsNotBlank()) part.Info.MatlName = P.RM;
                                try { bdt.GenerateOutputs(ndir, EProgOutput.BendReport | EProgOutput.ProgramFile); }
                                finally { part.Info.MatlName = oname; }
                            }
                            else bdt.GenerateOutputs(ndir, EProgOutput.All);
                        }
                        if (bmc.CodeFinisher.IsNotBlank()) DoRunCodeFinisher(bmc, tpd, odir);
                    }
                }
                catch { return false; }
                finally { tpd?.Dispose(); }
            }
        }
        return true;
    }

    /// <summary>
    /// Runs Apps\&lt;finisher&gt;.Cmd.CF.exe on each file whose name ends in the machine's NC
    /// extension, passing CFArgs as -key=value. If no .out file appears, the original is copied
    /// instead. Other files are copied unchanged, overwriting the destination.
    /// </summary>
    private static void DoRunCodeFinisher(BendMachine bmc, string indir, string outdir)
    {
        if (bmc.CodeFinisher.IsBlank()) return;
        var cfapp = BA.GetLocalFile($@"Apps\{bmc.CodeFinisher}.Cmd.CF.exe");
        if (!cfapp.IsFile()) return;
        var finishArgs = $"{Tools.CmdOp.CodeFinish} " + string.Join(" ", bmc.CFArgs.Select(x => "-" + x.Key + "=" + x.Value));
        foreach (var file in Directory.GetFiles(indir))
        {
            var name = Path.GetFileName(file);
            if (name.EndsWithIC(bmc.NCExtension))
            {
                var ofile = file + ".out";
                var args = finishArgs + $" \"{file}\" \"{file}.out\"";
                BA.RunHiddenCommandLineApp(cfapp, args, out _);
                if (!ofile.IsFile()) ofile = file;
                File.Copy(ofile, Path.Combine(outdir, name), true);
            }
            else File.Copy(file, Path.Combine(outdir, name), true);
        }
    }
    #endregion
    #region Action areas for move sketch history offering

    public static string? GetTmpOutput(this Part P, string url)
    {
        // When no OutDir temp value is recorded, returns whatever that lookup produced. Otherwise
        // it reads the entry keyed by part name, '+', and the lowercased url.
        if (!P.GetTmp("OutDir", out string? path)) return path;
        P.GetTmp(P.Name + "+" + url.ToLower(), out string? fpath);
        return fpath;
    }
    #endregion
}
