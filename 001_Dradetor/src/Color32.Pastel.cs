namespace Dradetor
{
	public partial struct Color32
	{
		/// <summary>
		/// Clamps saturation to 0.3–0.6 and lightness to 0.75–0.95, then rebuilds the colour with the
		/// original alpha.
		/// </summary>
		public Color32 ToPastel()
		{
			var (h, s, v) = ToHSV();
			s = s.Clamp(0.3, 0.6);
			v = v.Clamp(0.75, 0.95);
			return FromHSV(h, s, v, A);
		}

		/// <summary>The colour of hue, saturation and lightness values, each in [0...1].</summary>
		private static Color32 FromHSV(double h, double s, double v, int A = 0xff)
		{
			double r = 0, g = 0, b = 0;
			if (!v.IsZero())
			{
				if (s.IsZero())
				{
					r = g = b = v;
				}
				else
				{
					// Hue is turned from 0..1 into a sector from 0 to 6.
					h = (h - Math.Floor(h)) * 6.0d;
					var t1 = v <= .5d ? v * (1.0d + s) : (v + s) - (v * s);
					var t2 = 2.0d * v - t1;
					r = Clr(t2, t1, h + 2.0d);
					g = Clr(t2, t1, h);
					b = Clr(t2, t1, h - 2.0d);
				}
			}
			return new Color32(A, r, g, b);

			// The standard HSL-to-RGB helper, working on a 0–6 hue.
			double Clr(double n1, double n2, double hue)
			{
				if (hue < 0)
					hue += 6d;
				else if (hue >= 6)
					hue -= 6d;
				if (hue < 1d)
					return n1 + ((n2 - n1) * hue);
				if (hue < 3)
					return n2;
				if (hue < 4)
					return n1 + ((n2 - n1) * (4 - hue));
				return n1;
			}
		}
	}
}
