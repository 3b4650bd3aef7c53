/*
 * Caches every tool list found in the lists directory and rebuilds the cache when the directory
 * timestamp changes or Flush clears it. Find, Clone, Revert, Import and SelectFor all work through
 * All; Import and Remove change files and call Flush so the next read reloads. SelectFor returns
 * the matching list with the highest Matches score.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using static Flux.Sheaf;

namespace Flux
{
public static class BToolLists {
	public static string Dir => FX.DataDir + @"/BendTools/Lists";

	static BToolList[] sAll;
	static DateTime	sTimestamp;

	public static void Add(BToolList newTL) {
		// Changes only the cache; the new list is lost at the next reload unless it has been
		// saved.
		sAll = All.Concat(newTL).ToArray();
	}

	public static BToolList Find(string name) {
		return All.FirstOrDefault(a => a.Name.EqualsIC(name));
	}

	/// <summary>
	/// Return cached copy of all tool lists, reloading when the directory changes
	/// </summary>
	public static BToolList[] All {
		get {
			Directory.CreateDirectory(Dir);
			if (BA.UpdateDirTS(Dir, ref sTimestamp))
				sAll = null;
			if (sAll == null) {
				var tls = new List<BToolList>();
				foreach (var file in BA.EnumFiles("btool:Lists", ".btools")) {
					try {
						var btl = BToolList.Load(file);
						if (btl == null)
							continue;
						// A later file with a duplicate GUID gets a new one and is saved, so the
						// lists stay distinct on the next load.
						if (tls.Any(a => a.Guid == btl.Guid)) {
							btl.Guid = Guid.NewGuid();
							btl.SaveTo(file); // and config stuff will update this!! yuck!
						}
						tls.Add(btl);
					} catch (Exception e) {
#pragma warning disable CS0618 // Type or member is obsolete
						// A file that throws while loading is reported and left out.
						FX.Out(EOut.Warning,721, file, e);
#pragma warning restore CS0618 // Type or member is obsolete
					}
				}
				sAll = tls.ToArray();
			}
			return sAll;
		}
	}

	/// <summary>
	/// Returns tool list's new name.
	/// </summary>
	public static string Clone(BToolList list) {
		var root = list.Name;
		int rootN = root.Length;
		// Strips a single-digit "-N" suffix: "Press-3" tries "Press-1", "Press-2" and so on, while
		// "Press-12" keeps its suffix and tries "Press-12-1".
		if (rootN > 2 && root[rootN-2] == '-' && root[rootN-1].IsDigit())
			root = root.Substring(0, root.Length-2);
		for (int i = 1; ; ++i) {
			var name = $"{Dir}/{root}-{i}.btools";
			if (!File.Exists(name) && Find($"{root}-{i}") == null) {
				// Copy into new file
				try {
					// Saves to the new path and loads it back to get a copy, then gives it a fresh
					// GUID and deletes the file. The clone exists only in the cache until it is
					// saved. Errors are swallowed, but the new name is still returned.
					AuCurl.Save(list, name);
					var btl = (BToolList)AuCurl.Load(name);
					btl.Guid = Guid.NewGuid();
					btl.Name = Path.GetFileNameWithoutExtension(name);
					BA.DeleteFile(name);
					sAll = All.Concat(btl).OrderBy(a => a.Name).ToArray();
				} catch {}
				return Path.GetFileNameWithoutExtension(name);
			}
		}
	}

	/// <summary>
	/// Copies the file under BendTools/Lists; null when the file holds no tool list
	/// </summary>
	public static BToolList Import(string file) {
		var btl = BToolList.Load(file);
		if (btl == null)
			return null;
		btl.Filename = Path.Combine(Dir, Path.GetFileName(file));
		if (File.Exists(btl.Filename))
			btl.Filename = GetNewName();
		if (All.Any(a => a.Guid == btl.Guid))
			btl.Guid = Guid.NewGuid();
		using (var writeS = BA.OpenWrite(btl.Filename))
			AuCurl.Save(btl, writeS);
		Flush();
		return btl;
	}

	public static void Revert(BToolList list) {
		for (int i = 0; i < All.Length; ++i) {
			if (All[i] == list) {
				if (list.Filename.IsBlank())
					break;
				// Reloads the list from disk in place, discarding unsaved edits; a load error
				// leaves the entry unchanged.
				try { All[i] = BToolList.Load(All[i].Filename); } catch { }
				break;
			}
		}
	}

	public static void Remove(BToolList list) {
		if (FX.Diagnostic)
			return;
		var fn = list.Filename;
		// Maps the "btool:" prefix onto DataDir/BendTools, so "btool:Lists/A.btools" becomes
		// DataDir/BendTools/Lists/A.btools.
		if (fn.StartsWith("btool:"))
			fn = FX.DataDir + @"/BendTools/" + fn.Substring(6, fn.Length-6);
		var name = Path.GetFileName(fn);
		FBoost.SetDeleted("BendTools/Lists/" + name, true);
		BA.DeleteFile(fn);
		Flush();
		Hub.ConfigChanged();
	}

	/// <summary>
	/// Select the best match for the given part and machine.
	/// </summary>
	public static BToolList SelectFor(Part part, BendMachine bmc) {
		List<Tuple<BToolList, int>> matching = new List<Tuple<BToolList, int>>();
		foreach (var btl in All) {
			if (btl.Matches(part, bmc, out var score))
				matching.Add(Tuple.Create(btl, score));
		}
		// OrderByDescending is stable, so lists with equal scores keep the order of All. When more
		// than one list matches, a warning names the one chosen.
		matching = matching.OrderByDescending(a => a.Item2).ToList();
		if (matching.Count == 0)
			return null;
		var best = matching[0].Item1;
		if (matching.Count > 1)
			FX.Out(EOut.Warning, 840, best.Name);
		else
			FX.Out(EOut.Info, 778, best.Name);
		return best;
	}

	public static void Flush() {
		sAll = null;
	}

	public static string GetNewName() {
		for (int i = 1; ; ++i) {
			var name = Dir + "/" + $"Untitled{i}.btools";
			// Checks only the cached lists' filenames, ignoring case, not other files on disk.
			if (!All.Any(a => a.Filename.EqualsIC(name)))
				return name;
		}
	}

}
}
