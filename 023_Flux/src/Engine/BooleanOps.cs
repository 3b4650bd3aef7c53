using System.Collections.Generic;
using System.Linq;

namespace Flux;

/// <summary>
/// Region booleans on closed plines, called as Boolean.Union / Boolean.Intersection /
/// Boolean.Subtract; they run on the PlineBoolean scanner.
/// </summary>
public static class BooleanOps
{
	extension(bool)
	{
		/// <summary>The union of all the regions.</summary>
		public static List<Pline> Union(IEnumerable<Pline> set) =>
			PlineBoolean.DoOperation(PlineBoolean.EOp.Union, set).ToList();

		/// <summary>The region common to all the plines.</summary>
		public static List<Pline> Intersection(IEnumerable<Pline> set) =>
			PlineBoolean.DoOperation(PlineBoolean.EOp.Intersect, set).ToList();

		public static List<Pline> Intersection(Pline a, Pline b) => Intersection(new[] { a, b });

		/// <summary>a minus b.</summary>
		public static List<Pline> Subtract(Pline a, Pline b) =>
			PlineBoolean.DoOperation(PlineBoolean.EOp.Subtract, new[] { a, b }).ToList();

		/// <summary>Each region of a minus all of b; with unionFirst the regions of a are joined first.</summary>
		public static List<Pline> Subtract(IEnumerable<Pline> a, IEnumerable<Pline> b, bool unionFirst)
		{
			var bs = b.ToList();
			var src = unionFirst ? Union(a) : a;
			return src.SelectMany(p => PlineBoolean.DoOperation(PlineBoolean.EOp.Subtract, new[] { p }.Concat(bs)).ToList()).ToList();
		}
	}
}
