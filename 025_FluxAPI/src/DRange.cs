/*
 * Public value type wrapping the engine's Flux.DRange, which runs from Min to Max. Every property,
 * query and operator forwards to the wrapped value and wraps the result again. Rules such as how
 * empty ranges combine or what multiplication means therefore come from the engine.
 */
using System.Collections.Generic;
using System.Linq;
using static Flux.API.DRange;
using Flux;

namespace Flux.API
{
	public readonly struct DRange
	{
		internal readonly Flux.DRange Q;

		public float Max => Q.Max;

		public float Min => Q.Min;

		public float Length => Q.Length;

		public float Mid => Q.Mid;

		public bool IsEmpty => Q.IsEmpty;

		public bool Overlaps(DRange other) => Q.Overlaps(other.Q);

		/// <summary>
		/// The range grown by dist at both ends (shrunk for a negative dist).
		/// </summary>
		public DRange InflatedL(double dist) => new DRange(Q.InflatedL(dist));

		public static DRange Empty => new DRange(Flux.DRange.Empty);

		public static DRange Zero => new DRange(Flux.DRange.Zero);

		internal DRange(Flux.DRange q)
		{
			Q = q;
		}

		public DRange(double min, double max)
		{
			Q = new Flux.DRange(min, max);
		}

		public DRange(IEnumerable<double> values)
		{
			Q = new Flux.DRange(values);
		}

		/// <summary>
		/// Each API range is unwrapped lazily, and the sequence of engine ranges is handed to the
		/// engine constructor.
		/// </summary>
		public DRange(IEnumerable<DRange> ranges)
		{
			Q = new Flux.DRange(ranges.Select((DRange a) => a.Q));
		}

		/// <summary>
		/// The engine constructor parses the text, so the accepted format and what happens on bad
		/// input are decided there.
		/// </summary>
		public DRange(string value)
		{
			Q = new Flux.DRange(value);
		}

		public static DRange operator +(DRange d1, DRange d2)
		{
			return new DRange(d1.Q + d2.Q);
		}

		public static DRange operator +(DRange d, double v)
		{
			return new DRange(d.Q + v);
		}

		public static DRange operator +(DRange d, float v)
		{
			return new DRange(d.Q + v);
		}

		/// <summary>
		/// The meaning of * for two ranges is defined by the engine operator this forwards to.
		/// </summary>
		public static DRange operator *(DRange d1, DRange d2)
		{
			return new DRange(d1.Q * d2.Q);
		}
	}

}
