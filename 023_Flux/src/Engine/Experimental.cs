using System;
using System.Collections.Generic;
using System.IO;

namespace Flux;

/// <summary>
/// Switches for experimental features, read once from home:System/experimental.ini as
/// <c>Name=1</c> lines. A missing file or key leaves the feature off.
/// </summary>
public static class Experimental
{
	static IniFile sIni;

	static bool Get(string key)
	{
		if (sIni == null)
		{
			var lines = new List<string>();
			try
			{
				using (var stm = BA.OpenRead("home:System/experimental.ini"))
				using (var sr = new StreamReader(stm))
				{
					string line;
					while ((line = sr.ReadLine()) != null)
						lines.Add(line);
				}
			}
			catch (Exception)
			{
			}
			sIni = new IniFile(lines);
		}
		return sIni.GetB(key, false);
	}

	public static bool ACBLaser => Get(nameof(ACBLaser));
	public static bool AllowPingPongOff => Get(nameof(AllowPingPongOff));
	public static bool BeldavexOutput => Get(nameof(BeldavexOutput));
	public static bool BendAid => Get(nameof(BendAid));
	public static bool BendFormsinGeo => Get(nameof(BendFormsinGeo));
	public static bool BoostForms => Get(nameof(BoostForms));
	public static bool BtdImportExport => Get(nameof(BtdImportExport));
	public static bool BendToolCreator => Get(nameof(BendToolCreator));
	public static bool BToolExportDLD => Get(nameof(BToolExportDLD));
	public static bool CheckFoldOffCenter => Get(nameof(CheckFoldOffCenter));
	public static bool DiffPartGap => Get(nameof(DiffPartGap));
	public static bool DLCGraphics => Get(nameof(DLCGraphics));
	public static bool FitArcOrLine => Get(nameof(FitArcOrLine));
	/// <summary>The machine id of the flex cell (<c>FlexCellMC=id</c>); null when not set.</summary>
	public static string FlexCellMC { get { Get(nameof(FlexCellMC)); return sIni.GetS(nameof(FlexCellMC), null); } }
	public static bool ForceDXFImportUnit => Get(nameof(ForceDXFImportUnit));
	public static bool MCAnalysis => Get(nameof(MCAnalysis));
	public static bool MagicCut => Get(nameof(MagicCut));
	public static bool NestingHook => Get(nameof(NestingHook));
	public static bool TangentialRouting => Get(nameof(TangentialRouting));
	public static bool WindowMode => Get(nameof(WindowMode));

	/// <summary>Drops the values read so far; the next use reads the file again.</summary>
	public static void Load() => sIni = null;

	/// <summary>Writes the current value of every switch back to the file.</summary>
	public static void Save()
	{
		var lines = new List<string>();
		foreach (var pi in typeof(Experimental).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
		{
			object v = pi.GetValue(null);
			if (v is bool b)
				lines.Add($"{pi.Name}={(b ? 1 : 0)}");
			else if (v != null)
				lines.Add($"{pi.Name}={v}");
		}
		using (var stm = BA.OpenWrite("home:System/experimental.ini"))
		using (var sw = new StreamWriter(stm))
			foreach (var line in lines)
				sw.WriteLine(line);
	}
}
