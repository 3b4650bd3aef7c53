/*
 * Holds a 4x4 single-precision matrix as sixteen sequential floats filling exactly 64 bytes, built
 * by narrowing each element of a Matrix3. ExactSame compares all sixteen elements, and
 * ExtractRotation goes through the private copy constructor.
 */
using System.Runtime.InteropServices;

namespace Flux
{
    [StructLayout(LayoutKind.Sequential, Pack = 4, Size = 64)]
    public readonly struct Matrix3f 
    {
		public readonly float M11, M12, M13, M14;
		public readonly float M21, M22, M23, M24;
		public readonly float M31, M32, M33, M34;
		/// <summary>
		/// The fourth row stores the translation in DX, DY, DZ.
		/// </summary>
		public readonly float DX, DY, DZ, M44;

		public Matrix3f(Matrix3 a)
        {
			M11 = (float)a.M11; M12 = (float)a.M12; M13 = (float)a.M13; M14 = (float)a.M14;
			M21 = (float)a.M21; M22 = (float)a.M22; M23 = (float)a.M23; M24 = (float)a.M24;
			M31 = (float)a.M31; M32 = (float)a.M32; M33 = (float)a.M33; M34 = (float)a.M34;
			DX = (float)a.DX; DY = (float)a.DY; DZ = (float)a.DZ; M44 = (float)a.M44;
		}

		/// <summary>
		/// Keeps only the upper-left 3x3 and sets the rest to identity, dropping translation.
		/// </summary>
		private Matrix3f(Matrix3f a)
		{
			M11 = a.M11; M12 = a.M12; M13 = a.M13; M14 = 0f;
			M21 = a.M21; M22 = a.M22; M23 = a.M23; M24 = 0f;
			M31 = a.M31; M32 = a.M32; M33 = a.M33; M34 = 0f;
			DX = DY = DZ = 0f; M44 = 1f;
		}

		public bool ExactSame(ref Matrix3f b)
		{
			// Float equality means any NaN element makes this false, while 0 and -0 compare equal.
			return M11 == b.M11 && M12 == b.M12 && M13 == b.M13 && M14 == b.M14 &&
				M21 == b.M21 && M22 == b.M22 && M23 == b.M23 && M24 == b.M24 &&
				M31 == b.M31 && M32 == b.M32 && M33 == b.M33 && M34 == b.M34 &&
				DX == b.DX && DY == b.DY && DZ == b.DZ && M44 == b.M44;
		}

		public Matrix3f ExtractRotation() // if built with translation and rotation should give back just rotation.
		{
			return new Matrix3f(this);
		}
    }
}
