using System.Collections.Generic;

namespace Flux;

/// <summary>
/// The tool turret of a punch machine: stations and the tools mounted in them.
/// </summary>
public class PTurret
{
	/// <summary>The machine the turret belongs to.</summary>
	public CutMachine Mac;

	/// <summary>The tool mounts, one per loaded station.</summary>
	public List<PMount> Mounts = new();

	/// <summary>
	/// The machine's standard turret, stored with the machine as turret.curl; an empty turret when
	/// the machine has none.
	/// </summary>
	public static PTurret LoadDefault(int machineId) =>
		AuCurl.Load($"mc:{machineId}/turret.curl") as PTurret ?? new PTurret();
}

/// <summary>A tool loaded in a turret station, at a mount angle (radians).</summary>
public class PMount
{
	public PunchDef.Station Station;
	public PTool Tool;
	public double Angle;
	/// <summary>The user fixed this mount; autotooling leaves it as it is.</summary>
	public bool IsFixed;
	/// <summary>A step of the current tooling uses this mount's tool.</summary>
	public bool IsUsed;
}
