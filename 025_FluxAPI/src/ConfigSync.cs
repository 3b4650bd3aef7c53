/*
 * Packs configuration files found under FX.DataDir into a zip archive with an XML manifest, and
 * writes such an archive back under that root. Enumerate builds the list of synced files, each
 * with a type label, its size and a revision taken from BA.GetFileTS. Get filters that list
 * against a last-sync revision and reads each file through ReadFile. Set reads the manifest, may
 * wipe existing configuration through DeleteExisting, and writes the selected entries through
 * WriteFile. The database file custom.sdb is handled apart from the rest: it is read and written
 * through TBSBendCalc by way of a temp file, and DeleteFile never removes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Flux.Hex;

namespace Flux.API
{
	internal static class ConfigSync
	{
		/// <summary>
		/// One enumerated file: Name holds the full path as returned by Directory.GetFiles, Type is
		/// the category label written to the manifest, Revision is the BA.GetFileTS value, and Size
		/// is the byte length narrowed to int.
		/// </summary>
		private class Datum
		{
			public string Name;
			public string Type;
			public uint Revision;
			public int Size;
		}

		/// <summary>
		/// Values of a manifest File element's optional Action attribute, which Set honours only
		/// when it is not doing a full reset.
		/// </summary>
		private enum EAction
		{
			Overwrite,
			Delete,
			Ignore,
		}

		/// <summary>
		/// Returns the zip bytes. The manifest's Revision is the highest revision among all
		/// enumerated files, including files that were left out. Incremental echoes lastSyncRev,
		/// and Set uses it to rule out a full reset.
		/// </summary>
		public static byte[] Get ( uint lastSyncRev )
		{
			var ms = new MemoryStream();

			var list = Enumerate();
			var l = FX.DataDir.Length;

			var xml = XDoc.Make();

			xml.Push("FluxConfig")
				.Set("FileVersion", 1)
				.Set("Revision", list.Max(a => a.Revision))
				.Set("Incremental", lastSyncRev);

			using ( var arch = new ZipArchive(ms, ZipArchiveMode.Create, false) )
			{
				foreach ( var item in list )
				{
					var file = item.Name.Replace("\\", "/");
					// Entry names are relative to the root. With DataDir "C:/Data" (length 7) and
					// file "C:/Data/System/settings.curl", slicing from index 8 gives
					// "System/settings.curl".
					var name = file[(l+1)..];

					// Only sync file if it's new
					if ( lastSyncRev <= 0 || BA.GetFileTS(file) > lastSyncRev )
					{
						// lastSyncRev is unsigned, so the `<= 0` test means exactly zero, which
						// selects every file. Any other value keeps only files whose BA.GetFileTS
						// value is higher.
						var bytes = ReadFile(file);

						// ReadFile returns null on any failure, so a file that cannot be read is
						// left out of both the archive and the manifest.
						if ( bytes is not null )
						{
							arch.AddEntry(name, bytes);
							
							xml.Push("File")
								.Set("Name", name)
								.Set("Type", item.Type)
								.Set("Revision", item.Revision)
								.Set("Size", item.Size)
								.Pop();
						}
					}
				}

				// The manifest is added last, once every File element has been pushed.
				arch.AddEntry("manifest.xml", Encoding.UTF8.GetBytes(xml.ToString()));
			}

			// ToArray runs after the archive has been disposed, which writes the zip's central
			// directory; MemoryStream.ToArray still works on a closed stream.
			return ms.ToArray();
		}

		private static void DeleteExisting ()
		{
			var root = FX.DataDir;

			// Deletes the top-level files that match spec in root/folder, then removes the folder
			// if it has no files left.
			void Del1 ( string folder, string spec )
			{
				folder = root+"/"+folder;

				if ( !Directory.Exists(folder) )
					return;

				foreach ( var file in Directory.EnumerateFiles(folder, spec, SearchOption.TopDirectoryOnly) )
				{
					var basic = file.Replace('\\', '/');

					if ( !basic.IsFile() )
						return;

					DeleteFile(basic);
				}

				if ( Directory.GetFiles(folder).Length == 0 )
				{
					try
					{
						Directory.Delete(folder);
					}
					catch
					{}
				}
			}

			// Flat files...
			RemoveFile(root+"/System/settings.curl");
			RemoveFile(root+"/System/material.curl");
			RemoveFile(root+"/System/fabcontainer.ini");
			RemoveFile(root+"/System/custom.sdb");
			RemoveFile(root+"/BGrippers/custom.curl");
			RemoveFile(root+"/BGrippers/priority.csv");

			Del1("BGrippers/Models", "*.mesh");
			Del1("BGrippers/Configs", "*.fxbgripcfg");
			Del1("BGrippers/BuildPlan", "*.pdf");
			Del1("BGrippers/BuildPlan", "*.zip");
			Del1("BendTools/Lists", "*.btools");

			// Only machine subfolders whose name does not convert to 0 through ToInt are cleared.
			// A folder that still has a machine.curl is kept untouched.
			foreach ( var dir in Directory.Exists(root+"/Machine") ? Directory.GetDirectories(root+"/Machine") : Array.Empty<string>() )
			{
				var id = Path.GetFileName(dir);

				if ( id.ToInt() == 0 )
				continue;

				if ( (dir+"/machine.curl").IsFile() )
				continue;

				Flux.Machine.LocalFiles.Concat("marker.bin").ForEach(a => RemoveFile(dir+"/"+a));

				if ( Directory.GetFiles(dir).Length == 0 )
				{
					try
					{
						Directory.Delete(dir);
					}
					catch
					{}
				}
			}

			// Tool library subfolders follow the same rule: names that convert to 0 are skipped,
			// and the per-folder LocalFiles are removed.
			foreach ( var dir in Directory.Exists(root+"/BendTools") ? Directory.GetDirectories(root+"/BendTools") : Array.Empty<string>() )
			{
				var id = Path.GetFileName(dir).ToInt();
				
				if ( id == 0 )
					continue;

				Flux.BToolLibrary.LocalFiles.ForEach(a => RemoveFile(dir+"/"+a));

				if ( Directory.GetFiles(dir).Length == 0 )
				{
					try
					{
						Directory.Delete(dir);
					}
					catch
					{}
				}
			}


			Del1("Lib/Report", "*.ftrep");
			Del1("Forming/Patterns", "*.*");
			Del1("Forming", "*.form");
			Del1("Components", "*.comp");
			Del1("CellComponents", "*.mesh");
			Del1("CellComponents", "*.mesh2");
			Del1("CellComponents", "*.ini");
			Del1("TCell", "*.curl");
			Del1("Lib", "*.bak");
			
			Del1("Cell/Separators", "*.curl");
		}

		/// <summary>
		/// Any path containing "custom.sdb" is never deleted, so both RemoveFile and Del1 leave
		/// that database in place.
		/// </summary>
		private static void DeleteFile ( string filePath )
		{
			if ( filePath.Contains("custom.sdb") )
			{
				return;
			}

			BA.DeleteFile(filePath);
		}

		/// <summary>
		/// The database custom.sdb is first exported by TBSBendCalc.CopyCustom into the temp
		/// directory, then read and the temp copy deleted. Any exception makes the result null.
		/// </summary>
		private static byte[] ReadFile ( string filePath )
		{
			byte[] bytes = null;

			try
			{
				if ( filePath.Contains("custom.sdb") )
				{
					var t = Path.GetTempPath();
					var f = Path.Combine(t, "custom.sdb");

					TBSBendCalc.CopyCustom(t);
					bytes = File.ReadAllBytes(f);
					File.Delete(f);
				}
				else
				{
					bytes = File.ReadAllBytes(filePath);
				}
			}
			catch
			{}

			return bytes;
		}

		/// <summary>
		/// Applies an archive made by Get. A manifest whose Incremental value is greater than zero
		/// forces fullReset to false, so only a full export can wipe existing files.
		/// </summary>
		public static void Set ( byte[] zipdata, bool fullReset )
		{
			using var zip = BA.OpenZip(zipdata);
			XDocument xml;

			using ( var istr = zip.Open("manifest.xml") )
				xml = XDocument.Load(istr);

			if ( xml.Root.AttributeN("Incremental") > 0 )
				fullReset = false;

			var root = FX.DataDir;

			if ( fullReset )
				DeleteExisting();

			foreach ( var file in xml.Root.Elements("File") )
			{
				var name = file.AttributeS("Name");
				// uint.Parse throws on a missing or non-numeric Revision, which aborts the whole
				// import.
				var revision = uint.Parse(file.AttributeS("Revision"));
				var outn = root+"/"+name;
				var overwrite = false;

				// Entry names such as "../x" resolve outside the root and are skipped.
				if ( !IsUnderRoot(root, outn) )
					continue;

				if ( !fullReset )
				{
					// When Action is absent or does not parse, the revision check below decides.
					// Ignore skips the entry, Delete removes the local file, and Overwrite writes
					// regardless of revision.
					if ( Enum.TryParse(file.AttributeS("Action"), out EAction eact) )
					{
						switch (eact)
						{
							case EAction.Ignore: continue;
							case EAction.Delete: DeleteFile(outn); continue;
							default: overwrite = true; break;
						}
					}
				}

				var localTS = BA.GetFileTS(root+"/"+name);

				// In incremental mode an entry is written only if its revision is higher than the
				// local BA.GetFileTS value; for example, 120 against a local 120 is skipped.
				if ( !overwrite && !fullReset && revision <= localTS )
					continue;

				// Entries listed in the manifest but missing from the zip are skipped.
				var data = zip.GetData(name);

				if ( data is not null )
				{
					Directory.CreateDirectory(Path.GetDirectoryName(outn));

					WriteFile(outn, data, revision);
				}
			}

			// Runs once after all writes, including when no entry was written.
			Flux.FBoost.RefreshConfig();
		}

		/// <summary>
		/// The trailing "/" stops a sibling like "C:/DataX" from passing for root "C:/Data". The
		/// comparison ignores case, and GetFullPath resolves ".." segments first.
		/// </summary>
		private static bool IsUnderRoot ( string root, string path )
		{
			var basePath = Path.GetFullPath(root + "/");
			var full = Path.GetFullPath(path);
			return full.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Highest revision over all currently enumerated files.
		/// </summary>
		public static uint Revision => Enumerate().Max(a => a.Revision);

		private static List<Datum> Enumerate ()
		{
			List<Datum> data = new();

			var dir = FX.DataDir;
			// Appends one Datum per file that matches spec in DataDir/path, searching subfolders
			// when recurse is set. Missing folders add nothing.
			void Collect ( string path, string spec, string type, bool recurse )
			{
				var folder = dir+"/"+path;

				if ( !Directory.Exists(folder) )
					return;

				foreach ( var i in Directory.GetFiles(folder, spec, recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly) )
				{
					data.Add(new()
					{
						Name = i,
						Type = type,
						Revision = BA.GetFileTS(i),
						Size = (int)new FileInfo(i).Length
					});
				}
			}

			Collect("System", "settings.curl", "SystemSettings", false);
			Collect("System", "material.curl", "SystemSettings", false);
			Collect("System", "fabcontainer.ini", "SystemSettings", false);
			Collect("System", "custom.sdb", "BendDeductionDB", false);

			// Only inventory.curl is labelled ToolInventory; every other tool library file is
			// ToolCatalog.
			Flux.BToolLibrary.LocalFiles.ForEach(a => Collect("BendTools", a, a == "inventory.curl" ? "ToolInventory" : "ToolCatalog", true));
			Flux.Machine.LocalFiles.Concat("marker.bin").ForEach(a => Collect("Machine", a, "MachineSettings", true));

			Collect("Lib/Report", "*.ftrep", "ReportTemplate", false);
			Collect("BendTools/Lists", "*.btools", "ToolLists", false);
		
			Collect("Forming", "*.form", "FormingDB", false);
			Collect("Forming/Patterns", "*.dxf", "FormingDB", false);
			Collect("Components", "*.comp", "FormingDB", false);
			Collect("CellComponents", "*.mesh", "CellComponent", false);
			Collect("CellComponents", "*.ini", "CellComponent", false);
			Collect("CellComponents", "*.mesh2", "CellComponent", false);

			Collect("BGrippers", "custom.curl", "GripperDB", false);
			Collect("BGrippers", "priority.csv", "GripperDB", false);
			Collect("BGrippers/Models", "*.mesh", "GripperDB", false);
			Collect("BGrippers/Configs", "*.fxbgripcfg", "GripperDB", true);
			Collect("BGrippers/BuildPlan", "*.pdf", "GripperDB", false);
			Collect("BGrippers/BuildPlan", "*.zip", "GripperDB", false);
			
			Collect("BCups", "*.fxbcup", "CupDB", false);

			Collect("FoldTools", "*.tdata", "FoldTool", false);

			Collect("Cell/Separators", "*.curl", "Separator", false);
			
			return data;
		}

		/// <summary>
		/// The database custom.sdb is written to the temp directory, given the revision, handed to
		/// TBSBendCalc.ReplaceCustom, and the temp copy is then deleted. Every exception is
		/// swallowed, so a failed write goes unreported.
		/// </summary>
		private static void WriteFile ( string filePath, byte[] data, uint revision )
		{
			try
			{
				if ( filePath.Contains("custom.sdb") )
				{
					var t = Path.GetTempPath();
					var f = Path.Combine(t, "custom.sdb");

					File.WriteAllBytes(f, data);
					BA.SetFileTS(f, revision);
					TBSBendCalc.ReplaceCustom(f);
					File.Delete(f);
				}
				else
				{
					File.WriteAllBytes(filePath, data);
					BA.SetFileTS(filePath, revision);
				}
			}
			catch
			{}
		}

		/// <summary>
		/// Normalises separators and deletes only paths that pass IsFile, through DeleteFile's
		/// custom.sdb guard.
		/// </summary>
		internal static void RemoveFile ( string file )
		{
			file = file.Replace('\\', '/');

			if ( !file.IsFile() )
				return;

			DeleteFile(file);
		}
	}
}
