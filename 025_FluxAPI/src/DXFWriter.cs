/*
 * Forwards a drawing save to the inner DXF writer, casting the unit enum by numeric value.
 */
using System.Collections.Generic;
using Flux.API;

namespace Flux.API
{
	public static class DXFWriter
	{
		public static void Save(Drawing2 dwg, string file, EUnit unit, Dictionary<string, object> keys = null)
		{
			Flux.DXFWriter.Save(dwg.Q, file, (Flux.EUnit)unit, keys);
		}
	}
}
