/*
 * Places bend tools on a part: the part's bends are exported to a file read back as INI, one Bend
 * record per "Bend n" section is collected, a tool name is looked up in the configuration INI by
 * material section and formatted thickness key, a tool is placed at each bend, and success is
 * judged by how much the part's bendline count grew.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using MetaCAMLib;
using Dradetor.API;
using Dradetor.Tools;

internal class LanlaRen
{
	public enum BendStatus
	{
		Error = 0,
		OK = 1
	}
	enum BendType
	{
		L90,
		LAlpha,
		Z90,
		ZAlpha,
		U90
	}

	class Bend
	{
		public double XValue;
		public double Radius;
		public double Angle;
		public static double operator -(Bend bend1, Bend bend2)
		{
			return bend1.XValue - bend2.XValue;
		}
	}
	readonly Dictionary<int, Bend> Bends = [];
	readonly INI Ini;
	readonly string? InputPath;
	readonly string? Material;
	readonly double? Thickness;
	readonly string DefaultBendTool;
	readonly bool IsBendOnly;
	public LanlaRen(Dictionary<string, string> args)
	{
		// A configuration file on disk takes precedence; otherwise the embedded copy is used.
		var iniPath = Path.Combine(MCAM.Dir, @"Tools\Valrotro", "LanlaRen.ini");
		Ini = File.Exists(iniPath) ? new INI(iniPath) : INI.FromResource("LanlaRen.Cmd.AT.Res.LanlaRen.ini");
		// TryGet leaves the default in val but returns false when the key is absent, so these
		// fields stay unset then, and IsBendOnly is false; DefaultBendTool takes the default.
		args.TryGet("DefaultBendTool", out this.DefaultBendTool, "50");
		if (args != null && args.TryGet("IsBendOnly", out bool isBendOnly, true))
			this.IsBendOnly = isBendOnly;
		if (args != null && args.TryGet("InputPath", out string? inputPath, Path.GetTempPath()))
			this.InputPath = inputPath;
		if (args != null && args.TryGet("Material", out string? material, "Steel"))
			this.Material = material;
		// Parsed with the current culture, matching Program, which passes thickness through
		// double.ToString().
		if (args != null && args.TryGet("Thickness", out string? thicknessAsString, "0.15") && double.TryParse(thicknessAsString, out double thickness))
			this.Thickness = thickness;
	}

	public BendStatus ApplyTooling(IaPart part)
	{
		// With units other than "mm", thickness is converted to inches: 3.175 × (1/25.4) = 0.125.
		double Factor = (Ini.SetSection("Header").GetS("units", "inch") == "mm") ? 1 : 1 / 25.4; // Factor for imperial or metric
		var width = part.GetNumericProp((int)propIndex.PART_W);
		var partBendLines = part.GetNumericProp((int)propIndex.PART_BENDLINES);
		var savepath = Path.Combine(InputPath, "part.bends");
		// The saved file is read as an INI with a Header section holding BendCount and one "Bend
		// n" section per bend.
		part.SaveAs(savepath);
		var inibnd = new INI(savepath);

		// The part is re-saved and re-read after rotation, because the later loop takes StartX
		// from inibnd and needs the rotated coordinates.
		void ValidateBend() // Handle edge-case where bends are rotated 90 degrees veritcally instead of them being flat
		{
			inibnd.SetSection("Bend 1");
			if (inibnd.GetD("StartY").Eq(inibnd.GetD("EndY")))
			{
				part.Rotate(Math.PI / 2);
				part.MoveToOrigin();
				part.Save();
				part.SaveAs(savepath);
				inibnd = new INI(savepath);
			}
		}

		// Process bends
		var bendCount = inibnd.SetSection("Header").GetN("BendCount", 0);
		if (bendCount == 0) // Shortcut if no bends are found
			return BendStatus.OK;
		ValidateBend();
		for (var i = 1; i <= bendCount; i++)
		{
			inibnd.SetSection("Bend " + i);
			// Direction 0 keeps the angle's sign; any other value negates it, e.g. Angle 90 with
			// Direction 1 gives -90.
			int direction = inibnd.GetN("Direction", 0) == 0 ? 1 : -1;
			// Keys 1..bendCount match the index loop used when placing tools.
			Bends.Add(i, new Bend()
			{
				XValue = inibnd.GetD("StartX"),
				Angle = inibnd.GetD("Angle") * direction,
				Radius = inibnd.GetD("InnerRadius")
			});
		}
		// An absent thickness falls back to 1 before unit conversion.
		var matThickness = Thickness.GetValueOrDefault(1) * Factor;
		// The key always has three decimals in invariant form, e.g. "0.125", so it must match the
		// configuration keys exactly.
		var matThicknessAsString = Math.Round(matThickness, 3).ToString("0.000", CultureInfo.InvariantCulture);
		// When the thickness key is missing from the material section, DefaultBendTool is used.
		var toolnameToPlace = Ini.SetSection(Material).GetS(matThicknessAsString, DefaultBendTool);
		try
		{
			for (var i = 1; i <= Bends.Count; i++)
				part.PlaceTool(toolnameToPlace, Bends[i].Angle, 1, Bends[i].XValue, width / 2, 0, 1, 1, 0, 0, 0);
		}
		catch { }
		// Success needs exactly one new bendline per bend: 2 before, 3 bends, 5 after gives OK.
		if ((part.GetNumericProp((int)propIndex.PART_BENDLINES) - partBendLines) != bendCount) // Check if outcome is as expected
			return BendStatus.Error;

		// Successfull operation
		return BendStatus.OK;
	}
}
