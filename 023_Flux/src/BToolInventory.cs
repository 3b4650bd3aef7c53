/*
 * Keeps per-tool piece inventories, filled by the serialized TxtInventory setter, which resolves
 * each GUID through BToolLibrary and skips unknown tools. ToToolList copies them into an
 * unfiltered BToolList with default penalties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Flux
{
// DEPRECATED in version '1.7+'.
public class BToolInventory {

	readonly Dictionary<BTool, BTool.Piece[]> _inventory = new Dictionary<BTool, BTool.Piece[]>();

	public BToolList ToToolList() {
		var btl = new BToolList() { Unfiltered = true };
		foreach (var (tool,inv) in _inventory)
			btl.Add(tool, tool.GetDefaultPenalty(), inv);
		return btl;
	}

	[AuInclude] Dictionary<Guid, BTool.Piece[]> TxtInventory {
		get => null;
		set {
			foreach (var datum in value) {
				Guid guid = datum.Key;
				var tool = BToolLibrary.FindTool(guid);
				if (tool != null)
					_inventory[tool] = datum.Value;
			}
		}
	}

}
}
