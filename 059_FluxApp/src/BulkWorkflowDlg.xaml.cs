namespace Flux.App;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using Bend;

/// <summary>
/// Interaction logic for BulkWorkflowDlg.
/// </summary>
public sealed partial class BulkWorkflowDlg : Window
{
	// bulk workflow
	private bool mFinishedProcessing;
	private Random mRandom = new (); // used to pick img updates in random order

	// All parts being processed, mPart0 is the exemplar.
	private PartEditor mPart0;
	private List<PartEditor> mParts; // other editors

	// Every cell has an image
	sealed class Cell
	{
		private Image mImage;
		public readonly PartEditor Editor;
		public readonly Part Part;
		public readonly FrameworkElement Elem;

		public Cell(PartEditor editor)
		{
			Editor = editor;
			Part = editor.Part;

			// The negative bottom margin pulls the caption up under the image.
			mImage = new Image { Width = 96, Height = 96, Margin = Geo.Thk(4, 4, 4, -4),
				Effect = new System.Windows.Media.Effects.DropShadowEffect { Opacity = 0.25 }
			};
			System.Windows.Media.RenderOptions.SetBitmapScalingMode(mImage, System.Windows.Media.BitmapScalingMode.HighQuality);

			var pnl = new DockPanel { Width = 104, Margin = Geo.Thk(2) };
			var txt = UI.MakeTextBlock(Part.DisplayName, Theme.EFont.SubHeader);
			txt.TextAlignment = TextAlignment.Center;
			pnl.Add(txt, Dock.Bottom);
			pnl.Add(mImage, Dock.Top);
			Elem = pnl;
			Elem.MouseEnter += OnElemMouseEnter;
			// MouseDown is also hooked, so a click on a cell selects it without the mouse moving
			// in first.
			Elem.MouseDown += OnElemMouseEnter;
		}

		public void Set2DImage()
		{
			Figure fig = Part.MakeThumbnail(Geo.P2N(192, 192), Color32.Transparent, true);
			mImage.Source = fig.Bitmap;
		}

		public void Set3DImage(Figure fig)
		{
			if (fig == null)
				return;
			// Magenta in the rendered bitmap is keyed out so the background shows through.
			mImage.Source = fig.Bitmap.ChromaKey(Color32.Magenta);
		}

		private void OnElemMouseEnter(object sender, MouseEventArgs e)
		{
			// While the left button is held, take over the skin of the current
			// part editor if this part supports it, then bring this editor into focus.
			if (e.LeftButton != MouseButtonState.Pressed)
				return;
			EPartView skin = EPartView.Projection;
			if (DocumentTab.It.SelectedDoc is PartEditor pe)
				skin = pe.Skin;
			// A part that doesn't support the current skin keeps its own skin but still gets
			// focus.
			if (Editor.PossibleSkins.Contains(skin))
				Editor.Skin = skin;
			DocumentTab.It.SelectedDoc = Editor;
		}
	}

	static System.Windows.Shapes.Path MakeLShape()
	{
		var path = new System.Windows.Shapes.Path { Data = BA.Convert<Geometry>(@"M0,-8 L0,8 L16,8 M11,10 L16,8 L11,6"), VerticalAlignment = VerticalAlignment.Top };
		path.Stroke = Theme.TextColor.ToBrush();
		path.StrokeThickness = 1;
		path.Margin = Geo.Thk(4, 2, 4, 4);
		return path;
	}

	static System.Windows.Shapes.Path MakeDash()
	{
		var path = new System.Windows.Shapes.Path { Data = BA.Convert<Geometry>(@"M0,8 L16,8 M11,10 L16,8 L11,6"), VerticalAlignment = VerticalAlignment.Top };
		path.Stroke = Theme.TextColor.ToBrush();
		path.StrokeThickness = 1;
		path.Margin = Geo.Thk(2);
		return path;
	}

	static void SetSkin(int delta)
	{
		// the current editor gets it
		if (DocumentTab.It.SelectedDoc is not PartEditor pe)
			return;

		var skins = pe.PossibleSkins;
		int si = skins.IndexOf(pe.Skin);
		// An editor whose current skin isn't in its list is left unchanged.
		if (si == -1)
			return;
		// Adding Count keeps the index non-negative before the modulo. From index 0 with delta -1
		// and 4 skins, (0 - 1 + 4) % 4 = 3 selects the last skin. This wraps correctly only when
		// |delta| <= Count.
		si = (si + delta + skins.Count) % skins.Count; // add count to wrap cleanly
		pe.Skin = skins[si];
	}

	// Timer: if the thumbnail is outdated, update it.
	private DispatcherTimer mTimer = BA.MakeTimer(1, false);

	private BulkWorkflow mBWF;
	private List<Cell> mCells = new (); // all of them
	private List<Cell> mToUpdate = new (); // out-of-date items

	/// <summary>
	/// ctor
	/// </summary>
	public BulkWorkflowDlg(PartEditor exemplar, IEnumerable<PartEditor> others)
	{
		InitializeComponent();
		mPart0 = exemplar;
		mParts = others.ToList();
		MinHeight = MinWidth = 250;

		FontFamily = new System.Windows.Media.FontFamily(Theme.StdFont);
		FontStretch = FontStretches.Condensed;
		Background = FBrush.DlgBgrd;
		Owner = BA.MainWin;
		// The window position is stored under this key between sessions.
		this.RememberPos("BulkWorkflowDlg", true).Resizeable();

		// Close button
		mCloseBtn.Source = UI.GetUIIcon("cancel", 16);
		mCloseBtn.MouseDown += (s, e) => Close();

		// Title is just an item count
		var txt = UI.MakeTextBlock(276.XL(mParts.Count), Theme.EFont.Header);
		txt.TextAlignment = TextAlignment.Center;
		mCaptionHolder.Child = txt;

		// Go button
		mGoText.Text = 741.XL();
		mGo.MouseDown += (s, e) => DoProcessAll();

		// [Actions], applied to each part.
		mActions.Text = 744.XL();
		mActions.MouseDown  += (s, e) => DoActions();

		// make cells
		foreach (var pe in mParts)
		{
			var cell = new Cell(pe);
			mImages.Children.Add(cell.Elem);
			mCells.Add(cell);
		}

		// mark every cell as in need of a new image
		mToUpdate.AddRange(mCells);
		mTimer.Tick += OnTimerTick;
		mTimer.Start();
		Unloaded += OnUnloaded;

		// list of operations
		UpdateOpsToDo();
	}

	// The [Actions] button
	void DoActions()
	{
		// parallel lists of actions and their menu texts
		var gidx = new List<EGTag>();
		var items = new List<string>();

		// count outcomes
		int num_errors = mCells.Count(a => a.Part.QStatus == EQStatus.Error);
		int num_dones = mCells.Count(a => a.Part.QStatus == EQStatus.Done || a.Part.QStatus == EQStatus.Warning);
		// Counting calls DoUnfold on every pending part, so opening this menu runs the unfold.
		int num_unfoldable = mCells.Count(
			a => a.Part.QStatus == EQStatus.Pending && a.Part.DoUnfold(EDoFlags.None) == EResult.OK);

		// Only applicable lines will appear; error & done go first.
		if (num_errors > 0)
		{
			gidx.Add(EGTag.Bulk_RmvErrors);
			items.Add(EGTag.Bulk_RmvErrors.XL() + $" ({num_errors})");
		}

		if (num_dones > 0)
		{
			gidx.Add(EGTag.Bulk_RmvFinished);
			items.Add(EGTag.Bulk_RmvFinished.XL() + $" ({num_dones})");
		}

		if (num_unfoldable > 0)
		{
			gidx.Add(EGTag.Bulk_Laser2Moved);
			items.Add(EGTag.Bulk_Laser2Moved.XL() + $" ({num_unfoldable})");
		}

		// The export entry is always offered, even when the count is 0.
		int num_outputs = num_errors + num_unfoldable + num_dones;
		gidx.Add(EGTag.Bulk_FXZip);
		items.Add(EGTag.Bulk_FXZip.XL() + $" ({num_outputs})");

		if (UsedToolReporter.IsEnabled)
		{
			gidx.Add(EGTag.Bulk_UsedToolRpt);
			items.Add(EGTag.Bulk_UsedToolRpt.XL());
		}

		int result = UI.PickOne(items, -1, true);
		// A cancelled pick, or an index outside the list, does nothing.
		if (result < 0 || result >= gidx.Count)
			return;

		// Do indicated action
		switch (gidx[result])
		{
			case EGTag.Bulk_RmvErrors:  CloseErrorParts(); break;
			case EGTag.Bulk_RmvFinished: CloseFinishedParts(); break;
			case EGTag.Bulk_FXZip: SaveAllParts(); break;
			case EGTag.Bulk_Laser2Moved: SaveAndCloseLaserParts(); break;
			case EGTag.Bulk_UsedToolRpt:
				// The tool report covers the exemplar as well as the other parts.
				new UsedToolReporter().Run(new[] { mPart0 }.Concat(mParts).Select(a => a.Part), true, null);
				break;
		}
	}

	private void CloseErrorParts()
	{
		var remove = new List<PartEditor>();
		// Walking backwards lets RemoveAt drop a cell without shifting the indices still to be
		// visited.
		for (int i = mCells.Count - 1; i >= 0; --i)
		{
			var cell = mCells[i];

			// Parts with Error are closeable
			if (cell.Part.QStatus == EQStatus.Error)
			{
				remove.Add(cell.Editor);
				mImages.Children.Remove(cell.Elem);
				mCells.RemoveAt(i);
			}
		}
		MainWindow.It.CloseEditors(remove);
	}

	private void SaveAndCloseLaserParts()
	{
		var close = new List<PartEditor>();
		// Same backward walk as CloseErrorParts, so removals don't skip cells.
		for (int i = mCells.Count - 1; i >= 0; --i)
		{
			var cell = mCells[i];
			var part = cell.Part;

			// Is this part unfoldable, and 2-Laser?
			if (part.QStatus == EQStatus.Pending && part.BendTech == null &&
				cell.Part.FoldTech == null && part.DoUnfold(EDoFlags.None) == EResult.OK)
			{
				var bmid = BendMachine.Default.Id;
				var outDest = (string)null;
				var outFmt = Sheaf.EFlatFormat.None;

				// if the part editor has Bend Tech, grab its output settings
				if (mPart0.Part.BendTech != null)
				{
					var outset = mPart0.Part.BendTech.Settings.Outputs;
					outDest = outset.BendFlatDestination;
					outFmt = outset.BendFlatFormat;
					bmid = mPart0.Part.BendTech.BMachine.Id;
				}

				// else (or) we look to the Settings defaults, and then to DXF
				if (outDest.IsBlank())
					outDest = FX.Settings.Bend.Outputs.BendFlatDestination;
				if (outFmt == Sheaf.EFlatFormat.None)
					outFmt = FX.Settings.Bend.Outputs.BendFlatFormat;
				// DXF is the last fallback, so a format is always chosen.
				if (outFmt == Sheaf.EFlatFormat.None)
					outFmt = Sheaf.EFlatFormat.DXF;
				// With no destination from the exemplar or the settings, the whole pass stops
				// here, including for parts not yet visited.
				if (outDest.IsBlank())
				{
					FX.Out(EOut.Error, 992);
					return;
				}

				// Save the thing.
				ProgOutput.SaveFlat(part, outFmt, bmid, outDest, part.Info.RootFileName);

				mImages.Children.Remove(cell.Elem);
				close.Add(cell.Editor);
				mCells.RemoveAt(i);
			}
		}
		MainWindow.It.CloseEditors(close);

		if (mCells.Count == 0)
			Close();
	}

	private void CloseFinishedParts()
	{
		var close = new List<PartEditor>();
		// Same backward walk as CloseErrorParts, so removals don't skip cells.
		for (int i = mCells.Count - 1; i >= 0; --i)
		{
			var cell = mCells[i];

			// Parts with Done or Warning are closeable
			if (cell.Part.QStatus == EQStatus.Done || cell.Part.QStatus == EQStatus.Warning)
			{
				close.Add(cell.Editor);
				mImages.Children.Remove(cell.Elem);
				mCells.RemoveAt(i);
			}
		}
		MainWindow.It.CloseEditors(close);

		if (mCells.Count == 0)
			Close();
	}

	// Save each part to its own FX file in a chosen folder
	private void SaveAllParts()
	{
		// Select a folder
		var dlg = new System.Windows.Forms.FolderBrowserDialog();

		// The initial selection is based on part0, or on the ALib's recent file
		var src = mPart0.Part.Info.FileName;
		if (src.IsBlank())
			src = mPart0.Part.Info.SrcFilename;
		if (!src.IsBlank())
			dlg.SelectedPath = Path.GetDirectoryName(src);
		// A recent library file, when present, overrides the folder taken from the exemplar.
		if (ALib.RecentFile != null)
			dlg.SelectedPath = Path.GetDirectoryName(ALib.RecentFile);

		// If a folder name is given..
		if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK && !dlg.SelectedPath.IsBlank())
		{
			// .. save all parts in it
			try
			{
				using var _ = new Hourglass();
				// The exemplar is saved too, last, alongside the remaining cells.
				var all = mCells.Select(a => a.Editor).Concat(mPart0).ToList();

				foreach (var item in all)
				{
					var path = Path.Combine(dlg.SelectedPath, item.Part.Info.RootFileName);
					path += ".fx";
					item.Part.SaveFX(path);
				}
				FX.Out(EOut.Show, 1057, all.Count, dlg.SelectedPath);
			}
			catch (Exception ex)
			{
				FX.Out(EOut.Error, ex.Message);
			}
		}
	}

	private void DoProcessAll()
	{
		// Processing runs only once per dialog, and not while thumbnails are still queued for
		// their first refresh.
		if (mFinishedProcessing || mToUpdate.Count > 0)
			return;
		mFinishedProcessing = true;
		// Capturing the mouse and showing the wait cursor keep clicks away from the cells while
		// Apply runs synchronously.
		CaptureMouse();
		Cursor = Cursors.Wait;

		// Reset progress bar to full width, hide goo-button
		mProgressBar.Width = mProgressDock.ActualWidth;
		// Go and Actions share one grid cell, so hiding Go and raising Actions' opacity swaps the
		// two.
		mGo.Visibility = Visibility.Hidden;

		// Apply the workflow
		mBWF = new BulkWorkflow(mParts);
		mBWF.PWatch(OnPartsLeftChanged);
		var sw = System.Diagnostics.Stopwatch.StartNew();
		mBWF.Apply(mPart0.Part, mPart0.WFHistory);
		sw.Stop();
		FX.Out(EOut.Show, 277, mParts.Count, sw.Elapsed.TotalSeconds.ToString("F1"));
		mBWF.PUnwatch(OnPartsLeftChanged);

		// Swap out the progress bar for the [Actions] button
		mActions.Opacity = 1;
		Cursor = Cursors.Arrow;
		ReleaseMouseCapture();

		// Frantically update the images
		mToUpdate.AddRange(mCells);
		mTimer.Start();
	}

	protected override void OnKeyUp(KeyEventArgs e)
	{
		if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
			UI.AnimateProps(this, 0.2, null, OpacityProperty, 1.0);
	}

	protected override void OnKeyDown(KeyEventArgs e)
	{
		switch (e.Key)
		{
			case Key.Escape: Close(); break;
			case Key.F12: DoProcessAll(); break;
			case Key.LeftShift:
			case Key.RightShift:
				// Holding Shift dims the dialog to a quarter opacity, showing the parts behind it.
				// OnKeyUp restores full opacity.
				UI.AnimateProps(this, 0.2, null, OpacityProperty, 0.25);
				break;
		}
		// Every key is marked handled, so none reaches the owner window.
		e.Handled = true;
	}

	protected override void OnPreviewKeyDown(KeyEventArgs e)
	{
		switch (e.Key)
		{
			case Key.Left: SetSkin(-1); break; // previous skin
			case Key.Right: SetSkin(+1); break; // next skin
		}
	}

	protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
	{
		if (UI.CtrlPressed)
		{
			// Wheel up (positive Delta) steps to the previous skin, and wheel down to the next.
			SetSkin(-Math.Sign(e.Delta));
			e.Handled = true;
		}
	}

	void OnPartsLeftChanged(object sender, EProp _)
	{
		// prog bar shrinks as parts are processed
		mProgressBar.Width = mBWF.PartsLeft * mProgressDock.ActualWidth / mCells.Count;
	}

	// Timer for updating thumbnails. We want to update about 10 at this time interval.
	void OnTimerTick(object sender, EventArgs e)
	{
		// At most 10 thumbnails are built per tick, so the UI stays responsive. Once the queue is
		// empty the timer stops itself and is restarted by whoever refills the queue.
		for (int i = 0; i < 10; ++i)
		{
			if (mToUpdate.Count > 0)
			{
				// A random pick spreads refreshes over the whole grid instead of filling it in
				// order.
				int which = mRandom.Next(mToUpdate.Count);
				var cell = mToUpdate.Pop(which);
				// 3D thumbnails come from the workflow, so before processing, even 3D parts get a
				// 2D thumbnail.
				if (cell.Part.Model != null && mBWF != null) // if dealing with 3d..
				{
					cell.Set3DImage(mBWF.GetThumbnail(cell.Editor));
				} else
				{
					cell.Set2DImage();
				}
			} else
			{
				// idle
				mTimer.Stop();
			}
		}
	}

	void OnUnloaded(object sender, RoutedEventArgs e)
	{
		mTimer.Stop();
		// Unhooking the tick stops the timer from calling back into an unloaded dialog.
		mTimer.Tick -= OnTimerTick;
	}

	// list the operations workflow will do
	void UpdateOpsToDo()
	{
		var main = new StackPanel();
		var wf = mPart0.WFHistory;
		if (wf.HasFlag(EWFHistory.BendProcessStarted) || wf.HasFlag(EWFHistory.FoldingProcessStarted))
		{
			// bend/fold parent line
			var z = new StackPanel { Orientation = Orientation.Horizontal };
			z.Add(MakeLShape());

			// The material step is shown only if some target part has material "NONE".
			if (mParts.Any(a => a.Part.Info.MatlName.EqualsIC("NONE")))
			{
				z.Add(UI.MakeTextBlock(1191.XL(mPart0.Part.Info.MatlName))).Add(MakeDash());
			}

			// bend or fold?
			z.Add(UI.MakeTextBlock(wf.HasFlag(EWFHistory.BendProcessStarted) ? 278 : 279));
			if (wf.HasFlag(EWFHistory.BendUnfolded))
			{
				z.Add(MakeDash()).Add(UI.MakeTextBlock(742.XL()));
				if (wf.HasFlag(EWFHistory.BendOutput))
					z.Add(MakeDash()).Add(UI.MakeTextBlock(743.XL()));
			}

			// GAP? If so, what strategy?
			if (wf.HasFlag(EWFHistory.GapProcessStarted))
			{
				z.Add(MakeDash()).Add(UI.MakeTextBlock(280));
				if (wf.HasFlag(EWFHistory.GapOutput))
					z.Add(MakeDash()).Add(UI.MakeTextBlock(281));
			}
			main.Add(z);

			// joinery line
			if (wf.HasFlag(EWFHistory.JoineryProcessStarted))
			{
				// The left margin indents the joinery line under the bend/fold line.
				z = new StackPanel { Orientation = Orientation.Horizontal, Margin = Geo.Thk(82, 0, 0, 0) };
				z.Add(MakeLShape()).Add(UI.MakeTextBlock("Weld Auto-tool"));
				if (wf.HasFlag(EWFHistory.JoineryOutput))
					z.Add(MakeDash()).Add(UI.MakeTextBlock("Weld Outputs"));
				main.Add(z);
			}

			// how should J-outputs be handled?
			var flags = mPart0.Part.Flags;
			if (flags.HasFlag(Part.EFlags.JoineryEventOptA) || flags.HasFlag(Part.EFlags.JoineryEventOptB) ||
				flags.HasFlag(Part.EFlags.JoineryEventOptC))
			{
				var s = "(" + 342.XL() + ": ";
				// When several options are set, A wins over B, and B over C.
				if (flags.HasFlag(Part.EFlags.JoineryEventOptA))
					s += Sheaf.EGAPStrategy.Keep2D.XL();
				else if (flags.HasFlag(Part.EFlags.JoineryEventOptB))
					s += Sheaf.EGAPStrategy.Keep3D.XL();
				else if (flags.HasFlag(Part.EFlags.JoineryEventOptC))
					s += Sheaf.EGAPStrategy.NoAdjust.XL();
				main.Add(UI.MakeTextBlock(s + ")").SetMargin(24, 0, 0, 0));
			}
		}

		// laser/nesting
		if (wf.HasFlag(EWFHistory.FlatProcessStarted))
		{
			var z = new StackPanel { Orientation = Orientation.Horizontal };
			z.Add(MakeLShape()).Add(UI.MakeTextBlock("Cleanup Flat"));
			z.Add(MakeDash()).Add(UI.MakeTextBlock("Laser Auto-tool"));
			if (wf.HasFlag(EWFHistory.NestingProcessStarted))
			{
				z.Add(MakeDash()).Add(UI.MakeTextBlock("Do Quick-Nest"));
				if (wf.HasFlag(EWFHistory.NestOutput))
					z.Add(MakeDash()).Add(UI.MakeTextBlock("Nest Outputs"));
			}
			main.Add(z);
		}

		// set it
		mOpsToDo.Child = main;
	}
}
