// Stand-in for MetaCAM's nesting job (made by MetaCAM.NewNestJob): a sheet, the parts to nest with
// their quantities, and a plain row-by-row packing of the parts' bounding rectangles onto as many
// sheets as allowed. Each filled sheet becomes a layout (McNestLayout) holding the placed parts.
using System;
using System.Collections.Generic;
using System.Linq;

namespace MetaCAMLib
{
	public class McNestJob
	{
		readonly MetaCAM mHost;
		readonly List<NestItem> mItems = new List<NestItem>();
		readonly List<McNestLayout> mLayouts = new List<McNestLayout>();
		double mSheetX, mSheetY, mMarginX, mMarginY;
		int mMaxSheets;

		class NestItem
		{
			public string File;
			public int MaxQty, Priority;
			public double Gap, SizeX, SizeY;
		}

		internal McNestJob(MetaCAM host, string name)
		{
			mHost = host;
			Name = name ?? "";
		}

		public string Name { get; set; }
		public string Material { get; private set; } = "";
		public double Thickness { get; private set; }

		/// <summary>The sheet (size in X and Y, margins on each side); maxSheets 0 means no limit.</summary>
		public void SetSheet(string material, double thickness, double sizeX, double sizeY, int maxSheets, double marginX, double marginY)
		{
			Material = material ?? "";
			Thickness = thickness;
			mSheetX = sizeX;
			mSheetY = sizeY;
			mMaxSheets = maxSheets;
			mMarginX = marginX;
			mMarginY = marginY;
		}

		/// <summary>Adds up to maxQty copies of a part file, kept apart by gap; a lower priority number is nested first.</summary>
		public void AddPart(string file, int minQty, int maxQty, double gap, double rotation, int priority, int filler)
		{
			var part = McPart.Load(mHost, file);
			mItems.Add(new NestItem { File = file, MaxQty = maxQty, Priority = priority, Gap = gap, SizeX = part.GetNumericProp(11), SizeY = part.GetNumericProp(12) });
		}

		/// <summary>Places the copies row by row from the lower left corner and returns the number of layouts.</summary>
		public int DoNesting(int algorithm)
		{
			mLayouts.Clear();
			double usableX = mSheetX - 2 * mMarginX, usableY = mSheetY - 2 * mMarginY;
			var copies = mItems.OrderBy(i => i.Priority).ThenByDescending(i => i.SizeY)
				.SelectMany(i => Enumerable.Repeat(i, Math.Max(0, i.MaxQty)))
				.Where(i => i.SizeX <= usableX && i.SizeY <= usableY).ToList();
			McNestLayout layout = null;
			double x = 0, y = 0, rowHeight = 0;
			foreach (var item in copies)
			{
				if (layout != null && x + item.SizeX > usableX)
				{
					y += rowHeight;
					x = rowHeight = 0;
				}
				if (layout == null || y + item.SizeY > usableY)
				{
					if (mMaxSheets > 0 && mLayouts.Count == mMaxSheets)
						break;
					layout = new McNestLayout(mHost) { Name = Name + "_" + (mLayouts.Count + 1) };
					layout.SliceTheSheet(mSheetX, mSheetY, 0, 0, 1, 1, 0);
					mLayouts.Add(layout);
					x = y = rowHeight = 0;
				}
				layout.Place(item.File);
				x += item.SizeX + item.Gap;
				rowHeight = Math.Max(rowHeight, item.SizeY + item.Gap);
			}
			return mLayouts.Count;
		}

		public dynamic GetLayout(int index) => mLayouts[index];
	}

	/// <summary>A nested sheet: the placed copies, grouped by part file, and the program data set on it.</summary>
	public class McNestLayout : McLayout
	{
		readonly List<string> mUnique = new List<string>();
		readonly Dictionary<string, int> mCopies = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		readonly Dictionary<int, string> mStr = new Dictionary<int, string>();

		internal McNestLayout(MetaCAM host) : base(host) { }

		public int ProgNo { get; set; }

		public void SetStringProp(int prop, string value) => mStr[prop] = value;

		/// <summary>1: copies of the unique part on this sheet.</summary>
		public double GetUniquePartNumericProp(int index, int prop) => prop == 1 ? mCopies[mUnique[index]] : 0;

		/// <summary>2: the part's file.</summary>
		public string GetUniquePartStringProp(int index, int prop) => prop == 2 ? mUnique[index] : "";

		internal void Place(string file)
		{
			InsertPart(file, 0);
			if (!mCopies.ContainsKey(file))
			{
				mUnique.Add(file);
				mCopies[file] = 0;
			}
			mCopies[file]++;
		}
	}
}
