/*
 * Defines ZBW blades, which are loaded and cached by name from "Fold-ZBW" tool packages, and
 * ZBWMount. ZBWMount places a named blade on one of four carriers as sorted spans, with lengths
 * clamped and rounded down to multiples of 5. A mount reads carrier limits from its FoldTech and
 * asks it to regenerate blade compositions and to check excess.
 */
#region Using directives
using System.Linq;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
#endregion
namespace Flux;

public class ZBWBlade
{
	static Dictionary<string, ZBWBlade> sDict;
	public readonly string Name;
	readonly int Id;
	public readonly Pline Profile;
	public readonly float Height, Radius, Tonnage;
	Pline _crashProfile;
	Dictionary<int, Collider> mColliders = [];

	/// <summary>
	/// With a missing package or another Class, fields stay default and Name is null; Get caches
	/// that instance as well.
	/// </summary>
	private ZBWBlade(string name)
	{
		var stream = BA.OpenRead("ftool:" + name + ".tdata");
		if (stream != null)
		{
			using var zip = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read);
			var ini = zip.GetIni("data.ini");
			if (ini != null && ini.GetS("Class") == "Fold-ZBW")
			{
				Name = ini.GetS("Name");
				Height = ini.GetF("Height");
				Radius = ini.GetF("Radius");
				Tonnage = ini.GetF("Tonnage");
				Profile = zip.GetPline("profile.dxf");
				Id = ini.GetN("ID");
			}
		}
	}

	public static void FlushCache() => sDict = null;

	public static ZBWBlade Get(string name)
	{
		sDict ??= new();
		if (!sDict.TryGetValue(name, out var ztool))
			sDict[name] = ztool = new(name);
		return ztool;
	}

	public Collider GetCollider(double flength)
	{
		// Rounds to whole units with halves going down, as ENWTool does, and caches one tube
		// collider per rounded length.
		int l = (int)(flength + 0.49);
		if (!mColliders.TryGetValue(l, out var c))
			mColliders[l] = c = new Collider(Mesh3.MakeXTube(CrashProfile, l, true));
		return c;
	}

	public int GetID(FoldMachine mc) => mc.MagazineIDs.TryGetValue(Name ?? "", out int mag) ? mag : Id;

	public Pline CrashProfile {
		get {
			if (_crashProfile is null)
				_crashProfile = Profile.DiscretizeP(0.1).Freeze();
			return _crashProfile;
		}
	}
}

public class ZBWMount
{
	int[] _composition;

	public string Blade;
	public EKind Kind;
	public DRange[] Spans;
	FoldTech _tech;

	public ZBWMount(FoldTech tech, string name, EKind kind, double length)
	{
		Blade = name;
		Kind = kind;
		_tech = tech;
		// Carriers are indexed by EKind, so ZBWCarriers must follow the order BotLeft, BotRight,
		// TopLeft, TopRight.
		var carrier = tech.ZBWCarriers[(int)kind];
		int max = carrier.Installed ? (int)carrier.Length : 900;
		// Example: length 123.96 on an uninstalled carrier becomes 124.06, is clamped to 25..900,
		// truncates to 124 and rounds down to 120.
		int len = (int)((length + 0.1).Clamp(25, max));
		len = len / 5 * 5;
		Spans = [new(0, len)];
	}

	public ZBWMount(FoldTech tech, string name, EKind kind, IList<DRange> spans)
	{
		Blade = name;
		Kind = kind;
		_tech = tech;
		var carrier = tech.ZBWCarriers[(int)kind];
		int max = carrier.Installed ? (int)carrier.Length : 900;

		for (int i = 0; i < spans.Count; i++)
		{
			int len = (int)((spans[i].Length + 0.1).Clamp(25, max));
			len = len / 5 * 5;
			double min = spans[i].Min.Round(0);
			// The caller's list is overwritten in place with the normalized spans, each starting
			// at its rounded Min.
			spans[i] = new(min, min + len);
		}

		Spans = [.. spans.OrderBy(a => a.Min)];
	}

	private ZBWMount() { }

	public bool HasExcess => _tech.HasExcess(this);

	public enum EKind {
		BotLeft, BotRight, TopLeft, TopRight
	}

	public int[] Composition {
		get {
			// RegenZBW may set Composition through the setter; if it stays null, a single piece of
			// Length rounded down to a multiple of 5 is used.
			_tech.RegenZBW();
			if (_composition == null) {
				_tech.RegenZBW();
				_composition = [5 * ((int)Length / 5)];
			}
			return _composition;
		}
		set => _composition = value;
	}

	public bool IsLeft => Kind is EKind.TopLeft or EKind.BotLeft;

	public bool IsBottom => Kind is EKind.BotLeft or EKind.BotRight;

	public float Length => (float)Spans.Length();

	public FoldTech Tech {
		get => _tech;
		set => _tech = value;
	}
}
