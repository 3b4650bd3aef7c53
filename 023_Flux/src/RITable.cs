/*
 * Renders a table report item: a shaded header row followed by one row per element of a data list,
 * with each cell read by field name and drawn as text or as a figure. Column widths are relative
 * and are scaled to the item's width in the same way in GetCellRect, Render and GetRowHeight.
 * Render works page by page: it redraws the header on each page and fits as many rows as the page
 * allows unless FixedHeight is set. The row height comes from GetRowHeight, which sizes rows from
 * the first figure cell it finds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Flux;
public sealed class RITable : RItem {
	public class Column {
		public string Name;
		public string Field;
		public float Width;
		public ETextAlign Align;
		public float AspectRatio;
		public float StrokeWidth;
		public int Unit;
		public Dictionary<ELanguage,string> NameXL;
		[Used]
		Column()
		{
		}
		public Column(PropertyInfo pi)
		{
			// The property must carry RepAttribute; otherwise ra is null and reading Width throws.
			// The header text is the property name with UnCamel applied.
			RepAttribute ra = pi.GetCustomAttribute<RepAttribute>();
			Name = pi.Name.UnCamel();
			Field = pi.Name;
			Width = ra.Width;
			Align = ETextAlign.Center;
			AspectRatio = 1;
			StrokeWidth = 0.5f;
		}
	}
	//---------------------------------------------------------------------------
	[Used]
	RITable()
	{
	}
	public RITable(Report rep,string path)
		: base(rep)
	{
		mPath = path;
	}
	//---------------------------------------------------------------------------
	private readonly List<Column> mCols = new List<Column>();
	public List<Column> Cols {
		get => mCols;
	}
	//---------------------------------------------------------------------------
	public bool FixedHeight {
		get => (mFlags&EFlags.FixedHeight) != 0;
		set {
			if(value) {
				mFlags |= EFlags.FixedHeight;
			} else {
				mFlags &= ~EFlags.FixedHeight;
			}
		}
	}
	//---------------------------------------------------------------------------
	private string mPath;
	public override string Path {
		get => mPath;
		set { mPath = value; }
	}
	//---------------------------------------------------------------------------
	private int mSelectedIndex = -1;
	public int SelectedIndex {
		get => mSelectedIndex;
		set {
			// RISelectedRow fires only when the index actually changes.
			if(mSelectedIndex != value) {
				mSelectedIndex = value;
				PFire(EProp.RISelectedRow);
			}
		}
	}
	//---------------------------------------------------------------------------
	private readonly Color32 mDividerColor = Color32.Gray(128);
	//---------------------------------------------------------------------------
	public Bound2 GetCellRect(int row,int col)
	{
		Bound2 bounds = Bound;
		double rowh = Settings.GetTextLineHeight();
		// Widths are relative. With widths 1 and 3 in a 200-wide bound the scale is 50, so column
		// 1 spans XMin+50 to XMin+200. A col past the last column runs the loop off the end of
		// Cols.
		double totalwidth = bounds.Width/Cols.Sum((a) => a.Width);
		double x1 = bounds.XMin;
		double x0 = x1;
		for(int i = 0; ; i++) {
			x1 = x0+Cols[i].Width*totalwidth;
			if(i == col) {
				break;
			}
			x0 = x1;
		}
		// row+1 skips the header row, so row 0 sits directly beneath it.
		double y1 = bounds.YMin+rowh*(row+1);
		return new Bound2(x0,y1,x1,y1+rowh);
	}
	//---------------------------------------------------------------------------
	public override float Render(IPageDevice dev,Report.EView view)
	{
		RItemSettings settings = Settings;
		RItem.SetProps(dev,settings,true);
		Bound2 bounds = Bound;
		IList list = (IList)GetDataSource(Path);
		// In Design view, or with no list, a single pass draws the header and an empty data area.
		int maxLines = view != Report.EView.Design && list != null ? list.Count : 1;
		int lineOfs = 0;
		float actBoundYMax = bounds.YMax;
		while(lineOfs < maxLines) {
			dev.StrokeWidth = 0;
			dev.FillColor = Settings.BgrdColor;
			if(FixedHeight) {
				dev.DrawRectangle(bounds);
			}
			double rowh = settings.GetTextLineHeight();
			Bound2 rect = bounds;
			rect.YMax = (float)(rect.YMin+rowh);
			dev.FillColor = Color32.Gray(208);
			dev.DrawRectangle(rect);
			if(settings.StrokeWidth > 0) {
				dev.StrokeColor = settings.StrokeColor;
				dev.StrokeWidth = settings.StrokeWidth;
				dev.DrawShape(new Pline(Geo.P2(rect.XMin,rect.YMax,
					rect.XMin,rect.YMin,
					rect.XMax,rect.YMin,
					rect.XMax,rect.YMax)));
			}
			// Draw header
			ELanguage lang = FX.Env.Language;
			List<double> cols = new List<double>() { bounds.XMin };
			double totalwidth = bounds.Width/Cols.Sum((a) => a.Width);
			double x = bounds.XMin;
			dev.Alignment = ETextAlign.Center;
			foreach(Column cs in Cols) {
				rect.XMin = (float)x;
				rect.XMax = (float)(x+cs.Width*totalwidth);
				Bound2 cellRect = rect;
				cellRect.XMin++;
				cellRect.XMax--;
				string cname = cs.NameXL.SafeGet(lang)??cs.Name;
				dev.DrawText(cname,cellRect);
				cols.Add(x = rect.XMax);
			}
			// Draw data
			RItem.SetProps(dev,settings,false);
			dev.Alignment = ETextAlign.Center;
			rect = bounds;
			rect.YMin = (float)(rect.YMin+rowh);
			rowh = GetRowHeight();
			int lineCount = maxLines-lineOfs;
			if(view != Report.EView.Render) {
				dev.DrawRectangle(rect);
			} else {
				if(dev.IsPaginatingDocument && !FixedHeight) {
					// On a paginating device, rows are cut to what fits between the header and the
					// usable bottom. At least one row is kept per page so the loop always
					// advances.
					lineCount = Math.Min(lineCount,Math.Max(1,(int)((dev.UsableRect.YMax-rect.YMin)/rowh)));
				}
				rect.YMax = (float)(rect.YMin+rowh*lineCount);
				dev.DrawRectangle(rect);
			}
			if(view != Report.EView.Design && list != null) {
				for(int i = 0; i < lineCount; i++) {
					object data = list[lineOfs+i];
					for(int j = 0; j < mCols.Count; j++) {
						Column col = mCols[j];
						object cell = GetData(data,col.Field,col.Unit);
						Bound2 cellBounds = new Bound2(cols[j]+1,rect.YMin+rowh*i,
							cols[j+1]-1,rect.YMin+rowh*(i+1));
						// In live design, cells that would pass below the item's own bound are
						// left undrawn.
						if(view == Report.EView.LiveDesign && cellBounds.YMax > bounds.YMax) {
							break;
						}
						// Figures are inset by one unit vertically on a white fill; the stroke and
						// fill are then reset for the next cell.
						if(cell is Figure fig) {
							cellBounds.YMin++;
							cellBounds.YMax--;
							dev.StrokeWidth = col.StrokeWidth;
							dev.FillColor = Color32.White;
							dev.DrawFigure(fig,cellBounds);
							dev.StrokeWidth = 0;
							dev.FillColor = settings.FillColor;
						} else {
							dev.DrawText(GetPrintable(cell,-1),cellBounds);
						}
					}
				}
			}
			// Draw column dividers
			dev.StrokeWidth = 0.25f;
			dev.StrokeColor = mDividerColor;
			// Only inner dividers are drawn, because the first and last entries in cols are the
			// table's outer edges.
			for(int j = 1; j < cols.Count-1; j++) {
				dev.DrawShape(Pline.MakeLine(new Point2(cols[j],rect.YMin),new Point2(cols[j],rect.YMax)));
			}
			// With FixedHeight the returned bottom stays at the item's own YMax; otherwise it
			// follows the last drawn data row.
			if(!FixedHeight) {
				actBoundYMax = rect.YMax;
			}
			lineOfs += lineCount;
			// When rows remain, a new page starts and the next pass redraws the header at its top.
			if(lineOfs < maxLines) {
				dev.EndPage();
				dev.StartPage(Owner.Settings.PageSize.X,Owner.Settings.PageSize.Y);
				bounds.YMin = dev.UsableRect.YMin; // Reset bounds YMin to page top after page break
			}
		}
		return actBoundYMax;
	}
	private double GetRowHeight()
	{
		IList rows = (IList)GetDataSource(Path);
		if(rows != null) {
			foreach(object row in rows) {
				foreach(Column cs in mCols) {
					object d = BA.GetField(row,cs.Field);
					// The first Figure found in any row sets the height of every row: the column's
					// share of the bound width times AspectRatio. For example, widths 1 and 1 in a
					// 200-wide bound with a ratio of 0.5 give 50.
					if(d is Figure) {
						double totalWidthUnits = Cols.Sum((a) => a.Width);
						double widthInPixels = cs.Width/totalWidthUnits*Bound.Width;
						return widthInPixels*cs.AspectRatio;
					}
				}
			}
		}
		// Without a list or any figure cell, rows are one text line high.
		return Settings.GetTextLineHeight();
	}
}
