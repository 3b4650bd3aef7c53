/*
 * Value-type wrapper for an inner coordinate system made of an origin and X and Y axes, with a Z
 * axis taken from the inner system. It also has a world instance and operators that combine it
 * with a matrix or a vector, each returning a new CoordSystem.
 */
namespace Flux.API;

public readonly struct CoordSystem {
	internal readonly Flux.CoordSystem Q;
	internal CoordSystem(Flux.CoordSystem q) { Q = q; }
	public override string ToString() => Q.ToString();

	/// <summary>
	/// No Z axis is passed in; VecZ is later read from the inner system built from these three
	/// values.
	/// </summary>
	public CoordSystem(Point3 org, Vector3 vecx, Vector3 vecy) {
		Q = new Flux.CoordSystem(org.Q, vecx.Q, vecy.Q);
	}
	/// <summary>Origin</summary>
	public Point3 Org => new(Q.Org);

	/// <summary>X-Axis</summary>
	public Vector3 VecX => new(Q.VecX);

	/// <summary>Y-Axis</summary>
	public Vector3 VecY => new(Q.VecY);

	public static CoordSystem World => new(Flux.CoordSystem.World);

	/// <summary>True if it's the standard coordinate system</summary>
	public bool IsWorld => Q.IsWorld;

	public Vector3 VecZ => new(Q.VecZ);

	public static CoordSystem operator *(CoordSystem cs, Matrix3 xfm)
		=> new(cs.Q * xfm?.Q);
	public static CoordSystem operator +(CoordSystem cs, Vector3 vec)
		=> new(cs.Q + vec.Q);
}
