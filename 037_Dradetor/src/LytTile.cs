/*
 * A WPF tile that shows one layout: a preview drawing on the left and text rows to its right
 * (title or rename box, machine, RM or material, sheet size, run time and packing, copies and
 * parts per pass), with a status glyph or highlight count, an optional trash button and a due-date
 * label along the bottom. Draw rebuilds every child from the view model. It runs on Loaded and
 * again whenever the view model raises "Item". Draw detaches OnItemUpdated on entry and reattaches
 * it in its finally block, so the handler is never added twice across redraws.
 */
using Flux;
using Dradetor.Controls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Dradetor
{
	class LytTile : DocTile
	{
		void OnRenameCancelled(object a, EventArgs c) { EndRename(); }
		void Rename(string text)
		{
			text = text.Trim();
			// Blank input returns without ending the rename, so the rename box stays open.
			if (text.IsBlank()) return;
			try
			{
				VM.SetName(text);
				EndRename();
			}
			catch (Exception e)
			{
				// Sheet-name and duplicate-item errors show a pop-up and keep edit mode on so the
				// user can try another name; any other exception propagates.
				if (e is PXException<Str> x && x.TMessage == Str.SheetName || Except.IsDucplicateItemError(e))
					BA.Out(EOut.PopUp, XLator.XL(Str.SheetName));
				else throw;
			}
		}
		void EndRename()
		{
			VM.EditName = false;// show title
			VM.Refresh();
		}
		void OnDeleteMouseUp(object a, MouseButtonEventArgs c) { VM.DeleteCB(VM); }

		#region --- static data ---
		static readonly BitmapSource ImgTrash = UI.GetUIIcon("trash");
		/// <summary>
		/// Tiles are drawn 10 units smaller than these slot sizes, giving 260 × 155.
		/// </summary>
		static readonly double ItemWidth = 270;
		static readonly double ItemHeight = 165;
		#endregion

		#region --- instance data ---
		double ImgY;
		Layout Lyt;
		LytVM VM;
		/// <summary>
		/// Only the first Draw that creates a new drawing adds it through the dispatcher; later
		/// draws add it directly.
		/// </summary>
		bool mAsyncLoad = true;
		bool mShowLytPartLabel = PX.Env.ShowLayoutPriorityAndDue;
		TextBlock mTxtHighlights;

		public LytTile() : this(null) { }
		public LytTile(Layout lyt) : base(lyt)
		{
			Lyt = lyt;
			// With no layout, VM stays null until Draw takes it from DataContext.
			if (Lyt != null) VM = new LytVM(Lyt);
			Width = ItemWidth - 10;
			Height = ItemHeight - 10;
			Background = Brushes.Transparent;// whole tile surface is MouseEvents
			Loaded += OnItemLoaded;
			Unloaded += (a, c) => VM.PropertyChanged -= OnItemUpdated;
			ClipToBounds = true;
		}

		async void OnItemLoaded(object sender, RoutedEventArgs e)
		{
			// Up to ten attempts: an IOException waits 10 ms and retries, while success or any
			// other exception ends the loop.
			for (int i = 0; i < 10; ++i)
			{
				try { await Draw(); } catch (IOException) { System.Threading.Thread.Sleep(10); continue; };
				break;
			}
		}
		async Task Draw()// can throw IOException
		{
			// A Draw that starts while another is suspended at an await returns at once.
			if (mDrawing) return;
			mDrawing = true;
			Children.Clear();
			if (Lyt == null) VM = DataContext as LytVM; 
			try
			{
				if (VM == null) return;
				var delegCB = VM.DeleteCB;
				mDoc = Lyt = VM.Item; VM.PropertyChanged -= OnItemUpdated;
				if (Lyt == null) return;
				// xo is the left edge of the text column, just past the default 150-wide drawing.
				double xo = 165;
				double y = 4; ImgY = 4;
				var img = VM.Dwg as LytDrawing;
				if (img == null)
				{
					img = new LytDrawing(Lyt)
					{
						Width = 150,
						Height = 150,
						DwgShader = DwgShader.It,
					};
					if (Dwg.IsDrawingCached(Lyt)) await Task.Run(img.LoadGeometry);
					if (!VM.DwgFile.IsBlank()) img.LytFile = VM.DwgFile;
					// Example: scale 0.5 on a 400 × 300 layout gives a 200 × 150 drawing, xo 215,
					// Width max(315, 260) = 315, Height max(155, 160) = 160 and ImgY (160 − 150) /
					// 2 = 5.
					if (VM.DrawToScale > 0)
					{
						double ww = Lyt.Width * VM.DrawToScale;
						double hh = Lyt.Height * VM.DrawToScale;
						img.Width = ww;
						img.Height = hh;
						xo = ww + 15;
						Width = Math.Max(ww + (115), Width);
						Height = Math.Max(Height, img.Height + (10));
						ImgY = (Height - img.Height) / 2;
					}
					VM.Dwg = img;
					img.Loaded += (a, c) => img.Freeze();
				}
				else mAsyncLoad = false;
				if (VM.WorkState == S.DoneWork)
				{
					img.DwgShader = null;
					Opacity = 0.6;
				}
				// A cached drawing still hosted by another canvas is detached first; if it already
				// sits on this tile, img becomes null so it is not added a second time.
				if (img.Parent is Canvas panel)
				{
					if (panel != this) panel.Children.Remove(img);
					else img = null;
				}
				if (Lyt.Dirty || Lyt.StateID == S.Error)
				{
					var border = new Border
					{
						Width = Width,
						Height = Height,
						Opacity = Lyt.StateID == S.Error ? 0.2 : 0.25,
						Background = Lyt.StateID == S.Error ? FBrush.ErrorCell : FBrush.WarnCell,
					};
					Children.Add(border);
				}
				TextBlock txtTitle = null;
				if (VM.EditName)
				{
					// In edit mode the trash button is left out and the status text moves to the
					// right edge.
					delegCB = null;
					var rename = new PXRenameBox(VM.Title) { MinWidth = 100 }.SetMargin(1);
					WPFExtensions.AddRow(this, rename, xo, ref y);
					AlignToRight(rename);
					rename.OKClicked += (a, c) => Rename(rename.Text);
					rename.CancelClicked += (a, c) => EndRename();
				}
				else txtTitle = AddTitle(Path.GetFileNameWithoutExtension(Lyt.Name), xo, ref y);
				UIExtensions.AddRowText(this, VM.Machine.Name ?? "", xo, ref y);
				if (!Lyt.RM.IsBlank())
				{
					var sBottom = Lyt.RM;
					if (!Lyt.LTTPage.IsBlank()) sBottom += ", " + Lyt.LTTPage;
					UIExtensions.AddRowText(this, sBottom, xo, ref y);
				}
				else UIExtensions.AddRowText(this, "{0}, {1}".Fmt(Lyt.Material, Lyt.Thickness.ToSWithUnit()), xo, ref y);
				UIExtensions.AddRowText(this, Lyt.GetSheetSize(), xo, ref y);
				// Packing is capped at 1 and turned into a percentage, so 0.834 becomes 83.4
				// before formatting.
				double pack = Lyt.Packing; if (pack > 1) pack = 1; pack *= 100;
				if (Lyt.StateID == S.Error) UIExtensions.AddRowText(this, XLator.XL(Lyt.ErrorCode), xo, ref y);
				else
				{
					Background = Lyt.Grain.ToBrush();
					UIExtensions.AddRowText(this, $"{Lyt.RunTime}s, {pack.ToS(0)}%", xo, ref y);
				}
				UIExtensions.AddRowText(this, $"{VM.Copies} × {XLator.XL(Str.S_PartsPerMachinePass, Lyt.TotalParts)}", xo, ref y);
				if (VM.DrawToScale > 0)
					Height = Math.Max(Height, y + 15); // qty text

				mTxtHighlights = UI.MakeTextBlock("Ay", Theme.EFont.Big)
					.SetWeight(FontWeights.ExtraBold).SetFgrd(StatusFg);
				mTxtHighlights.FontSize = Theme.BigFontSize + 2;
				Children.Add(mTxtHighlights);
				SetBottom(mTxtHighlights, 6);
				// The offset of 20 leaves room for the trash icon placed at 6.
				SetRight(mTxtHighlights, delegCB.IsNull() ? 6 : 20);
				mTxtHighlights.Text = StatusText;

				if (delegCB != null)
				{
					var bm = ImgTrash.ToImage().SetTooltip(XLator.XL(Str.DeleteItem, P.Layout)).SetHighlightOnMouseOver();
					Children.Add(bm);
					SetBottom(bm, 6);
					SetRight(bm, 6);
					bm.MouseUp += (a, c) => VM.DeleteCB(VM);// pass only vm to allow external binding
				}
				UpdateTips();

				//-- show at bottom and update asynchronously --//
				if (img != null)
				{
					if (mAsyncLoad)
					{
						mAsyncLoad = false;
						// The add is queued on the dispatcher, and a tile that is no longer
						// visible by then skips it.
						await this.Dispatcher.BeginInvoke(() =>
						{
							if (!IsVisible) return;// recycled
							WPFExtensions.Add(this, img, 4, ImgY);
							PX.PumpMessages();
						});
					}
					else WPFExtensions.Add(this, img, 4, ImgY);
				}
				//-- show due date/priority --//
				if (mShowLytPartLabel && VM.Parts?.Any(x => x.JobItem != null) == true)
				{
					// Uses the earliest due date and the highest priority among the parts' job
					// items.
					var (due, top) = GetDueAndPriority(VM.Parts.Select(x => x.JobItem).NonNull());
					if (txtTitle != null && top != EPriority.Production)
						txtTitle.Background = EntityUtils.ToColor(top).ToBrush();

					var txt = UI.MakeDueText(due);
					Children.Add(txt);
					SetBottom(txt, 8);
					SetLeft(txt, 4);
				}
			}
			finally
			{
				mDrawing = false;
				if (VM != null) VM.PropertyChanged += OnItemUpdated;
			}
		}
		async void OnItemUpdated(object sender, PropertyChangedEventArgs e)
		{
			// Clearing the cached drawing makes Draw build a new one; errors from the redraw are
			// swallowed.
			if (e.PropertyName == "Item") try
				{
					VM.Dwg = null;
					await Draw();
				}
				catch (Exception) { }
			if (e.PropertyName == "Highlighted") SetHighlightCount();
		}
		void SetHighlightCount()
		{
			mTxtHighlights.Text = StatusText;
			mTxtHighlights.SetFgrd(StatusFg);
		}
		/// <summary>
		/// A nonzero highlight count is multiplied by the copies, so 3 highlighted parts on 2
		/// copies shows "6"; otherwise the state glyph is shown.
		/// </summary>
		string StatusText => VM.Highlighted != 0 ? $"{VM.Highlighted*VM.Copies}" : GetIcon(VM.WorkState);
		string GetIcon(S state)
		{
			switch (state)
			{
				case S.DoneRun:
				case S.DoneWork: return $"✔ {(EntityUtils.IsRemnantAdded(VM.Item) ? '◨' : "")}";
				case S.Queued: return $"⌛";
			}
			return "";
		}
		Color32 StatusFg => VM.WorkState != S.DoneWork ? Theme.DarkSelectionColor : Color32.DarkGreen;
		/// <summary>
		/// Min and Max throw on an empty sequence; Draw calls this only when at least one part has
		/// a job item.
		/// </summary>
		internal static (int, EPriority) GetDueAndPriority(IEnumerable<JobItem> jobItems) => (jobItems.Min(x => x.DueDate), jobItems.Max(x => x.Priority));
		#endregion
	}
}
