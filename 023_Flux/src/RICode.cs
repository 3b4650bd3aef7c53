/*
 * Renders a string-array data source as numbered lines in a grid of columns. Entries fill each
 * column top to bottom before moving to the next column. A new page starts whenever the next row
 * would run past the usable page area. Outside the final render only a short sample is shown, and
 * while designing the expression itself stands in for the data.
 */
using System.Linq;
using System.Windows.Media;
using Flux;

namespace Flux
{
	public class RICode : RItem
	{
		private string	mExpr;
		private int		mColumns = 3;

		private bool	mLineNumbers = true;

		public RICode(Report rep, string expression)
			: base(rep)
			{
			mExpr = expression;
			}

		[Used]
		RICode()
			{
			}

		public int Columns
			{
			get { return mColumns; }
			set { mColumns = value; }
			}

		public bool LineNumbers
			{
			get { return mLineNumbers; }
			set { mLineNumbers = value; }
			}

		public override string Path
			{
			get { return mExpr; }
			set { mExpr = value; }
			}

		public override float Render(IPageDevice dev, Report.EView view)
			{
			SetProps(dev, Settings, false);

            string[] expr = new string[] {"<"+mExpr+">"};

            if(view != Report.EView.Designing)
            {
                expr = ((string[]) GetDataSource(mExpr)) ?? [""];
            }

            if(view != Report.EView.Render)
            {
                // Caps the sample at 4*columns-1 entries plus an ellipsis, so it never exceeds
                // four rows; while designing this leaves just the placeholder and "...".
                expr = expr.Take(4 * mColumns - 1).Append("...").ToArray();
            }

            int rows = (expr.Length + mColumns - 1) / mColumns;

			var tf = MakeTypeface();

			double fontSz = Settings.FontSize;
			float hit = (float) (new FormattedText("Ay", System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, tf, fontSz, Brushes.Black, BA.DPIScale).Height);

			Bound2 bound = Bound;

			float halfStroke = (Settings.StrokeWidth + 1) / 2;

			bound.XMin += halfStroke;
			bound.XMax -= halfStroke;

			float width = (bound.XMax - bound.XMin + 1) / mColumns;
			// Line numbers are zero-padded to at least three digits and widen at 1000 and 10000
			// entries, with any "..." entry counted.
			string fmt = "D3";

			if(expr.Length > 999)
				fmt = "D4";

			if(expr.Length > 9999)
				fmt = "D5";

			float y = bound.YMin + halfStroke;

			dev.StrokeWidth = 0;
			dev.Alignment = ETextAlign.Center;

			for(int r=0; r<rows; r++)
				{
				if(y+hit > dev.UsableRect.YMax + 6)
					{
					dev.EndPage();
					dev.StartPage(Owner.Settings.PageSize.X, Owner.Settings.PageSize.Y);

					y = Owner.Settings.RepMargin.Top;
					}

				for(int c=0; c<mColumns; c++)
					{
					// Column-major order: with 7 entries and 3 columns, rows is 3, so column 0
					// holds entries 0-2, column 1 holds 3-5 and column 2 holds 6.
					int i = c*rows + r;
					float x = bound.XMin + c*width;

					if(i < expr.Length)
						{
						string text = expr[i];

						if(LineNumbers)
							{
							text = (i+1).ToString(fmt) + " " + text;
							}

						var bd = new Bound2(x, y, x + width - 1, y + hit + 1);

						dev.DrawRectangle(bd);

						bd.XMin += 1;

						dev.DrawText(text, bd);
						}
					}

				y += hit;
				}

			return y;
			}
		}
	}
