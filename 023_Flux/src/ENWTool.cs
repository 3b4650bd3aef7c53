/*
 * Loads fold ENW tool definitions from "ftool:" zip packages. Scalar settings come from data.ini
 * and the profile from profile.dxf. One instance per name is cached in a static dictionary until
 * FlushCache clears it. Collision geometry is built lazily: CrashProfile discretizes the profile
 * once, and GetCollider builds and caches one collider per rounded length.
 */
#region Using directives
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.IO.Compression;
using System.Reflection.PortableExecutable;
#endregion
namespace Flux;

public class ENWTool
{
	static Dictionary<string, ENWTool> sDict;
	public readonly string Name;
	readonly int Magazine;
	public readonly Pline Profile;
	public readonly bool ForNegativeBend, ForHeelHem;
	public readonly float Height, Radius, YFootprint, HeelHeight;
	public readonly float YForPrebend = 9.5f, Tonnage, TonnageNegativeBend;
	Dictionary<int, Collider> mColliders = [];

	/// <summary>
	/// If the package is missing or its Class is not "Fold-ENW", every field keeps its default, so
	/// Name stays null and YForPrebend stays 9.5.
	/// </summary>
	private ENWTool(string name)
	{
		var stream = BA.OpenRead("ftool:" + name + ".tdata");
		if (stream != null)
		{
			using var zip = new ZipArchive(stream, ZipArchiveMode.Read);
			var ini = zip.GetIni("data.ini");
			if (ini != null && ini.GetS("Class") == "Fold-ENW")
			{
				Name = ini.GetS("Name");
				Height = ini.GetF("Height");
				YFootprint = ini.GetF("YFootprint");
				Radius = ini.GetF("Radius");
				ForNegativeBend = ini.GetN("NegativeBend") > 0;
				ForHeelHem = ini.GetN("HeelHem") > 0;
				Magazine = ini.GetN("Magazine");
				HeelHeight = ini.GetF("HeelHeight");
				Profile = zip.GetPline("profile.dxf");
				YForPrebend = ini.GetF("YCantilever", 9.5);

				Tonnage = ini.GetF("Tonnage");
				TonnageNegativeBend = ini.GetF("TonnageNegativeBend");
				// A tonnage of zero in the data is replaced by 100000.
				if (Tonnage.IsZero()) Tonnage = 100000;
				if (TonnageNegativeBend.IsZero()) TonnageNegativeBend = 100000;
			}
		}
	}

	public static void FlushCache() => sDict = null;

	public static ENWTool Get(string name)
	{
		sDict ??= new();
		// Failed loads are cached as well, so a missing tool is not retried until FlushCache.
		if (!sDict.TryGetValue(name, out var tool))
			sDict[name] = tool = new(name);
		return tool;
	}

	Pline _crashProfile;
	public Pline CrashProfile
	{
		get
		{
			if (_crashProfile is null)
				_crashProfile = Profile.DiscretizeP(0.1).Freeze();
			return _crashProfile;
		}
	}

	public Collider GetCollider(double flength)
	{
		// Adding 0.49 and truncating rounds to a whole unit with halves going down: 100.5 gives
		// 100, 100.51 gives 101.
		int l = (int)(flength + 0.49);
		if (!mColliders.TryGetValue(l, out var c))
		{
			var head = new Pline(@"M-137.5,-52.7 H-125 V-19.5 H-156.5 V-34.2 H-150.5 V-45.2 Z").Move(0, 19.5 + Height);
			c = new Collider(Mesh3.MakeXTube([CrashProfile, head], l, false));
			// The cached collider joins the profile-and-head tube of length l with a second tube
			// of length 0 built with the flag set.
			var h = new Collider(Mesh3.MakeXTube([CrashProfile, head], 0, true));
			Collider.Concat(ref c, h);
			mColliders[l] = c;
		}
		return c;
	}

	/// <summary>
	/// A machine-specific magazine ID keyed by Name takes precedence; otherwise the Magazine value
	/// from data.ini is used, and a null Name is looked up as "".
	/// </summary>
	public int GetID(FoldMachine mc) => mc.MagazineIDs.TryGetValue(Name ?? "", out int mag) ? mag : Magazine;
}
