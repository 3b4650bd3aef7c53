/*
 * Cuts small self-intersecting loops out of a closed pline. Process sets a limit of 5% of the
 * perimeter and repeats SubProcess, at most a quarter of the segment count times, until a pass
 * finds no crossing. Each pass checks every segment against those 2 to n-1 ahead. It stops once
 * the skipped lengths exceed the limit, and on the first crossing it replaces p with a closed
 * slice between the two crossing positions.
 */
namespace Flux;

using static System.Math;

public class SmallLoopCleaner
{
	static List<Segment> mSegs = new();
	static int mn;
	static double mLimit;



	public static void Process(ref Pline p)
	{
		if ( p.IsCircle || p.IsOpen || p.Count <= 4 )
			return;

		mLimit = p.Perimeter * 0.05;

		for ( var i = 0; i < p.Count / 4; i++ )
			if ( !SubProcess(ref p) )
				break;
	}

	static bool SubProcess(ref Pline p)
	{
		mSegs.Clear();
		mSegs.AddRange(p.Segs);
		mn = mSegs.Count;

		var n = Min(mn / 2, 20);

		for ( var j = 0; j < mn; j++ )
		{
			var seg = mSegs[j];

			var sumL = 0d;
			for ( var i = 2; i < n; i++ )
			{
				var k = (j + i) % mn;

				var oth = mSegs[k];
				var xs = oth.GetIntersections(seg, true, false, false);
				if ( xs == null )
				{
					sumL += oth.Length;
					if ( sumL > mLimit )
						break;

					continue;
				}

				var pt = xs[0];

				var sliceStart = Max(j + seg.GetLie(pt), 0);
				var sliceEnd = Max(k + oth.GetLie(pt), 0);

				p = p.Slice(sliceEnd, sliceStart, false, true, false).Close();
				return true;
			}
		}

		return false;
	}
}
