/*
 * Reads a serialized set of field records and registers each record's id, type and default with
 * Decal; the static flag is set before reading, so later calls never retry.
 */
using System.Collections.Generic;

namespace Flux
{
	public class DField
	{
		public class Set
		{
			public List<DField> All;
			public int Version = 1;

		}
		public int Id;
		public string Name;
		public string UserName;
		public string Type;
		public string Default;

		static bool siLoaded;
		public static void Load()
		{
			if (!siLoaded)
			{
				siLoaded = true;
				using (var s = BA.OpenRead("wad:core/mcam/dfield.curl"))
				{
					var ds = (DField.Set)AuCurl.Load(s);
					foreach (var d in ds.All)
					{
						Decal.Register((DE)d.Id, d.Type, d.Default);
					}
				}
			}
		}
	}
}
