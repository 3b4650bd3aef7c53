/*
 * Draws a box whose content a picture source renders; the source is found through the item's path
 * and receives the item's lazily built property set. While designing, the path is shown as a
 * placeholder instead. In the final render, a box that would overrun the page moves to the top of
 * a new page first.
 */
using System;
using Flux;

namespace Flux
{
	public sealed class RIPicture : RItem
	{
		#region Enums

		[Flags]
		public enum ERender
		{
			Default			= 0,
			GLRender		= 1,
			FixedViewpoint	= 2,
			EditViewpoint	= 4,
			Auto			= 8, Reset = 16, Continue = 32
			}

		#endregion

		#region Fields

		string mPath;

		/// <summary>
		/// Static, so it affects every picture item: when set, the source's text description is
		/// printed instead of the picture.
		/// </summary>
		public static bool StubOutput;

		object mProps;

		#endregion

		#region Construction

		public RIPicture(Report rep, string path)
			: base(rep)
			{
			mPath = path;
			}

		[Used]
		RIPicture()
			{
			}

		#endregion

		#region Methods

		public override float Render(IPageDevice dev, Report.EView view)
			{
			Bound2 bd = Bound;

			SetProps(dev, Settings, false);

			if(dev.IsPaginatingDocument && bd.YMax > dev.UsableRect.YMax + 6 && view == Report.EView.Render)
				{
				bd = bd.Translated(0, dev.UsableRect.YMin - (double)bd.YMin);

				dev.EndPage();
				dev.StartPage(Owner.Settings.PageSize.X, Owner.Settings.PageSize.Y);
				}

			if(Settings.FillColor != Color32.Nil)

				{
				dev.StrokeWidth = 0;
				dev.DrawRectangle(bd);
				}

			if(view == Report.EView.Designing)
				{
				dev.DrawText("<" + mPath + ">", bd);
				}
			else
				{
				var src = (IPictureSource) GetDataSource(mPath);

				if(src != null)
					{
					var bound = Bound;

					// Bound is switched to the possibly moved box while the source renders,
					// because the source receives the item rather than the box; it is restored
					// afterwards.
					Bound = bd;

					if(StubOutput)
						{
						dev.FontFamily = "Consolas";
						dev.FontSize = 8;
						dev.Alignment = ETextAlign.Left;
						dev.TextColor = Color32.Black;

						dev.DrawText(src.ToString(), Bound);
						}
					else
						{
						src.Render(dev, this, Props);
						}

					Bound = bound;
					}
				}

			dev.FillColor = Color32.Nil;
			dev.StrokeWidth = Settings.StrokeWidth;
			dev.DrawRectangle(bd);

			return bd.YMax;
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
				// Built once from the source and cached; while no source resolves it stays null
				// and is tried again on the next read.
				if(mProps == null)
					{
					var ips = (IPictureSource) GetDataSource(mPath);

					if(ips != null)
						{
						mProps = ips.MakePropertySet();
						}
					}

				return mProps;
				}
			}

		#endregion
		}
	}
