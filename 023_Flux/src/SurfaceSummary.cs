/*
 * Counts surfaces, trim loops, edges, lines, arcs and each surface kind, and sums plane area,
 * cylinder and cone radius and height, and NURBS control points. Same compares two such summaries
 * with tolerances.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux;


public class SurfaceSummary
{
	readonly int Surfaces, Loops, Edges;
	readonly int Planes, Cylinders, Nurbs, Cones;
	readonly int Lines, Arcs;
	readonly double AreaSum;
	readonly double RadiusSum;
	readonly double HeightSum;
	readonly int CtlPtSum;

	/// <summary>
	/// Leaves every count and sum at zero.
	/// </summary>
	[Used]
	private SurfaceSummary() { } // for unit testing

	public SurfaceSummary(Model3 model) : this(model.Entities.OfType<E3Surface>().Select(a => a.Surface)) { }
	public SurfaceSummary(IEnumerable<Surface> surfs)
	{
		foreach (Surface surf in surfs)
		{
			Surfaces++;
			foreach (Contour3 ct in surf.XYZTrims)
			{
				Loops++;
				foreach (Curve3 crv in ct.Curves)
				{
					Edges++;
					if (crv is Line3)
						Lines++;
					else if (crv is Arc3)
						Arcs++;
				}
			}

			if (surf is Plane plane)
			{
				Planes++;
				// Runs before OuterTrim is read for the area; untrimmed planes add no area.
				surf.EnsureOuterTrimAt0();
				if (!surf.NoTrimming)
				{
					AreaSum += surf.OuterTrim.ToPline(plane.From).Area;
				}
			}
			else if (surf is Cylinder cld)
			{
				Cylinders++;
				RadiusSum += cld.Radius;
				HeightSum += cld.Height;
			}
			else if (surf is Cone cne)
			{
				Cones++;
				RadiusSum += cne.Radius;
				HeightSum += cne.Height;
			}
			else if (surf is NurbSurface nurb)
			{
				Nurbs++;
				CtlPtSum += nurb.Cols * nurb.Rows;
			}
		}
	}

	public bool Same(SurfaceSummary a)
	{
		if (Surfaces != a.Surfaces || Loops != a.Loops)
			return false;
		// Tolerance is relative to this summary: with 100 edges a count of 115 passes and 125
		// fails; with 0 edges any difference fails.
		if (Math.Abs(Edges - a.Edges) > Edges * 0.2)
			return false;
		if (Planes != a.Planes || Cylinders != a.Cylinders || Nurbs != a.Nurbs || Cones != a.Cones)
			return false;
		if (CtlPtSum != a.CtlPtSum)
			return false;

		if (Math.Abs(Arcs - a.Arcs) > Arcs * 0.2)
			return false;
		if (Math.Abs(Lines - a.Lines) > Lines * 0.2)
			return false;
		// Sums of 1 or less are not compared.
		if (AreaSum > 1 && !AreaSum.EQ(a.AreaSum, AreaSum * 0.05))
			return false;
		if (RadiusSum > 1 && !RadiusSum.EQ(a.RadiusSum, RadiusSum * 0.07))
			return false;
		if (HeightSum > 1 && !HeightSum.EQ(a.HeightSum, HeightSum * 0.05))
			return false;
		return true;
	}
}
