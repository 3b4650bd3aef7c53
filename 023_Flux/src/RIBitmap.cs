/*
 * Draws a report box holding a bitmap, scaled to fit inside the stroke with its aspect ratio kept
 * and centred along the spare axis. The image bytes are read into memory when Filename is set on
 * an item that is not link-only. When no bytes are held, the file is opened on each render. An
 * item with no filename and no background colour is shown as a light gray box.
 */
using System;
using System.IO;
using Flux;

namespace Flux
{
	public sealed class RIBitmap : RItem
	{
		#region Fields

		/// <summary>
		/// When true, no bytes are embedded and mData stays null, so Render reads the file itself.
		/// </summary>
		bool		mOnlyLink;
		byte []	mData;
		string	mFilename;

		#endregion

		#region Constructors

		public RIBitmap(Report rep)
			: base(rep)
			{
			Settings.BgrdColor = Color32.Nil;
			}

		[Used]
		RIBitmap()
			{
			}

		#endregion

		#region Methods

		public override float Render(IPageDevice dev, Report.EView view)
			{
			RItemSettings set = Settings;

			SetProps(dev, Settings, false);

			Color32 col = set.BgrdColor;

			if(Filename == null && col.IsNil)
				{
				col = Color32.Gray(0xe8);
				}

			dev.FillColor = col;
			dev.DrawRectangle(Bound);

			if(Filename != null)
				{
				Stream istrm = null;

				if(mData != null)
					{
					istrm = new MemoryStream(mData);
					}
				else
				if(Filename.IsFile())
					{
					istrm = File.OpenRead(Filename);
					}

				if(istrm != null)
					{
					using(istrm)
						{
						Figure fig = Figure.LoadBitmap(istrm);

						if(fig != null)
							{
							Bound2 bnd = Bound.InflatedL(-set.StrokeWidth/2);
							double xs = bnd.Width / fig.Width;
							double ys = bnd.Height / fig.Height;

							// Example: a 200x100 box and a 100x100 image give xs 2 and ys 1, so
							// the height limits the scale and the drawn width becomes 100, centred
							// horizontally.
							if(xs > ys)
								{
								// make it narrower
								float wid = (float) (fig.Width * ys);
								float mid = (bnd.XMin + bnd.XMax) / 2;
								bnd.XMin = mid - wid/2;
								bnd.XMax = mid + wid/2;
								}
							else
								{
								// make it shallower
								float hit = (float) (fig.Height * xs);
								float mid = (bnd.YMin + bnd.YMax) / 2;
								bnd.YMin = mid - hit/2;
								bnd.YMax = mid + hit/2;
								}

							dev.DrawFigure(fig, bnd);
							}
						}
					}
				}

			return Bound.YMax;
			}

		#endregion

		#region Properties

		bool OnlyLink
			{
			get
				{
				return mOnlyLink;
				}

			set
				{
				if(mOnlyLink == value) return;

				mData = null;

				mOnlyLink = value;

				if(!value)
					{
					try
						{
						mData = File.ReadAllBytes(mFilename);
						}
					catch(Exception)
						{
						// Couldn't load, too bad.
						}
					}
				}
			}

		public string Filename
			{
			get
				{
				return mFilename;
				}

			set
				{
				mFilename = value;

				// Force an update
				if(!mOnlyLink)
					{
					// Setting the field first makes the OnlyLink setter see a change and re-read
					// the bytes for the new filename.
					mOnlyLink = true;
					OnlyLink = false;
					}
				}
			}

		#endregion
		}
	}
