using System.Collections.Generic;

namespace Flux;

/// <summary>
/// The fold process hosts the settings of its folds: its sheaf values are those of the part that
/// owns it (values older files kept on the process are moved to the part when loaded).
/// </summary>
public sealed partial class FoldTech : ISheafSite
{
	ISheafSite PartSite => Owner;

	string ISheafSite.SHName => PartSite?.SHName;

	ISheafSite ISheafSite.SHParent => PartSite?.SHParent;

	Dictionary<SH, object> ISheafSite.SHDict
	{
		get => PartSite?.SHDict;
		set { if (PartSite != null) PartSite.SHDict = value; }
	}

	/// <summary>Moves sheaf values saved with the process into the part; values the part already has are kept.</summary>
	void ShiftDictToPart(Dictionary<SH, object> dict)
	{
		var site = PartSite;
		if (site == null || dict == null)
			return;
		var target = site.SHDict ??= new Dictionary<SH, object>();
		foreach (var kv in dict)
			if (!target.ContainsKey(kv.Key))
				target[kv.Key] = kv.Value;
	}
}
