/*
 * Repeats a template of child report items once per element of a data list, laid out in columns
 * and rows and split across pages. Children get their Envelope pointed at the subreport when they
 * are inserted or loaded. In Render view, each child is moved to its cell and its path is rebound
 * to the current element; it is then rendered and restored. Other views draw a textured
 * placeholder with column lines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Markup;

namespace Flux;

public sealed class RISubreport : RItem {
	[Used]
	RISubreport()
	{
	}
	public RISubreport(Report rep,string path)
		: base(rep)
	{
		mPath = path;
		Settings.BgrdColor = Color32.Nil;
		Settings.StrokeWidth = 0;
		mItems.Changed += this.OnItemsChanged;
	}
	//---------------------------------------------------------------------------
	readonly AList<RItem> mItems = new AList<RItem>();
	public AList<RItem> Items => mItems;

	/// <summary>
	/// Holds the subreport's template bound while Render view lays out copies. It stays empty until
	/// first captured and is cleared at the end of a Render call made in any other view.
	/// </summary>
	private Bound2 _tmpBound = Bound2.Empty;
	public override Bound2 Bound { 
		get => base.Bound;
		set { 
			// Do not record the Bound while we are handling the report (that is, while
			// we are rendering the Items inside this subreport)
			if(_tmpBound.IsEmpty && Owner.View == Report.EView.Render) {
				_tmpBound = base.Bound;
			}
			base.Bound = value;
		}
	}
	//---------------------------------------------------------------------------
	private int mColumns = 1;
	public int Columns {
		get => mColumns;
		set { mColumns = value; }
	}
	//---------------------------------------------------------------------------

	private bool mPageBreakBefore;
	public bool PageBreakBefore {
		get => mPageBreakBefore;
		set { mPageBreakBefore = value; }
	}
	//---------------------------------------------------------------------------
	private string mPath;
	public override string Path {
		get => mPath;
		set { mPath = value; }
	}
	//---------------------------------------------------------------------------
	private void OnItemsChanged(object sender,AListEventArgs e)
	{
		// Only inserts and removes change the child's Envelope; any other action writes back the
		// value it already had.
		mItems[e.Index].Envelope = e.Action switch
		{
			AListAction.Insert => this,
			AListAction.Remove => null,
			_ => mItems[e.Index].Envelope
		};
	}

	[PostLoad]
	void PostLoad()
	{
		// After loading, every child's Envelope is set to this subreport, matching what
		// OnItemsChanged does on insert.
		mItems.ForEach((RItem a) => a.Envelope = this);
	}

	public override float Render(IPageDevice dev,Report.EView view)
	{
		Bound2 subRepBounds = Bound;
		// Keeps the width division and the column modulo below from dividing by zero.
		if(Columns <= 0) {
			Columns = 1;
		}
		if(view != Report.EView.Render) {
			dev.FillTexture = "subreport";
			dev.StrokeWidth = 0;
			dev.DrawRectangle(subRepBounds);
			dev.FillTexture = null;
			dev.StrokeWidth = 0.5f;
			dev.StrokeColor = Color32.Gray(192);
			for(int i = 1; i<Columns; i++) {
				double x = subRepBounds.XMin+i*subRepBounds.Width/Columns;
				dev.DrawShape(Pline.MakeLine(x,subRepBounds.YMin,x,subRepBounds.YMax));
			}
		} else {
			SetProps(dev,Settings,false);
			dev.DrawRectangle(subRepBounds);
		}
		double plateHeight = Bound.Height;
		dev.ZLevel = 1;
		if(view == Report.EView.Render) {
			IList plates = (IList)GetDataSource(Path);
			double y = Bound.YMin;
			double ybot = y+plateHeight;
			if(_tmpBound.IsEmpty) {
				_tmpBound = Bound;
			}
			double deltaY = 0;
			if(mItems.Count > 0) {
				// deltaY is the space between the template's bottom and its lowest child. For
				// example, a template YMax of 100 with children ending at 80 gives 20, which is
				// added to each rendered child's bottom so rows keep that padding.
				deltaY = Math.Max(0,_tmpBound.YMax-mItems.Max((a) => a.Bound.YMax));
			}
			int col = 0;
			double width = Bound.Width/mColumns;
			for(int ix = 0; plates != null && ix<plates.Count; ix++) {
				if(dev.IsPaginatingDocument) {
					// A new page starts before every plate when PageBreakBefore is set, or when
					// the current row would end more than 6 units below the usable area.
					if(mPageBreakBefore || ybot > dev.UsableRect.YMax+6) {
						ybot = y = dev.UsableRect.YMin;
						ybot += plateHeight;
						dev.EndPage();
						dev.StartPage(Owner.Settings.PageSize.X,Owner.Settings.PageSize.Y);
					}
				}
				double maxY = ybot;
				foreach(RItem item in mItems) {
					Bound2 itemBound = item.Bound;
					string origPath = item.Path;
					// The child is shifted right by one column width per column, and moved down so
					// the template's top lands at y. Its original bound and path are put back
					// after it renders.
					item.Bound = itemBound.Translated(col*width,y-_tmpBound.YMin);
					// "[0]" in a child's path is rewritten to the current index, so the third
					// element binds as "[2]".
					if(origPath != null && origPath.Contains("[0]")) {
						item.Path = origPath.Replace("[0]",$"[{ix}]");
					}
					dev.StartItem(item);
					double yMax = item.Render(dev,view);
					maxY = Math.Max(maxY,yMax+deltaY);
					dev.EndItem();
					item.Path = origPath;
					item.Bound = itemBound;
				}
				// With 3 columns and 7 plates, col runs 0,1,2,0,1,2,0, and y moves down to the
				// lowest bottom of the finished row each time col wraps. The last plate skips this
				// step, so ybot ends at the last row's bottom.
				if(ix < plates.Count-1) {
					col++;
					col %= mColumns;
					if(col == 0) {
						y = maxY;
						ybot = y+plateHeight;
					}
				}
			}
			dev.ZLevel = 0;
			return (float)ybot;
		}
		_tmpBound = Bound2.Empty;
		dev.ZLevel = 0;
		return Bound.YMax;
	}
}
