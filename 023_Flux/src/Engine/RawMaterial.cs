using System.Collections.Generic;
using System.Linq;

namespace Flux;

/// <summary>
/// A stock sheet of a material: a name of its own (with alternative names) and a thickness.
/// </summary>
public class RawMaterial
{
	public string Name;
	public string[] AltNames;
	public double Thickness;
	/// <summary>The material (bend chart) this sheet is made of.</summary>
	public Material Matl;

	/// <summary>The raw material of that name or alternative name, ignoring case, over all materials; null if none.</summary>
	public static RawMaterial Find(string name)
	{
		if (name.IsBlank()) return null;
		return Material.All.SelectMany(m => m.RawMaterials)
			.FirstOrDefault(a => a.Name.EqualsIC(name) || (a.AltNames?.Any(b => b.EqualsIC(name)) ?? false));
	}

	public override string ToString() => Name;
}
