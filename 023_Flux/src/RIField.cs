/*
 * Renders one data value in a report box as wrapped text, as a barcode with its text underneath,
 * or as a square QR code. Render resolves the value through the data source, taking decimals from
 * the item or else the report. It then hands the inner box to one drawing path. Plain text in a
 * box with room for more than about two lines is split at line breaks and wrapped by SplitText.
 * The barcode and QR flags sit in the shared flag bits and exclude each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Flux;

namespace Flux
{
	public class RIField : RItem
	{
		private string	mExpr;
		/// <summary>
		/// -1 means the report's default decimals (Settings.RepDecimals) are used.
		/// </summary>
		private int		mDecimals = -1;

		public RIField(Report rep, string expression)
			: base(rep)
			{
			mExpr = expression;
			}

		[Used]
		RIField()
			{
			}

		public int Decimals
			{
			get
				{
				return mDecimals;
				}

			set
				{
				mDecimals = value;
				}
			}

		public bool IsBarcode
			{
			get
				{
				return (mFlags & EFlags.Barcode) != 0;
				}

			set
				{
				if(value)
					{
					// Barcode and QR code are exclusive; turning one on clears the other.
					mFlags |= EFlags.Barcode;

					if(IsQRCode)
						{
						IsQRCode = false;
						}
					}
				else
					{
					mFlags &= ~EFlags.Barcode;
					}
				}
			}

		public bool IsQRCode
			{
			get
				{
				return (mFlags & EFlags.QRCode) != 0;
				}

			set
				{
				if(value)
					{
					mFlags |= EFlags.QRCode;

					if(IsBarcode)
						{
						IsBarcode = false;
						}
					}
				else
					{
					mFlags &= ~EFlags.QRCode;
					}
				}
			}

		public override string Path
			{
			get
				{
				return mExpr;
				}

			set
				{
				mExpr = value;
				}
			}

		void RenderBarcode(IPageDevice dev, Bound2 b, string text)
			{
			var tf = MakeTypeface();

			dev.FillColor = Color32.Black;
			dev.StrokeWidth = 0;

			double txtHit = GetTextHeight(text, tf, Settings.FontSize);
			// The text height is taken off the bottom of the box, leaving the rest for the bars.
			double barHit = b.Height - txtHit;

			var bc = Barcode.Encode(text, barHit);
			var data = bc.Data;
			var ebd = new Bound2(data);

			b = new Bound2(b.XMin, b.YMin, b.XMax, b.YMin + barHit);

			// Maps the encoded shapes' own bounds onto the bar area, stretching them to fill it.
			var xfm = Matrix2.Map(ebd, b);

			data.ForEach(a =>
				{
				a.Xform(xfm);
				});

			dev.DrawShapes(data);

			// Below a font size of 3 the caption is left out; otherwise it spans from the first
			// bar's left edge to the last bar's right edge.
			if(Settings.FontSize >= 3)
				{
				var b2 = new Bound2(data.First().ExactBound.XMin,	b.YMax,
										  data.Last().ExactBound.XMax,	b.YMax + txtHit);
				dev.DrawText(text, b2);

				b.MergeAdjacent(b2, 0.1);
				}
			}

		static void RenderQRCode(IPageDevice dev, Bound2 b, string text)
			{
			var ctr = b.Center;
			// Half the shorter side, so the code is drawn as the largest square centred in the
			// box.
			var mid = Math.Min(b.Width/2, b.Height/2);

			b = new Bound2(ctr.X - mid, ctr.Y - mid, ctr.X + mid, ctr.Y + mid);

			var qr = QRCode.Encode(text, QRCode.ECC.Q).Data;
			int siz = qr.GetLength(0);

			Figure fig = Figure.Blank(new NPoint2(siz, siz));

			for(int x=0; x<siz; x++)
				{
				for(int y=0; y<siz; y++)
					{
					if(qr[x, y])
						{
						fig.SetPixel(x, y, Color32.Black);
						}
					}
				}

			// Nearest-neighbour sampling keeps each module a sharp square when the small pixel
			// image is scaled up; linear sampling is restored afterwards.
			dev.ImgInterp = EImgInterp.Nearest;
			dev.DrawFigure(fig, b);
			dev.ImgInterp = EImgInterp.Linear;
			}

		public override float Render(IPageDevice dev, Report.EView view)
			{
			SetProps(dev, Settings, false);

			Bound2 bound = Bound;

			dev.DrawRectangle(bound);

			bound = bound.InflatedL(-(1 + Settings.StrokeWidth / 2));

			string text = "<"+mExpr+">";

			if(view != Report.EView.Designing)
				{
				int decs = mDecimals == -1 ? Settings.RepDecimals : mDecimals;

				text = GetPrintable(GetDataSource(mExpr), decs);

				if(text.IsBlank()) text = " ";
				}

			if(IsQRCode)
				{
				RenderQRCode(dev, bound, text);
				}
			else
			if(IsBarcode)
				{
				RenderBarcode(dev, bound, text);
				}
			else
			if(view == Report.EView.Designing)
				{
				dev.DrawText(text, bound);
				}
			else
				{
				var tf = MakeTypeface();
				double fontSz = Settings.FontSize;
				double hit = GetTextHeight("x", tf, fontSz);

				if(bound.Height < 2.2 * hit)
					{
					dev.DrawText(text, bound);
					}
				else
					{
					string [] lines =
						text.Replace("\r\n", "\n")
							.Split('\n')
							.SelectMany(t => SplitText(t, bound.Width, tf, fontSz))
							.ToArray();

					// We checked the height above
					int cnt = Math.Min(lines.Length, (int)(bound.Height / hit));

					// Only as many lines as fit are drawn; e.g. a 50-unit box with 12-unit lines
					// shows 4 and drops the rest.
					for(int i=0; i<cnt; i++)
						{
						double yi = bound.YMin + i * hit;

						dev.DrawText(lines[i], new Bound2(bound.XMin, yi, bound.XMax, yi + hit));
						}
					}
				}

			return Bound.YMax;
			}

		private static double GetTextHeight(string text, Typeface tf, double fontSz)
			{
			return new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tf, fontSz, Brushes.Black, BA.DPIScale).Height;
			}

		private static double GetTextWidth(string text, Typeface tf, double fontSz)
			{
			return new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tf, fontSz, Brushes.Black, BA.DPIScale).Width;
			}

		/// <summary>
		/// Wraps one line to width wMax at spaces, or inside a word if there is no space. Any
		/// failure returns the line unsplit. Static like its helpers: loading a template reads the
		/// attributes of this type's instance methods, and without WPF one naming Typeface can't be read.
		/// </summary>
		private static string[] SplitText(string txt, double wMax, Typeface tf, double fontSz)
			{
			try
				{
				double txtWid = GetTextWidth(txt, tf, fontSz);

				if(txtWid <= wMax) return new string[] { txt };

				List<string> result = new List<string>();

				// Estimates how many box-widths the text needs and treats characters as equally
				// wide: a 250-wide, 40-character text in a 100 box gives 2 chunks of 20
				// characters.
				int chunks = (int)Math.Floor(txtWid/wMax);

				int chunkSz = txt.Length/chunks;

				if(chunkSz == 0) return new string[] { txt };

				int i0 = 0;

				// Each pass cuts one line that starts at i0 and is at most chunkSz characters
				// long, then advances i0 past it.
				while(i0 + chunkSz <= txt.Length)
					{
					int i2 = chunkSz;
					string sub;

					// Repeats, moving the cut back to earlier spaces, until the text up to and
					// including the chosen space fits.
					for(;;)
						{
						int i3 = i2 - 1;

						// Skip a trailing space, then find the last space in the substring
						if(i3 > 0 && txt[i0 + i3] == ' ')
							{
							--i3;
							}

						while(i3 > 0 && txt[i0 + i3] != ' ')
							{
							--i3;
							}

						// If there were no spaces, then we have to split in the middle of a word.
						if(i3 == 0)
							{
							// Shrink as far as we can
							txtWid = GetTextWidth(txt.Substring(i0, i2), tf, fontSz);

							while(txtWid > wMax)
								{
								if(--i2 == 0)
									{
									// This should never happen
									return new string[] { txt };
									}

								// Subtracts each dropped character's own width instead of
								// remeasuring the shorter string.
								txtWid -= GetTextWidth(txt[i0 + i2].ToString(), tf, fontSz);
								}

							sub = txt.Substring(i0, i2);
							break;
							}

						// Cuts just after the space, so the space ends this line and the next line
						// starts with the following word.
						i2 = i3 + 1;
						sub = txt.Substring(i0, i2);
						txtWid = GetTextWidth(sub, tf, fontSz);

						if(txtWid <= wMax) break;
						}

					result.Add(sub);

					i0 += i2;
					}

				// The tail shorter than a chunk is wrapped the same way to form the last lines.
				if(i0 < txt.Length)
					{
					result.AddRange(SplitText(txt[i0..], wMax, tf, fontSz));
					}

				return result.ToArray();
				}
			catch
				{
				return new string[] { txt };
				}
			}
		}
	}
