/*
 * Describes the STAMM table parameters, loads them lazily from a binary resource and writes a
 * page's STAMM values out as a text table. It also maps column ids to positions in the list.
 * Parameters calls Load on first use. Update swaps in a new list, clears the cached index map
 * under the same lock and writes the file back in version 2 format. Indexes from GetLTTParamIndex
 * therefore stay valid only until the next Update.
 */
using System.Text;

namespace Flux
{
	public class LstLTTParameter
	{
		public readonly string Id;
		public readonly short LstColumnId;

		public readonly string Unit;
		public readonly bool IsNumeric;

		public LstLTTParameter(string id, short lstColumnid, string unit, bool isNumeric)
		{
			Id = id;
			LstColumnId = lstColumnid;
			this.Unit = unit;
			// Only the first character is lowercased, and an empty id is kept as given.
			if(Id.Length > 0)
			{
				char first = char.ToLower(Id[0]);
				Id = first + Id[1..];
			}
			this.IsNumeric = isNumeric;
		}
		private static readonly Dictionary<int, int> sParamsIndex = [];
		static LstLTTParameter[] _parameters = null;
		public static LstLTTParameter[] Parameters
		{
			get
			{
				if(_parameters == null)
					Load();
				return _parameters;
			}
		}

		public static string CreateSTAMMTable(LaserDBPage page)
		{
			StringBuilder sb = new StringBuilder(1024);
			sb.AppendLine("BEGIN_LTT_STAMM").AppendLine("C");
			var parameters = Parameters;
			// The row count is the written parameters plus the table-identifier row.
			sb.AppendLine("ZA,MM," + (Math.Min(parameters.Length, page.STAMMData.Length) + 1));
			sb.AppendLine("MM,AT,1,  10,1,1,,'Tabellenidentifikator'                 ,,'',T"); // HAC-23016: Type "T"

			var vals = new StringBuilder(128);
			vals.Append($"DA,'{page.PageName}',");

			// n counts values on the current output line and is checked before each value.
			// Starting at 3, the first line takes 10 values (n = 3..12), then each continuation
			// line starting with "*  " takes 13.
			int n = 3;
			for (int ix = 0, count = Math.Min(parameters.Length, page.STAMMData.Length); ix < count; ix++)
			{
				if (n > 12)
				{
					vals.AppendLine().Append("*  ");
					n = 0;
				}
				var para = parameters[ix];
				var desc = para.Id;
				var fieldId = para.LstColumnId;


				// Descriptions are cut and padded to 38 characters so the header columns line up.
				if(desc.Length > 38)
				{
					desc = desc[..38];
				}
				// Units are written with a plain u in place of µ, and a missing unit becomes empty
				// quotes.
				var unit = para.Unit?.Replace('µ', 'u') ?? "";
				string type = para.IsNumeric ? "Z" : "T";

				sb.AppendLine($"MM,AT,1,{fieldId,4},1,1,,'{desc,-38}',,'{unit}',{type}");

				// Decimal places of a numeric value according to Valdano specification is 3
				var toWrite = para.IsNumeric == true && float.TryParse(page.STAMMData[ix], out var value) ? $"'{Math.Round(value, 3)}'" : $"'{page.STAMMData[ix]}'";
				vals.Append(toWrite);

				if (ix != count-1)
				{
					vals.Append(',');
				}
				n++;
			}
			sb.AppendLine("C").AppendLine("ZA,DA,1");
			sb.AppendLine(vals.ToString());
			sb.AppendLine("C").AppendLine("ENDE_LTT_STAMM");
			return sb.ToString();
		}

		public static int GetLTTParamIndex(int lstColumnID)
		{
			lock (sParamsIndex)
			{
				if (!sParamsIndex.TryGetValue(lstColumnID, out var idx))
				{
					// The lookup result is stored whatever it is, so repeated queries for a
					// missing column id do not scan again.
					sParamsIndex.Add(lstColumnID, idx = Parameters.IndexOf(a => a.LstColumnId == lstColumnID));
				}
				return idx;
			}
		}

		static void Load()
		{
			_parameters = null;
			using (var fStream = BA.OpenRead("wad:core/laser/STAMM.bin"))
			{
				int version = fStream.ReadInt32();
				var count = fStream.ReadInt32();
				_parameters = new LstLTTParameter[count];
				for (int ix = 0; ix < count; ix++)
				{
					// Version 1 files carry no numeric flag, so every parameter read from them
					// counts as numeric.
					_parameters[ix] = new LstLTTParameter(fStream.ReadString(), fStream.ReadInt16(), fStream.ReadString(), version > 1 ?fStream.ReadBoolean() : true);
				}
			}
		}

		public static void Update(List<LstLTTParameter> newParameterList)
		{
			// Replaces the in-memory list sorted by column id and clears the indexes that are
			// already cached in sParamsIndex.
			lock (sParamsIndex)
			{
				_parameters = newParameterList.OrderBy(a => a.LstColumnId).ToArray();
				sParamsIndex.Clear();
			}
			using (var fStream = BA.OpenWrite("wad:core/laser/STAMM.bin"))
			{
				fStream.Write(2);//Version
				fStream.Write(_parameters.Length);
				foreach (var param in _parameters)
				{
					fStream.Write(param.Id);
					fStream.Write(param.LstColumnId);
					fStream.Write(param.Unit ?? "");
					fStream.Write(param.IsNumeric);
				}
			}
		}

	}
}
