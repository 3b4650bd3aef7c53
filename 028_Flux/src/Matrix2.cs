/*
 * Represents a 2D affine transform in row-vector form: a point maps to (M11·x + M21·y + DX, M12·x
 * + M22·y + DY), so a * b applies a first and then b. Factory methods build translations,
 * scalings, rotations, reflections and a scene-to-viewport fit, and the * operator composes them.
 * A private flag marks the shared identity, which multiplication, inversion and point mapping
 * skip, and records whether the transform reflects, which composition and inversion carry forward.
 * The flag survives ToString, the string constructor and the byte stream, but equality and hashing
 * ignore it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

#nullable enable annotations

namespace Flux
{
	[AuPrimitive]
	public class Matrix2
	{
		/// <summary>
		/// Only these instances, and matrices read back with the bit set, report IsIdentity; a
		/// matrix computed to equal the identity gets no shortcuts.
		/// </summary>
		public static readonly Matrix2 Identity = new Matrix2(1, 0, 0, 1, 0, 0) { mFlag = EFlag.Identity };
		public static readonly Matrix2 HMirror = new Matrix2(-1, 0, 0, 1, 0, 0) { mFlag = EFlag.Mirror };
		public static readonly Matrix2 VMirror = new Matrix2(1, 0, 0, -1, 0, 0) { mFlag = EFlag.Mirror };

		[Flags]
		private enum EFlag
		{
			None = 0x0,
			Identity = 0x1,
			Mirror = 0x2
		}

		public readonly double M11, M12, M21, M22, DX, DY;

		private EFlag mFlag;	//cannot be readonly since it's being set afterwards

		public Matrix2(double m11, double m12, double m21, double m22, double dx, double dy)
		{
			this.M11 = m11;
			this.M12 = m12;
			this.M21 = m21;
			this.M22 = m22;
			this.DX = dx;
			this.DY = dy;
			this.mFlag = EFlag.None;
		}

		/// <summary>
		/// Centres the scene on the viewport and scales uniformly about the viewport midpoint by
		/// the smaller ratio, so the whole scene fits; e.g. a 200x100 scene in a 100x100 viewport
		/// gives min(1, 0.5) = 0.5. iFlipY negates the y scale, which also sets the mirror flag.
		/// </summary>
		public static Matrix2 Map(Bound2 scene, Bound2 viewport, bool iFlipY = false)
		{
			var c1 = scene.Midpoint;
			var c2 = viewport.Midpoint;

			double scaling = Math.Min(viewport.Height / scene.Height, viewport.Width / scene.Width);
			return Translation(c2.X - c1.X, c2.Y - c1.Y) * Scaling(viewport.Midpoint, scaling, scaling * (iFlipY ? -1 : 1));
		}

		/// <summary>
		/// For a sloped line, shift it down by its y-intercept so it passes through the origin,
		/// rotate it onto the x axis, flip y with VMirror, then undo the rotation and the shift.
		/// </summary>
		public static Matrix2 Mirror(Point2 p1, Point2 p2)
		{
			var xchange = p2.X - p1.X;
			if (!xchange.IsZero())
			{
				double slope = (p2.Y - p1.Y) / xchange;
				double incpt = p1.Y - slope * p1.X;
				double angle = Math.Atan(slope);
				Matrix2 move = incpt.IsZero() ? Identity : Translation(0, -incpt);
				Matrix2 turn = angle.IsZero() ? Identity : Rotation(-angle);
				return move * turn * VMirror * turn.GetInverse() * move.GetInverse();
			}
			else
			{
				// A vertical line has no slope, so x = p1.X is moved onto the y axis and HMirror
				// flips x instead.
				Matrix2 move = Translation(-p1.X, 0);
				return move * HMirror * move.GetInverse();
			}
		}

		/// <summary>
		/// The translation keeps cen fixed: substituting cen into the mapping returns cen for any
		/// angle.
		/// </summary>
		public static Matrix2 Rotation(Point2 cen, double angle)
		{
			var sineTheta = Math.Sin(angle);
			var cosTheta = Math.Cos(angle);
			var dx = cen.X * (1 - cosTheta) + cen.Y * sineTheta;
			var dy = cen.Y * (1 - cosTheta) - cen.X * sineTheta;
			return new Matrix2(cosTheta, sineTheta, -sineTheta, cosTheta, dx, dy);
		}

		public static Matrix2 Rotation(double angle)
		{
			return Rotation(Point2.Zero, angle);
		}

		public static Matrix2 Scaling(double scale)
		{
			return new Matrix2(scale, 0, 0, scale, 0, 0);
		}

		public static Matrix2 Scaling(double xscale, double yscale)
		{
			return new Matrix2(xscale, 0, 0, yscale, 0, 0);
		}

		/// <summary>
		/// Scales about cen, which stays fixed; e.g. cen (10, 0) with xscale 2 gives DX = 10 − 20 =
		/// −10, and x = 10 maps to 20 − 10 = 10.
		/// </summary>
		public static Matrix2 Scaling(Point2 cen, double xscale, double yscale)
		{
			var m = new Matrix2(xscale, 0, 0, yscale, cen.X - xscale * cen.X, cen.Y - yscale * cen.Y);
			if (xscale * yscale < 0)
			{
				m.mFlag |= EFlag.Mirror;
			}
			return m;
		}

		public static Matrix2 Translation(double dx, double dy)
		{
			return new Matrix2(1, 0, 0, 1, dx, dy);
		}

		public static Matrix2 Translation(Vector2 vec)
		{
			return new Matrix2(1, 0, 0, 1, vec.X, vec.Y);
		}

		public bool IsIdentity => (this.mFlag & EFlag.Identity) != 0;

		public bool IsMirror => (this.mFlag & EFlag.Mirror) != 0;

		/// <summary>
		/// Compares with the double EQ extension rather than exact ==.
		/// </summary>
		public bool EQ(Matrix2 xfm)
		{
			if (object.ReferenceEquals(this, xfm))
			{
				return true;
			}
			return this.DX.EQ(xfm.DX) && this.DY.EQ(xfm.DY) && this.M11.EQ(xfm.M11) && this.M12.EQ(xfm.M12) && this.M21.EQ(xfm.M21) && this.M22.EQ(xfm.M22);
		}

		/// <summary>
		/// Inverts the 2x2 part in closed form and maps the translation back through it; a
		/// translation by (dx, dy) inverts to (−dx, −dy).
		/// </summary>
		public Matrix2 GetInverse()
		{
			if (this.IsIdentity)
			{
				return this;
			}
			double determinant = this.M11 * this.M22 - this.M12 * this.M21;
			if (determinant == 0)
			{
				throw new InvalidOperationException("Cannot invert a singular matrix");
			}

			determinant = 1 / determinant;
			// The inverse of a reflection still reflects, so only the mirror bit is kept.
			return new Matrix2(
				this.M22 * determinant,
				-this.M12 * determinant,
				-this.M21 * determinant,
				this.M11 * determinant,
				(this.M21 * this.DY - this.M22 * this.DX) * determinant,
				(this.M12 * this.DX - this.M11 * this.DY) * determinant) { mFlag = this.mFlag & EFlag.Mirror };
		}

		public void Transform(IList<Point2> pts)
		{
			for (int i = 0; i < pts.Count; i++)
			{
				pts[i] *= this;
			}
		}

		/// <summary>
		/// When either side is the flagged identity, the other operand instance itself is returned.
		/// </summary>
		public static Matrix2 operator *(Matrix2 a, Matrix2 b)
		{
			if (a.IsIdentity)
			{
				return b;
			}

			if (b.IsIdentity)
			{
				return a;
			}

			var result = new Matrix2(
				a.M11 * b.M11 + a.M12 * b.M21,
				a.M11 * b.M12 + a.M12 * b.M22,
				a.M21 * b.M11 + a.M22 * b.M21,
				a.M21 * b.M12 + a.M22 * b.M22,
				a.DX * b.M11 + a.DY * b.M21 + b.DX,
				a.DX * b.M12 + a.DY * b.M22 + b.DY);

			// Two reflections cancel, so the result reflects only when exactly one operand does.
			if (a.IsMirror != b.IsMirror)
			{
				result.mFlag |= EFlag.Mirror;
			}
			return result;
		}

		public static Point2 operator *(Point2 p, Matrix2 m)
		{
			if (m.IsIdentity)
			{
				return p;
			}

			return new Point2(m.M11 * p.X + m.M21 * p.Y + m.DX, m.M12 * p.X + m.M22 * p.Y + m.DY);
		}

		public static Point2f operator *(Point2f p, Matrix2 m)
		{
			if (m.IsIdentity)
			{
				return p;
			}

			return new Point2f(m.M11 * p.X + m.M21 * p.Y + m.DX, m.M12 * p.X + m.M22 * p.Y + m.DY);
		}

		public static Vector2 operator *(Vector2 v, Matrix2 m)
		{
			if (m.IsIdentity)
			{
				return v;
			}

			// Vectors are directions, so DX and DY are not added.
			return new Vector2(m.M11 * v.X + m.M21 * v.Y, m.M12 * v.X + m.M22 * v.Y);
		}

		/// <summary>
		/// Scales by M11 only, ignoring any y scale, rotation or translation.
		/// </summary>
		public static float operator *(float f, Matrix2 m)
		{
			return (float)(f * m.M11);
		}

		/// <summary>
		/// Two nulls are equal through the reference check; one null is unequal. The six numbers
		/// must match exactly.
		/// </summary>
		public static bool operator ==(Matrix2? a, Matrix2? b)
		{
			if (a is null != b is null)
			{
				return false;
			}
			if (ReferenceEquals(a, b))
			{
				return true;
			}

			return a.DX == b.DX && a.DY == b.DY && a.M11 == b.M11 && a.M12 == b.M12 &&
				   a.M21 == b.M21 && a.M22 == b.M22;
		}

		public static bool operator !=(Matrix2? a, Matrix2? b)
		{
			return !(a == b);
		}

		public override bool Equals(object? obj)
		{
			return obj is Matrix2 && this == (Matrix2)obj;
		}

		public override int GetHashCode()
		{
			return HashCode.Combine(this.M11, this.M12, this.M21, this.M22, this.DX, this.DY);
		}

		/// <summary>
		/// Needs at least six comma-separated numbers in ToString order; an optional seventh is the
		/// flag, cast through int.
		/// </summary>
		public Matrix2(string values)
		{
			var mat = values.Split(',').Select(BA.ParseD).ToArray();
			this.M11 = mat[0];
			this.M12 = mat[1];
			this.M21 = mat[2];
			this.M22 = mat[3];
			this.DX = mat[4];
			this.DY = mat[5];
			this.mFlag = mat.Length >= 7 ? (EFlag)(int)mat[6] : EFlag.None;
		}

		public Matrix3 ToMatrix3()
		{
			return new Matrix3(M11, M12, 0, 0, M21, M22, 0, 0, 0, 0, 1, 0, DX, DY, 0, 1);
		}

		public override string ToString()
		{
			return $"{M11},{M12},{M21},{M22},{DX},{DY},{(int)this.mFlag}";
		}

		public string ToCurl()
		{
			return this.ToString();
		}

		[Used]
		internal static unsafe void ToByteStm(Matrix2 m, ByteStm stm)
		{
			var tmp = stackalloc double[6];
			tmp[0] = m.M11;
			tmp[1] = m.M12;
			tmp[2] = m.M21;
			tmp[3] = m.M22;
			tmp[4] = m.DX;
			tmp[5] = m.DY;
			stm.Write(tmp, 6 * sizeof(double));
			stm.WriteInt32((int)m.mFlag);
		}

		[Used]
		internal static unsafe Matrix2 FromByteStm(ByteStm stm)
		{
			var tmp = stackalloc double[6];
			stm.Read(tmp, 6 * sizeof(double));
			var mat = new Matrix2(tmp[0], tmp[1], tmp[2], tmp[3], tmp[4], tmp[5]) { 
				mFlag = (EFlag)stm.ReadInt32()
			};
			return mat;
		}
	}
}
