namespace Flux.BNC;

/// <summary>
/// A numbered coordinate system of a robot bending cell: its kind, the 1-based number of the
/// system it is placed in (0 for none), its offset there, its number within its kind, and its
/// turn there (degrees about X, Y and Z).
/// </summary>
public class CoordSys
{
	public readonly ECoordSys Kind;
	public readonly int Basis;
	public readonly Vector3 Pos;
	public readonly int Number;
	public readonly Vector3 Rot;

	public CoordSys(ECoordSys kind, int basis, Vector3 pos, int number, Vector3 rot = default)
	{
		Rot = rot;
		Kind = kind;
		Basis = basis;
		Pos = pos;
		Number = number;
	}

	/// <summary>The kind, its number as the cell program writes it, and the number within the kind.</summary>
	public ECoordSys EKind => Kind;
	public int NKind => (int)Kind;
	public int Seq => Number;

	public override string ToString() => $"{Kind}{Number} in {Basis}: {Pos}";
}
