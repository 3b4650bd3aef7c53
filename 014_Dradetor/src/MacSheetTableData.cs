/*
 * Supplies a two-column table of sheet margin and clamp settings for machine-sheet view models,
 * reading and writing each row's CAM settings. When grouping is on, Init groups rows by the
 * cutting machine's tech description; otherwise all rows go into one group under an empty key.
 * Init also carries over picked state from the previous group list by key. GetData and SetData
 * format and parse clamps through a converter chosen by the machine's ClampIsIndex flag. Every
 * accepted edit marks the row dirty.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;

namespace Dradetor
{
	internal class MacSheetTableData: PXTableData
	{
		public bool CanGroup;
		
		public MacSheetTableData(IList<MacSheetVM> vms, bool readmode, bool grouprows=false)
		{
			CanGroup = grouprows;
			CanPickRows = !readmode;
			mVMs = vms;
			AutoResizeColumn = false;
			Init();
		}
		
		protected readonly IList<MacSheetVM> mVMs;
		private List<GroupKey> mGroups;
		private Dictionary<string, IList> mByTech;

		protected readonly List<Str> mColumns = new List<Str>{Str.TSheetMrgLabel, Str.TClamps};
		protected readonly List<Str> mEditable = new List<Str>{Str.TSheetMrgLabel, Str.TClamps};

		private void Init()
		{
			// Keeps the old groups so that re-running Init preserves which keys were picked. On
			// the first run cache is null, so nothing is picked.
			var cache = mGroups;
			mByTech = mVMs.GroupBy(x => CanGroup ? ((Machine)x.CutMac).TechDesc ?? "" : "")
				.ToDict(x => x.Key, x => (IList)x.ToArray());
			mGroups = mByTech.Keys.Select(x =>
			{
				var gr = new GroupKey(x);
				gr.IsPicked = cache?.Any(y => y.IsPicked && y.Key == x) == true;
				return gr;
			}).ToList();
		}
		
		public override IList Groups => mGroups;
		public override int Cols => mColumns.Count;
		public override string ColName(int n) => mColumns[n].XL();
		public override double ColWidth(int n)
		{
			switch (mColumns[n])
			{
				case Str.TSheetMrgLabel: return 120;
				default: return 80;
			}
		}

		public override object GetData(object row, int col)
		{
			if (!(row is MacSheetVM vm)) return "";
			CAMSettings cam = vm.Item.CAMSetting;
			switch (mColumns[col])
			{
				case Str.TSheetMrgLabel: return cam.SheetMargin.XL(PX.Env.Unit, (int)PX.Env.UIDecimals);
				case Str.TClamps:
				{
					// Index-based clamps use the float-array converter and all others use
					// ClampConverter. A blank result is returned as an empty string.
					var cv = (vm.CutMac.ClampIsIndex 
						? (IValueConverter)FloatArrayConverter.It
						: ClampConverter.It); 
					var v = cv.Convert(cam.SheetClamps, null, null);
					var s = v?.ToString() ?? "";
					if (s.IsBlank())
						s = "";
					return s;
				}
				default:
					return "";
			}
		}

		public override (St, E) GetStatus(object row, int col)
		{
			return (St.Empty, E.None);
		}

		public override IList Rows(object group)
		{
			if (mByTech == null)
				return (IList)mVMs;
			var g = group as GroupKey;
			// A key that isn't in the dictionary yields null rows.
			mByTech.TryGetValue(g.Key, out var rows);
			return rows;
		}

		public override bool SetData(object row, int col, object data)
		{
			if (!(row is MacSheetVM vm)) return false;
			CAMSettings cam = vm.Item.CAMSetting;
			switch (mColumns[col])
			{
				case Str.TSheetMrgLabel:
				{
					if (!data.IsNull())
					{
						var str = data.ToString();
						var items = str.SplitCSV();
						// Input that splits into exactly three values, or into more than four, is
						// rejected before conversion.
						if (!data.IsNull() && str.Length > 0 && items.Length == 3) //< Parser requires L T, or T
							return false;
						if (items.Length > 4)
							return false;
						var v = MarginFormatConverter.It.Convert(str, null, null);
						// A null conversion result is treated as a zero margin, then passed
						// through ToMM with the environment unit before storing.
						var m = PX.Convert<Margin2>(v.IsNull() ? (object)Margin2.Zero : v).ToMM(PX.Env.Unit);
						if (m.IsNull()) return false;
						cam.SheetMargin = m;
						vm.IsDirty = true;
						return true;
					}
					return false;
				}
				case Str.TClamps:
				{
					var cv = (vm.CutMac.ClampIsIndex 
						? (IValueConverter)FloatArrayConverter.It
						: ClampConverter.It);		
					// A null cell clears the clamps. A converter result that isn't a float array
					// also stores null.
					var fs= cv.ConvertBack(data.IsNull() ? null : data, null, null) as float[] ;
					cam.SheetClamps = fs;
					vm.IsDirty = true;
					return true;
				}
			}
			return false;
		}
		
		public override ESemantics GetSemantics(object row, int col)
		{
			switch (mColumns[col])
			{
				case Str.TSheetMrgLabel: return ESemantics.Margin2;
				default: return base.GetSemantics(row, col);
			}
		}
		
		private class GroupKey
		{
			public readonly string Key;
			public GroupKey(string rm)
			{
				Key = rm ?? "";
			}
			public bool IsPicked { get; set; }
			/// <summary>
			/// Hashing uses only the key string.
			/// </summary>
			public override int GetHashCode() => Key.GetHashCode();
			public override string ToString() => Key;
		}
	}

}
