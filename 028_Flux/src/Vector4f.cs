/*
 * Four-float vector with a W component, used as a homogeneous form of Vector3f: widening sets W to
 * 1, and narrowing divides X, Y and Z by W.
 */
namespace Flux;

public struct Vector4f
{
	public float X; // (4)
	public float Y; // (4)
	public float Z; // (4)
	public float W; // (4) = 1f normally

	//--------------------------

	public Vector4f(double x, double y, double z, double w)
	{
		X = (float)x; Y = (float)y; Z = (float)z; W = (float)w; 
	}
	public Vector4f(float x, float y, float z, float w)
	{
		X = x; Y = y; Z = z; W = w;
	}

	public static explicit operator Vector4f(Vector3f vec)
	{
		return new Vector4f(vec.X, vec.Y, vec.Z, 1);
	}
	public static explicit operator Vector3f(Vector4f vec)
	{
		double w = vec.W;
		// A near-zero W is replaced by 1 to avoid dividing by zero; otherwise (2,4,6,2) becomes
		// (1,2,3).
		if (w > -1e-6 && w < 1e-6) w = 1;
		return new Vector3f(vec.X / w, vec.Y / w, vec.Z / w);
	}
	public override string ToString()
	{
		return $"{X.ToS()},{Y.ToS()},{Z.ToS()},{W.ToS()}";
	}
}
