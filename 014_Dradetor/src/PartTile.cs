/*
 * Builds a fixed-size canvas tile for one part: a title or rename box, size, material and
 * thickness, then a quantity, order, state or weight line, plus a grain-colored background,
 * tooling icons, bend-setup badges, a thumbnail and the work-queue status. Drawing starts on
 * Loaded and again when the view model raises "Item" or "JobItemStatus". Draw guards against
 * overlapping passes with mDrawing and makes one more pass if the tile was marked dirty meanwhile.
 * DrawTile either does a light update (work queue, reattaching an unloaded thumbnail) or clears
 * and rebuilds everything. Handlers attached to tooling view models are recorded in mToolingUnsubs
 * and detached before each rebuild.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dradetor.Controls;

namespace Dradetor {
	// =========================================================================
	public class PartTile : DocTile {
		public PartTile() : this(null) { }
		public PartTile(Part part) : base(part) {
			mP = part;
      // A part-less tile gets no view model here; Draw later takes it from DataContext.
      if (!mP.IsNull()) mVM = new(mP);
			Width = ItemWidth - 10;
			Height = ItemHeight - 10;
			Background = Brushes.Transparent;
			Loaded += OnItemLoaded;
			ClipToBounds = true;
			Unloaded += (a, b) => {
				if (mVM != null) mVM.PropertyChanged -= OnItemUpdated;
			};
		}

		/// <summary>
		/// The handler is async void, so nothing can await or observe this draw.
		/// </summary>
		private async void OnItemLoaded(object sender, RoutedEventArgs e) => await Draw();
		/// <summary>
		/// Starts true so the first DrawTile does a full build instead of the light update.
		/// </summary>
		private bool mViewDirty = true;
		/// <summary>
		/// Derived tiles override this to get the warning overlay instead of the error overlay.
		/// </summary>
		protected virtual bool IsItemDirty => false;

		/// <summary>
		/// Exceptions are swallowed because an async void handler has no caller to observe them.
		/// </summary>
		private async void OnItemUpdated(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
			if (e.PropertyName == "Item") {
				try {
					mViewDirty = true;
					await Draw();
				} catch { }
			}
			// Sets only the status flag, so a clean view gets the light path that refreshes just
			// the work queue.
			if (e.PropertyName == "JobItemStatus") {
				try {
					mJobItemStatusDirty = true;
					await Draw();
				}
				catch { }
			}
		}
		protected Part mP;
		protected PartVM mVM;

		private async Task Draw() {
			if (mVM == null) mVM = DataContext as PartVM;
			if (mVM == null) return;

			// mDrawing is set by DrawTile and cleared in the finally below, so a call that
			// overlaps a running pass only marks the view dirty, and the running Draw picks that
			// up.
			if (mDrawing) {
				mViewDirty = true;
				return;
			}

			try {
				// The handler stays attached during the draw, so property changes raised while
				// building the tile only mark it dirty; the finally block keeps a single attachment,
				// even when DrawTile throws.
				mDoc = mP = mVM.Item;
				await DrawTile();
        // One extra full pass covers changes that arrived during the first pass; changes during
        // that second pass wait for the next event.
        if (mViewDirty) await DrawTile();
      }
			finally {
				mDrawing = false;
				mVM.PropertyChanged -= OnItemUpdated;
				mVM.PropertyChanged += OnItemUpdated;
			}
		}

		private async Task DrawTile() {
			mDrawing = true;
			// Light path: the view is unchanged, so only the work queue and a detached thumbnail
			// are dealt with.
			if (!mViewDirty) {
				if (mJobItemStatusDirty) RefreshWorkQ();
				// A WPF element may have only one parent, so the thumbnail saved by Thumb_Unloaded
				// is taken out of any other canvas before it is added back here.
				if (mUnloadedThumbnail != null && !Children.Contains(mUnloadedThumbnail)) {
					if (mUnloadedThumbnail.Parent is Canvas oldParent)
						oldParent.Children.Remove(mUnloadedThumbnail);
					Children.Add(mUnloadedThumbnail);
					mUnloadedThumbnail.Unloaded -= Thumb_Unloaded;
					mUnloadedThumbnail.Unloaded += Thumb_Unloaded;
					mUnloadedThumbnail = null;
				}
				return;
			}

			// A full rebuild also recreates the work queue, so both flags are cleared.
			mJobItemStatusDirty = mViewDirty = false;
			// Detaches handlers from the previous icons so discarded borders no longer receive
			// tooling updates.
			foreach (var unsub in mToolingUnsubs) unsub();
			mToolingUnsubs.Clear();
			Children.Clear();

			// Text rows start at x = 140, to the right of the thumbnail, and each AddRow call
			// moves y down by ref.
			double x = 140;
			double y = 4;
			var decimals = PX.Env.UIDecimals;

			var priBrush = mVM.JobItem?.Priority.ToColor().ToBrush(true);
			var name = mP.Name;
			if (mVM.EditName) {
				var renameBox = new PXRenameBox(name) { MinWidth = 120 }.SetMargin(1);
				this.AddRow(renameBox, x, ref y);
				AlignToRight(renameBox);
				renameBox.OKClicked += (a, b) => CommitRename(renameBox.Text);
				renameBox.CancelClicked += (a, b) => EndRename();
			}
			else AddTitle(name, x, ref y, priBrush);

			if (!mP.Feasible || IsItemDirty) {
				var overlay = new Border {
					Width = Width,
					Height = Height,
					Opacity = 0.2,
					Background = IsItemDirty ? FBrush.WarnCell : FBrush.ErrorCell
				};
				this.Add(overlay, 0, 0);
			}

			// The flat size is shown for flat-icon mode or unbent parts, otherwise the 3D size.
			var dims = mVM.FlatIcon || mP.BendCount == 0 ? mP.Size2D.ToUnitS(decimals) : mP.Size3D.ToUnitS(decimals);
			this.AddRowText(dims.Replace('x', '×'), x, ref y);

			// Falls back from RM to Material, then to "-".
			var material = mP.RM;
			if (material.IsBlank()) material = mP.Material;
			if (material.IsBlank()) material = "-";
			this.AddRowText("{0}, {1}".Fmt(material, ((double)mP.Thickness).ToSWithUnit(PX.Env.Unit, decimals)), x, ref y);

			// Rows shown: the quantity when it is positive, else the error or state text for
			// unprocessed parts, else the weight.
			if (mVM.Qty > 0) {
				if (mVM.EditQty) {
					var spin = new PXSpinBox(mVM.Qty, 0.0, mVM.Qty, 1.0, 1.0, false, -1, EGTag.None, true).SetWidth(50);
					this.AddRow(spin, x, ref y);
					spin.ValueChanged += (a, b) => mVM.Qty = (int)spin.Value;
					// Once any quantity is nested, the spin box becomes read-only.
					if (mVM.QtyNested > 0) spin.IsReadOnly = true;
				}
				else {
					string strQty = XLator.XL(Str.PARTS, mVM.Qty);
					// The order label is the PO number, else "OR" plus the order ID for order
					// jobs, else the job number.
					string so = mVM.JobItem?.PONumber ?? "";
					if (so.IsBlank()) {
						if (mVM.JobItem?.OrderID > 0 && mVM.JobItem.JobID == Job.OrderID)
							so = $"OR{mVM.JobItem.OrderID}";
						else if (mVM.Job != null)
							so = XLator.XL(Str.JOB_NO, mVM.Job.JobNumber);
					}
					if (!so.IsBlank()) {
						// y2 keeps the row's top so the quantity goes on the same row, right of
						// the bold label.
						var y2 = y;
						var tbSO = this.AddRowText(so, x, ref y);
						tbSO.FontWeight = FontWeights.SemiBold;
						this.AddRowText(strQty, x + tbSO.DesiredSize.Width + 2, ref y2);
					}
					else {
						this.AddRowText(strQty, x, ref y);
					}
				}
			}
			else if (mP.StateID != S.Processed) {
				var stateText = mP.ErrorCode != default ? XLator.XL(mP.ErrorCode) : XLator.XL(mP.StateID);
				this.AddRowText(stateText, x, ref y);
			}
			else
				this.AddRowText(((double)mP.Weight).ToWtUnitS(decimals), x, ref y);

			Background = UI.ToBrush((Flux.API.EGrain)mP.Grain);

			var tooling = mVM.Toolings;
			var toolingsGrp = mVM.ToolingsGrp;

			var ti = 0;
			const int off = 17;
			int macCount = PX.Env.ToolingGroup == EToolingGroup.ByMachine
				? tooling.Count(t => t.Machine?.IsAvailable ?? false)
				: toolingsGrp.Count;
			// Wide icon rows shift left by 17 per icon over 7, clamped at 5: 10 icons give 140 −
			// 3×17 = 89, and 16 icons give −13, which becomes 5.
			if (macCount > 7) {
				x -= (macCount - 7) * off;
				if (x < 5) x = 5;
			}
			// colx tracks the last icon's column so the bend badges follow the tooling icons.
			var colx = x;
			if (PX.Env.ToolingGroup == EToolingGroup.ByMachine) {
				for (int i = 0; i < tooling.Count; i++) {
					var T = tooling[i];
					if (T.Machine is NCMachine ncm && ncm.IsAvailable)
						this.Add(RenderToolings(T), colx = x + off * ti++, y + 4);
				}
			}
			else {
				for (int i = 0; i < toolingsGrp.Count; i++) {
					var tgrp = toolingsGrp[i];
					this.Add(RenderToolings(tgrp), colx = x + off * ti++, y + 4);
				}
			}

			var bs = mVM?.JobItem?.BendSetups;
			// Bend setups appear only when the view model has a machine.
			if (mVM.Machine == null) bs = null;
			if (!bs.IsBlank()) {
				colx += 18;
				ti = 0;
				foreach (var b in bs) {
					var label = UI.MakeTextBlock(b.ToString())
						.SetFont(Theme.EFont.Small)
						.SetWeight(FontWeights.SemiBold)
						.SetFgrd(Brushes.White)
						.Set(VerticalAlignment.Center)
						.Set(HorizontalAlignment.Center);
					var bendIndicator = new Border {
						Width = 16,
						Height = 16,
						CornerRadius = new CornerRadius(8),
						Background = sBSBrushes[b % sBSBrushes.Length],
						Child = label
					};
					this.Add(bendIndicator, colx + 16 * ti++, y + 4);
				}
			}

			FrameworkElement thumb = null;
			// The drawing is cached on the view model and reused across redraws, so it is built
			// and loaded only once.
			if (mVM.FlatIcon && mP.StateID != S.Error && mP.StateID != S.Parsed_Err) {
				var dwg = mVM.Dwg as PartDrawing;
				if (dwg == null) {
					var w = 128.0;
					var h = 96.0;
					// Shrinks the drawing when eight or more machines exist, leaving room for the
					// icons.
					if (Macs.Count() >= 8) {
						w -= 20;
						h -= 20;
					}
					dwg = new PartDrawing(mP) {
						Width = w,
						Height = h,
						DwgShader = DwgShader.It,
						DwgTag = mVM.DwgTag
					};
					// Geometry loads off the UI thread, and the drawing is frozen once it has
					// loaded.
					await Task.Run(dwg.LoadGeometry);
					dwg.Loaded += (a, b) => dwg.Freeze();
				}
				mVM.Dwg = dwg;
				thumb = dwg;

				// Detached from another canvas; if it already sits in this tile it is not added
				// again.
				if (dwg.Parent is Canvas parent) {
					if (parent != this) parent.Children.Remove(dwg);
					else thumb = null;
				}
				// New or imported parts show the placeholder image instead of the drawing.
				if (mP.StateID == S.New || mP.StateID == S.Imported)
					thumb = new Image {
						Width = 128.0,
						Height = 96.0,
						Stretch = Stretch.Uniform,
						Source = MissingImage
					};
			}
			else {
				BitmapSource imgThumb = null;
				byte[] thumbData = null;
				// Read failures are ignored so the code can fall through to generating a
				// thumbnail.
				try {
					thumbData = await DB.GetThumbnailAsync(mP);
					if (!thumbData.IsBlank())
						imgThumb = UI.LoadBitmapFromStream(new MemoryStream(thumbData), false);
				}
				catch { }
				// A thumbnail is generated only with GL present and non-zero 2D and 3D sizes, then
				// stored back with SetThumbnail.
				if (imgThumb == null && FX.HasGL && !mP.Size2D.IsZero && !mP.Size3D.IsZero) {
					var fpart = PartUtils.GetFPart(mP, null);
					thumbData = fpart == null ? null : FX.MakeThumbnail(fpart);
					if (!thumbData.IsBlank()) {
						imgThumb = UI.LoadBitmapFromStream(new MemoryStream(thumbData), false);
						DB.SetThumbnail(mP, thumbData, 1);
					}
				}
				if (thumbData.IsBlank())
					imgThumb = MissingImage;

				if (imgThumb != null)
					thumb = new Image {
						Width = 128.0,
						Height = 72.0,
						Stretch = Stretch.Uniform,
						Source = imgThumb
					};
			}

			UpdateTips();
			// The work queue and due date are shown only for parts linked to a job item; mWorkQ is
			// kept for RefreshWorkQ.
			if (!mVM.JobItemID.IsNil()) {
				x = 143;
				var st = mWorkQ = new PXWorkQ { Width = 110 };
				var qy = y + 27;
				this.Add(st, x, qy);
				// The nested quantity is copied into the status before display, the same as in
				// RefreshWorkQ.
				mVM.JobItemStatus.Nested = mVM.QtyNested;
				st.SetStatus(mVM.JobItemStatus);
				if (mVM.JobItem != null)
					this.Add(UI.MakeDueText(mVM.JobItem.DueDate, Theme.EFont.Small), 6, qy - 1);
			}

			if (thumb != null) {
				if (mVM.Job != null) {
					this.Add(thumb, 6, 6);
				}
				else {
					// Without a job, the thumbnail is added through the dispatcher, lower when the
					// name is over 14 characters.
					await Dispatcher.BeginInvoke(new Func<Canvas>(() => this.Add(thumb, 2, name.Length > 14 ? 10 : 6)));
				}
				// Thumb_Unloaded records the thumbnail so the light path can reattach it.
				thumb.Unloaded -= Thumb_Unloaded;
				thumb.Unloaded += Thumb_Unloaded;
			}
		}

		/// <summary>
		/// Blank names are ignored and the box stays open; a duplicate name shows a warning and
		/// keeps edit mode; other errors are rethrown.
		/// </summary>
		private void CommitRename(string text) {
			text = text.Trim();
			if (text.IsBlank()) return;
			try {
				mVM.SetName(text);
				EndRename();
			}
			catch (Exception ex) {
				if (ex is PXException<Str> pe && pe.TMessage == Str.DUPLICATE_NAME || Except.IsDucplicateItemError(ex))
					BA.Out(EOut.Warning, XLator.XL(Str.DUPLICATE_NAME));
				else
					throw;
			}
		}

		private void EndRename() {
			mVM.EditName = false;
			mVM.Refresh();
		}

		/// <summary>
		/// Returns a bordered 16-pixel icon for a tooling group or a single tooling; anything else
		/// fails the ToolingVM cast.
		/// </summary>
		private Border RenderToolings(ItemVM vm) {
			ToolingGrpVM TGrp = null;
			ToolingVM T = null;
			if (vm is ToolingGrpVM tg) TGrp = tg;
			else T = (ToolingVM)vm;

			var border = new Border().SetBorder(1.5);
			var img = new Image {
				Width = 16,
				Height = 16
			};
			img.ToolTipOpening += OnRenderTip;

			border.BorderBrush = vm.IsSelected ? FBrush.SelectionBrush : Brushes.Transparent;
			border.Child = img;

			if (!TGrp.IsNull()) {
				img.Source = TGrp.Tech.GetBitmap(TGrp.Status);
				img.Tag = TGrp;
				// This is a placeholder tooltip; OnRenderTip replaces the shown content.
				img.ToolTip = TGrp.Machines.Count;
				border.Tag = TGrp;
				if (TGrp.Toolings.Any(x => x.UserEdited)) border.Background = FBrush.ManuallyFixedBrush;

				System.ComponentModel.PropertyChangedEventHandler onGrpChanged = (x, y) => {
					var T = (ToolingGrpVM)x;
					img.Source = T.Tech.GetBitmap(T.Status);
					border.BorderBrush = T.IsSelected ? FBrush.SelectionBrush : Brushes.Transparent;
					// On selection, the icon and background follow the first selected tooling in
					// the group, and the group is marked selected.
					if (y.PropertyName == "IsSelected") {
						var firstTooling = T.Toolings.FirstOrDefault(c => c.IsSelected);
						if (firstTooling != null) {
							img.Source = T.Tech.GetBitmap(firstTooling.Status);
							border.Background = firstTooling.UserEdited ? FBrush.ManuallyFixedBrush : Brushes.Transparent;
							T.IsSelected = true;
						}
					}
				};
				TGrp.PropertyChanged += onGrpChanged;
				mToolingUnsubs.Add(() => TGrp.PropertyChanged -= onGrpChanged);

				// Clicking selects through Hub with the current modifiers and marks the event
				// handled so it stops here.
				border.MouseLeftButtonUp += (x, y) => {
					if (!(x is Border b && b.Tag is ToolingGrpVM T)) return;
					Hub.SetSelection(T, Hub.Modifiers);
					y.Handled = true;
				};
			}

			else {
				var mac = T.Machine;
				img.Source = mac.Tech.GetBitmap(T.Status);
				img.Tag = T;
				img.ToolTip = mac.Name;
				border.Tag = T;
				if (T.UserEdited) border.Background = FBrush.ManuallyFixedBrush;

				System.ComponentModel.PropertyChangedEventHandler onTChanged = (x, y) => {
					var T = (ToolingVM)x;
					img.Source = mac.Tech.GetBitmap(T.Status);
					border.BorderBrush = T.IsSelected ? FBrush.SelectionBrush : Brushes.Transparent;
				};
				T.PropertyChanged += onTChanged;
				mToolingUnsubs.Add(() => T.PropertyChanged -= onTChanged);

				border.MouseLeftButtonUp += (x, y) => {
					if (!(x is Border b && b.Tag is ToolingVM T)) return;
					Hub.SetSelection(T, Hub.Modifiers);
					y.Handled = true;
				};
			}
			return border;
		}
		
		/// <summary>
		/// Replaces the cached list whenever Machine.All returns a different instance.
		/// </summary>
		private static IEnumerable<Machine> Macs {
			get {
				if (sMacs != Machine.All) sMacs = Machine.All;
				return sMacs.StdOrderBy();
			}
		}

		/// <summary>
		/// Loaded on first use and then shared by all tiles.
		/// </summary>
		public static BitmapImage MissingImage =>
			sMissingImage ??= (BitmapImage)UI.GetDradetorImage("icons/misc/MissingPart.png");
		private static BitmapImage sMissingImage;

		private static List<Machine> sMacs = null;
		private static readonly Brush[] sBSBrushes = new Brush[] {
			Brushes.DarkRed,
			Brushes.DarkBlue,
			Brushes.DarkGreen,
			Brushes.DarkOrchid,
			Brushes.DarkSlateGray,
			Brushes.DarkTurquoise,
		};

		private static readonly double ItemWidth = 270;
		private static readonly double ItemHeight = 120;

		private FrameworkElement mUnloadedThumbnail;
		private bool mJobItemStatusDirty = false;
		PXWorkQ mWorkQ;
		private readonly List<Action> mToolingUnsubs = new();

		/// <summary>
		/// Detaches itself, so DrawTile must attach it again whenever it places a thumbnail.
		/// </summary>
		private void Thumb_Unloaded(object sender, RoutedEventArgs e) {
			var fe = (FrameworkElement)sender;
			mUnloadedThumbnail = fe;
			fe.Unloaded -= Thumb_Unloaded;
		}

		protected override void OnRenderTip(object sender, ToolTipEventArgs e) {
			var img = sender as Image;
			if (img != null) {
				// No tooltip is built while a draw is running.
				if (mDrawing) return;

				ItemVM tip = null;
				switch (img.Tag) {
					case ToolingVM T: tip = T; break;
					case ToolingGrpVM TGrp: tip = TGrp; break;
					default: base.OnRenderTip(sender, e); break;
				}
				if (!tip.IsNull()) {
					try {
						// Sets mDrawing while the tip refreshes, so a Draw that starts meanwhile
						// only marks the view dirty.
						mDrawing = true;
						tip.Refresh();
						Glob.ToolTipSrc = new ConcatGlob(Glob.GetFor(tip));
						e.Handled = true;
					}
					finally {
						mDrawing = false;
					}
				}
			}

			base.OnRenderTip(sender, e);
		}

		/// <summary>
		/// Updates the existing work queue in place without rebuilding the tile.
		/// </summary>
		private void RefreshWorkQ() {
			mJobItemStatusDirty = false;
			if (mWorkQ == null) return;
			mVM.JobItemStatus.Nested = mVM.QtyNested;
			mWorkQ.SetStatus(mVM.JobItemStatus);
		}
	}
	// =========================================================================
}
