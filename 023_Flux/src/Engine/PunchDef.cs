using System.Collections.Generic;

namespace Flux;

/// <summary>
/// The punching head definition of a cut machine.
/// </summary>
public class PunchDef
{
	/// <summary>The turret stations.</summary>
	public List<Station> Stations = new();

	/// <summary>A turret station: its NC code, and whether it can rotate (index) its tool.</summary>
	public class Station
	{
		public string Code;
		public bool Indexing;
	}
}
