/*
 * Lays out thumbnails from a data source in a grid of equal cells. The source renders each cell,
 * and EndRender is called once at the end. A cell that would cross the usable bottom moves to a
 * new page. Outside the final render only the first row is drawn, and without a source or while
 * designing a placeholder row shows the path in its first cell.
 */
using System.IO;
using Flux;

namespace Flux
{
	public class RIThumbnails : RItem
	{
		#region Fields

		string	mPath;
		object	mProps;
		float	mGutter;
		int		mColumns = 2;
		float	mAspect = 0.5f;

		#endregion

		#region Construction

		public RIThumbnails(Report rep, string path)
			: base(rep)
			{
			mPath = path;
			Settings.StrokeWidth = 0.25f;
			}

		[Used]
		RIThumbnails()
			{
			}

		#endregion

		#region Methods

		public override float Render(IPageDevice dev, Report.EView view)
			{
			var set = Settings;

			SetProps(dev, set, false);

			mColumns = mColumns.Clamp(1, 16);
			mAspect = mAspect.Clamp(0.1, 10);

			var src = (IThumbnailsSource) GetDataSource(mPath);

			int cnt = src != null ? src.Count : mColumns;

			float y0 = Bound.YMin;
			float yMax = y0;

			for(int i=0; i<cnt; i++)
				{
				int c = i % mColumns;
				int r = i / mColumns;

				// Adding the gutter before dividing makes the cells and gutters fill the width
				// exactly: width 100, gutter 4 and 2 columns give a 52 step, with cells spanning
				// 0-48 and 52-100.
				float wid = (Bound.Width + mGutter) / mColumns;
				float hit = wid * mAspect;

				float x0 = Bound.XMin + wid * c;
				float x1 = x0 + wid - mGutter;

				float y0b = y0 + hit * r;
				float y1 = y0b + hit - mGutter;

				var bound = new Bound2(x0, y0b, x1, yMax = y1);

				if(bound.YMax > dev.UsableRect.YMax + 6)
					{
					y0b = dev.UsableRect.YMin;
					y1 = y0b + hit - mGutter;
					bound = new Bound2(x0, y0b, x1, yMax = y1);

					dev.EndPage();
					dev.StartPage(Owner.Settings.PageSize.X, Owner.Settings.PageSize.Y);

					// Rebases y0 so the remaining cells of this row, and the rows after it, follow
					// on from the new page's top.
					y0 = y0b - hit * r;
					}

				dev.FillColor = set.BgrdColor;
				dev.StrokeWidth = 0;
				dev.DrawRectangle(bound);

				var bound2 = bound.InflatedL(-(1 + set.StrokeWidth / 2));

				if(src == null || view == Report.EView.Designing)
					{
					if(i == 0) dev.DrawText($"<{mPath}.{i+1}>", bound2);
					}
				else
					{
					// Passes the field mProps, which stays null until the Props getter has been
					// read.
					src.Render(dev, this, bound2, mProps, i);
					}

				dev.FillColor = Color32.Nil;
				dev.StrokeColor = set.StrokeColor;
				dev.StrokeWidth = set.StrokeWidth;
				dev.DrawRectangle(bound);

				if(view != Report.EView.Render && i == mColumns-1) break;
				}

			if(src != null)
				{
				src.EndRender();
				}

			return yMax;
            }

		#endregion

		#region Properties

		public override string Path
			{
			get
				{
				return mPath;
				}

			set
				{
				mPath = value;
				}
			}

		public object Props
			{
			get
				{
				if(mProps == null)
					{
					var ins = (IThumbnailsSource) GetDataSource(mPath);

					if(ins != null) mProps = ins.MakePropertySet();
					}

				return mProps;
				}
			}

		#endregion
		}
	}
