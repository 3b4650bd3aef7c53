using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux;

/// <summary>
/// A bend chart: a sheet material with its strength, density and the K-factors that set where the
/// neutral fibre lies in a bend. The list is read once from the user's list (home:System/material.curl), or from
/// btool:Material.curl when that is missing or empty.
/// </summary>
public class Material
{
	public int Id;
	public string Name;
	public string DisplayName;
	public string[] AltNames;
	public string TechName;
	/// <summary>Name the machine controls know the material by.</summary>
	public string NCName;
	/// <summary>True for the materials of the standard list (not added by the user).</summary>
	public bool Standard;
	public float Density;
	public float Tensile;
	public float EModulus;
	public float SModulus;
	public float SpringbackFactor;
	public float FoldTensile;
	/// <summary>Fold springback angles (degrees) at two thicknesses; between them the angle is interpolated.</summary>
	public FoldSpringbackPoint[] FoldSpringback;
	public float FoldKFactor = 0.5f;
	/// <summary>Id of the material whose bend data this one uses; 0 for none.</summary>
	public int BendAlias;
	public bool Magnetic;
	public BKFactor[] BendKFactor;
	/// <summary>The stock sheets of this material.</summary>
	public List<RawMaterial> RawMaterials = new();

	/// <summary>Fold springback angle (degrees) at a sheet thickness.</summary>
	public struct FoldSpringbackPoint
	{
		public float Thickness;
		public float Angle;
	}

	/// <summary>One row of the K-factor table: the K-factor at a radius/thickness ratio.</summary>
	public struct BKFactor
	{
		public float RTRatio;
		public float KFactor;
	}

	public const string File = "btool:Material.curl";
	/// <summary>The user's list, kept as a Materials object.</summary>
	public const string UserFile = "home:System/material.curl";
	static List<Material> sAll;

	/// <summary>The loaded list; setting null makes the next use read it again.</summary>
	public static IReadOnlyList<Material> All { get => sAll ??= Load(); set => sAll = value?.ToList(); }

	static List<Material> Load()
	{
		try
		{
			var user = (AuCurl.Load(UserFile) as Materials)?.All;
			if ((user.IsBlank() ? AuCurl.Load(File) : user) is IEnumerable<Material> list)
			{
				var all = list.ToList();
				foreach (var m in all)
					foreach (var rm in m.RawMaterials)
						rm.Matl = m;
				return all;
			}
		}
		catch (Exception e)
		{
			FX.Out(EOut.Warning, $"{File}: {e.Message}");
		}
		return new List<Material>();
	}

	/// <summary>Forgets the loaded list; the next use reads it again.</summary>
	public static void Flush() => sAll = null;

	/// <summary>
	/// The material of that name (or alternative name), ignoring case. With fallback, an unknown
	/// name gives the first material of the list.
	/// </summary>
	public static Material Find(string name, bool fallback = false)
	{
		var all = All;
		var m = name.IsBlank() ? null : all.FirstOrDefault(a => a.Name.EqualsIC(name) || (a.AltNames?.Any(b => b.EqualsIC(name)) ?? false));
		return m ?? (fallback ? all.FirstOrDefault() : null);
	}

	public static Material FindById(int id) => All.FirstOrDefault(a => a.Id == id);

	/// <summary>A new empty material, numbered after the highest id of the list; Add puts it in the list.</summary>
	public static Material New() => new Material { Id = All.Count == 0 ? 1 : All.Max(a => a.Id) + 1, RawMaterials = new() };

	/// <summary>Adds a material to the loaded list; null is ignored (false).</summary>
	public static bool Add(Material m)
	{
		if (m == null) return false;
		_ = All;
		sAll.Add(m);
		return true;
	}

	/// <summary>Takes a material out of the loaded list; false when it was not in it.</summary>
	public static bool Remove(Material m)
	{
		_ = All;
		return sAll.Remove(m);
	}

	/// <summary>Tidies the alternative names after an edit: trimmed, blanks and repeats (ignoring case) dropped.</summary>
	public void UpdateAltNames()
	{
		AltNames = AltNames?.Select(a => a?.Trim()).Where(a => !a.IsBlank()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
	}

	/// <summary>Takes over the strength, springback and K-factor data of another material; names, id and stock stay.</summary>
	public void CopyFrom(Material m)
	{
		Density = m.Density;
		Tensile = m.Tensile;
		EModulus = m.EModulus;
		SModulus = m.SModulus;
		SpringbackFactor = m.SpringbackFactor;
		FoldTensile = m.FoldTensile;
		FoldSpringback = m.FoldSpringback?.ToArray();
		FoldKFactor = m.FoldKFactor;
		Magnetic = m.Magnetic;
		BendKFactor = m.BendKFactor?.ToArray();
	}

	/// <summary>
	/// The K-factor for a bend of this radius in this thickness, interpolated linearly in the
	/// radius/thickness ratio; outside the table the nearest row is used, and with no table 0.5.
	/// </summary>
	public double GetKFactor(double thickness, double radius)
	{
		var tab = BendKFactor;
		if (tab == null || tab.Length == 0 || thickness <= 0) return 0.5;
		var r = radius / thickness;
		var rows = tab.OrderBy(a => a.RTRatio).ToArray();
		if (r <= rows[0].RTRatio) return rows[0].KFactor;
		for (int i = 1; i < rows.Length; i++)
		{
			if (r <= rows[i].RTRatio)
			{
				var a = rows[i - 1];
				var b = rows[i];
				var t = (r - a.RTRatio) / (b.RTRatio - a.RTRatio);
				return a.KFactor + t * (b.KFactor - a.KFactor);
			}
		}
		return rows[rows.Length - 1].KFactor;
	}

	/// <summary>The K-factor used for panel-bender (fold) flats.</summary>
	public double GetFoldKFactor(double thickness) => FoldKFactor;

	public override string ToString() => Name;
}

/// <summary>A material list as stored in a curl file.</summary>
public class Materials
{
	public List<Material> All = new();

	/// <summary>Writes the list to a curl file.</summary>
	public void Save(string filename) => AuCurl.Save(this, filename);
}
