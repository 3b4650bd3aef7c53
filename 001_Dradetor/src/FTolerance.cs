/*
 * Asymmetric tolerance band: Valid accepts a value from refValue + Neg to refValue + Pos, e.g.
 * -0.1:0.2 around 5 accepts 4.9 to 5.2.
 */
using System;
using System.Linq;
using Dradetor;

namespace Dradetor
{
	[AuPrimitive]
	public struct FTolerance
	{
		public FTolerance(string s)
		{
			float[] b = s.Split(':').Select(a => a.ToFloat(0f)).ToArray();
			// Text with fewer than two parts gives 0:0, which accepts only an exact match.
			if (b.Length >= 2)
			{
				Neg = b[0];
				Pos = b[1];
			}
			else
				Neg = Pos = 0;
		}

		public FTolerance(double neg, double pos)
		{
			if (neg > 0 || pos < 0)
				throw new ArgumentException("Invalid FTolerance");
			Neg = (float)neg;
			Pos = (float)pos;
		}

		public float Neg;
		public float Pos;

		public override string ToString()
		{
			return "{0}:{1}".Fmt(Neg, Pos);
		}

		public bool Valid(double refValue, double checkValue)
		{
			return checkValue >= refValue + Neg && checkValue <= refValue + Pos;
		}
	}
}
