/*
 * Draws a fixed text label in its box with the header text settings, using a per-language text
 * when one exists. A label can start a new page before itself. A page-number label appends the
 * current page number when writing PDF.
 */
using System.Collections.Generic;
using Flux;

namespace Flux
{
	public sealed class RILabel : RItem
	{
		private bool	mPageBreakBefore;
		private string	mText;

		public Dictionary<ELanguage, string> TextXL;

		public RILabel(Report rep, string text)
			: base(rep)
			{
			mText = text;
			Settings.BgrdColor = Color32.Nil;
			}

		[Used]
		RILabel()
			{
			}

		public bool IsPageNo
			{
			init
				{
				if(value)
					{
					mFlags |= EFlags.PageNo;
					}
				else
					{
					mFlags &= ~EFlags.PageNo;
					}
				}

			get
				{
				return (mFlags & EFlags.PageNo) != 0;
				}
			}

		public bool PageBreakBefore
			{
			get
				{
				return mPageBreakBefore;
				}

			set
				{
				mPageBreakBefore = value;
				}
			}

		public string Text
			{
			get
				{
				return mText;
				}

			set
				{
				mText = value;
				}
			}

		public override float Render(IPageDevice dev, Report.EView view)
			{
			SetProps(dev, Settings, true);

			Bound2 b = Bound;
			float yMax = b.YMax;

			// The break only happens when paginating in the final render and never for page-number
			// labels; the box moves to the top of the usable area and the returned bottom moves
			// with it.
			if(dev.IsPaginatingDocument && mPageBreakBefore && view == Report.EView.Render && !IsPageNo)
				{
				b = b.Translated(0, dev.UsableRect.YMin - (double)b.YMin);
				yMax = b.YMax;

				dev.EndPage();
				dev.StartPage(Owner.Settings.PageSize.X, Owner.Settings.PageSize.Y);
				}

			dev.DrawRectangle(b);

			b = b.InflatedL(-(1 + Settings.StrokeWidth / 2));

			string text = TextXL.SafeGet(FX.Env.Language) ?? mText;

			if(IsPageNo)
				{
				if(dev is PDFWriter)
					{
					text += $" {dev.PageNo}";
					}
				}

			dev.DrawText(text, b);

			return yMax;
			}
		}
	}
