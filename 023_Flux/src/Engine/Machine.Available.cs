using System;
using System.Collections.Generic;

namespace Flux {
	public partial class Machine {
		/// <summary>
		/// Machine models of the manifest (mc:manifest.txt) that carry the full bend data, i.e. lines of 15 or
		/// more fields: id, name, nickname, punch valency, die valency, table length, open height, closed height,
		/// tonnage, ACB classic, ACB laser, ACB wireless, control type, back gauge system, post.
		/// </summary>
		public static IList<MCIndex> Available {
			get {
				var list = new List<MCIndex>();
				foreach (var line in BA.OpenRead("mc:manifest.txt").ReadAllLines()) {
					var f = line.Trim().SplitCSV(',');
					if (f.Length < 15 || !Enum.TryParse(f[14], out EPost post)) continue;
					Enum.TryParse(f[3], out EBValency punchValency);
					Enum.TryParse(f[4], out EBValency dieValency);
					Enum.TryParse(f[13], out BendMachine.EBGSystem bgSystem);
					list.Add(new BMCIndex(f[0].Trim(), f[2], f[1], "", "Bend", post, punchValency, dieValency, f[5].ToDouble(), f[6].ToDouble(),
						f[7].ToDouble(), f[8].ToDouble(), IsSet(f[9]), IsSet(f[10]), IsSet(f[11]), f[12], bgSystem, default));
				}
				return list;
				static bool IsSet(string s) => s.Trim() == "1" || s.Trim().EqualsIC("true");
			}
		}
	}
}
