using System;

namespace Flux
{
	/// <summary>
	/// RepaSurface provides domain scaling.
	/// </summary>
	public sealed class RepaSurface : Surface
	{
		/// <summary>
		/// The original surface. Confusingly, we reparameterize this surface
		/// </summary>
		Surface mSurface;

		/// <summary>
		/// If the surface must also swap UV
		/// </summary>
		bool mSwapUV;

		/// <summary>
		/// U scale factor
		/// </summary>
		double mUFactor;

		/// <summary>
		/// U offset
		/// </summary>
		double mUOffset;

		/// <summary>
		/// V scale factor
		/// </summary>
		double mVFactor;

		/// <summary>
		/// V offset
		/// </summary>
		double mVOffset;

		/// <summary>
		/// Construct common parms
		/// </summary>
		public RepaSurface(Surface surface, bool swapUV, double uFactor, double uOffset, double vFactor, double vOffset)
		{
			Init(surface, swapUV, uFactor, uOffset, vFactor, vOffset);
			}

		/// <summary>
		/// Deserializing constructor
		/// </summary>
		[Used]
		private RepaSurface() { }

		/// <summary>
		/// Make a little surface out of a big one
		/// </summary>
		public RepaSurface(Surface surface, UVDomain desired)
		{
			// Solves canonical = actual * factor + offset so the desired box maps onto the
			// surface's own domain. Example: surface U 2..6 and desired U 0..2 give su = 4 / 2 = 2
			// and ou = 2 - 0 * 2 = 2, so actual 2 lands on canonical 6. A zero desired span gives
			// an infinite factor.
			UVDomain big = surface.Domain;
			double su = big.USpan / desired.USpan;
			double sv = big.VSpan / desired.VSpan;
			double ou = big.U0 - desired.U0 * su;
			double ov = big.V0 - desired.V0 * sv;

			Init(surface, false, su, ou, sv, ov);
		}

		/// <summary>
		/// Factors and offsets must be set before FromCanonical reads them. mSurface is set only
		/// after Domain is assigned, so the Domain setter does not push the new box back into the
		/// inner surface.
		/// </summary>
		void Init(Surface surface, bool swapUV, double uFactor, double uOffset, double vFactor, double vOffset)
		{
			mUFactor = uFactor;
			mUOffset = uOffset;
			mVFactor = vFactor;
			mVOffset = vOffset;
			mSwapUV = swapUV;

			// compute a repa domain and apply it
			UVDomain d = surface.Domain;
			double u0 = d.U0;
			double v0 = d.V0;
			double u1 = d.U1;
			double v1 = d.V1;
			FromCanonical(ref u0, ref v0);
			FromCanonical(ref u1, ref v1);
			Domain = new UVDomain(u0, v0, u1, v1);

			// we do not want the domain to be reset to the surface's domain
			mFlags |= EFlags.DomainRestricted;

			mSurface = surface;
			// the only flags that carry over are fast uv and linearity
			if (surface.IsGetUVFast) mFlags |= EFlags.GetUVFast;
			// With swapUV the inner U becomes our V, so the linearity flags trade places.
			if (surface.IsLinearU) mFlags |= swapUV ? EFlags.VLinear : EFlags.ULinear;
			if (surface.IsLinearV) mFlags |= swapUV ? EFlags.ULinear : EFlags.VLinear;
		}

		/// <summary>
		/// The surface
		/// </summary>
		public Surface Surface { get { return mSurface; } }

		/// <summary>
		/// Override
		/// </summary>
		public override UVDomain Domain
		{
			get { return base.Domain; }
			set
			{
				base.Domain = value;

				// keep surface synced to us
				if (mSurface != null)
				{
					double u0 = value.U0;
					double v0 = value.V0;
					double u1 = value.U1;
					double v1 = value.V1;
					ToCanonical(ref u0, ref v0);
					ToCanonical(ref u1, ref v1);
					mSurface.Domain = new UVDomain(u0, v0, u1, v1);
				}
			}
		}

		/// <summary>
		/// Override
		/// </summary>
		public override Point3 Evaluate(double u, double v)
		{
			ToCanonical(ref u, ref v);
			return mSurface.Evaluate(u, v);
		}

		/// <summary>
		/// Override
		/// </summary>
		public override Vector3 EvalNormal(double u, double v)
		{
			ToCanonical(ref u, ref v);
			Vector3 n = mSurface.EvalNormal(u, v);
			return InvertedNormal ? -n : n;
		}

		/// <summary>
		/// Override
		/// </summary>
		public override Mesh3 GetFastMesh(double fTolerance)
		{
			// not if we are trimmed
			if (!NoTrimming) return null;

			// surface should deal with transform
			return mSurface.GetFastMesh(fTolerance);
		}

		/// <summary>
		/// Get the simplified suface
		/// </summary>
		public override Surface GetSimplified(double tolerance)
		{
			CheckRectangularTrim(); // rect trim may still be pending recomputed from lofted xyz trims
			if (NoXYZTrims) LoftTrimmingCurves();
			if (NoUVTrims)
			{
				// copy our XYZ contours into inner surface
				XYZTrims.ForEach(a => mSurface.AddContour(a));
				// The inner result carries none of our rescaling. That is only acceptable here
				// because there are no UV trims, which would be expressed in our parameters.
				return mSurface.GetSimplified(tolerance);
			}
			// it's true that we are (slightly) more efficient than our inner element;
			// However, we just don't know what happens to transforms across all the surface
			// flavors, so better to return ourselves than figuring that out
			return this;
		}

		/// <summary>
		/// Get uv of 3D point
		/// </summary>
		public override Point2 GetUV(Point3 pt)
		{
			Point2 uv = mSurface.GetUV(pt);
			double u = uv.X;
			double v = uv.Y;
			FromCanonical(ref u, ref v);
			return new Point2(u, v);
		}

		/// <summary>
		/// Override
		/// </summary>
		public override void Xform(Matrix3 mat)
		{
			// Evaluation delegates to the inner surface, so it must be transformed along with our
			// own state.
			base.Xform(mat);
			mSurface.Xform(mat);
		}

		/// <summary>
		/// Scale/shift the UV into canonical UV coordinates
		/// </summary>
		void ToCanonical(ref double u, ref double v)
		{
			// Factors and offsets are indexed by our axis: with swap, our v scaled by mVFactor
			// gives the inner u. Example without swap: mUFactor 2 and mUOffset 1 map u = 3 to 7.
			if (mSwapUV)
			{
				double t = v * mVFactor + mVOffset;
				v = u * mUFactor + mUOffset;
				u = t;
			}
			else
			{
				u = u * mUFactor + mUOffset;
				v = v * mVFactor + mVOffset;
			}
		}

		/// <summary>
		/// Convert a canonical UV coordinate into actual
		/// </summary>
		void FromCanonical(ref double u, ref double v)
		{
			// Exact inverse of ToCanonical: (7 - 1) / 2 gives back 3. Both factors must be
			// non-zero because they are divisors here.
			if (mSwapUV)
			{
				double t = (v - mUOffset) / mUFactor;
				v = (u - mVOffset) / mVFactor;
				u = t;
			}
			else
			{
				u = (u - mUOffset) / mUFactor;
				v = (v - mVOffset) / mVFactor;
			}
		}
	}
}
