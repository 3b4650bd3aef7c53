/*
 * General note entity holding text lines, each with position, size and angle.
 */
using System.Collections.Generic;

namespace Flux.Internal
{
	internal class IGSGeneralNote : IGSEnt
	{
		public readonly List<Line> Lines = new List<Line>();

		public struct Line
		{
			public string Text;
			public Point2 Pt;
			public double Size;
			public double Angle;
		}
	}
}
