/*
 * Two hand-run UI demos. RunTableDemo shows a modal window with a PXTable backed by 100 generated
 * users held in memory. TestRectNest opens two canvases and, once the first window has loaded,
 * loops feeding the same random rectangle sizes to two NRectPacker instances. Each placed
 * rectangle is drawn, along with each packer's outline points as a polyline. Clicking a rectangle
 * highlights it and, through its Tag, the matching rectangle in the other window.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Dradetor.Nesting;

namespace Dradetor {
	internal static class UITests {
		public static void RunTableDemo() {
			var win = new System.Windows.Window { Title = "Table Demo", SizeToContent = System.Windows.SizeToContent.WidthAndHeight };
			win.Content = new PXTable(new TableData()) { Width = 400, Height = 500 }.SetMargin(5);

			win.ShowDialog();
		}

		private class TableData : PXTableData {
			/// <summary>
			/// Age and Email are redeclared as settable properties seeded from the positional
			/// values, so they can be edited, while ID, Login and Gender keep their positional
			/// accessors; hashing uses ID alone.
			/// </summary>
			private record User(int ID, string Login, int Age, string Gender, string Email) {
				public int Age { get; set; } = Age;
				public string Email { get; set; } = Email;
				public override int GetHashCode() => ID.GetHashCode();
				public override string ToString() => Login;
			}
			/// <summary>
			/// Entries double as property names for PX.GetField and PX.SetField, so each must match
			/// a User property; mColWidths is indexed in parallel with it.
			/// </summary>
			private readonly string[] mColumns = { "ID", "Age", "Gender", "Email" };
			private readonly double[] mColWidths = { 30, 60, 60, 140 };
			private readonly List<User> mData;
			/// <summary>
			/// A single empty-string group means Rows is asked for "" and returns every user.
			/// </summary>
			private string[] mGroups = { "" };

			public TableData() {
				// i runs over 0..99, giving IDs 1..100; for ID 7 the login is "User7" and the
				// email starts with "user7".
				mData = Enumerable.Range(0, 100).Select((i, a) => {
					var id = i + 1;
					var login = $"User{id}";
					return new User(id, login, BA.Random(1, 100), BA.Random() % 2 == 0 ? "F" : "M", login.ToLower() + "@firm.com");
				}).ToList();
				CanPickRows = false;
				AutoResizeColumn = false;
			}

			/// <summary>Must return the number of columns in this table.</summary>
			public override int Cols => mColumns.Length;
			public override string ColName(int n) => mColumns[n];
			public override double ColWidth(int n) => mColWidths[n];

			public override IList Groups => mGroups;
			public override object GetData(object row, int col) => PX.GetField(row, mColumns[col]);
			public override (St, E) GetStatus(object row, int col) => (St.NA, E.None);
			/// <summary>
			/// ID (column 0) and Gender (column 2) are read-only, which leaves the columns backed
			/// by settable properties editable.
			/// </summary>
			public override bool IsReadOnly(object row, int col) => col == 0 || col == 2;

			/// <summary>The row members within a particular group. If groups are empty, group will be the empty string.</summary>
			public override IList Rows(object group) => mData;
			/// <summary>
			/// Returns false without touching the row when the column index is at or past the
			/// column count.
			/// </summary>
			public override bool SetData(object row, int col, object data) => col >= mColumns.Length ? false : PX.SetField(row, mColumns[col], data);
		}

		internal static void TestRectNest() {
			var win = new System.Windows.Window { SizeToContent = System.Windows.SizeToContent.WidthAndHeight };
			var canv = new System.Windows.Controls.Canvas { Width = 800, Height = 400, Background = FBrush.SheetBackground }.SetMargin(2);
			win.Content = canv;

			var win2 = new System.Windows.Window { SizeToContent = System.Windows.SizeToContent.WidthAndHeight };
			var canv2 = new System.Windows.Controls.Canvas() { Width = 800, Height = 400, Background = FBrush.SheetBackground }.SetMargin(2);
			win2.Content = canv2;
			var rects1 = new List<System.Windows.Controls.Border>();
			var rects2 = new List<System.Windows.Controls.Border>();

			// The packing loop runs from the Loaded handler, and PumpMessages on each pass keeps
			// both windows repainting.
			win.Loaded += (a, _) => PX.BgrdUIExec(() => {
				var R = new System.Random();

				var packer = NRectPacker.Create((int)canv.Width, (int)canv.Height);
				var fpacker = NRectPacker.CreateFastPacker((int)canv.Width, (int)canv.Height);
				var cnt = 0; var cnt2 = 0;
				int w = 20, h = 80;
				// step is the exclusive upper bound for random sizes, and ring counts how many
				// times that bound has shrunk.
				var step = 101; var ring = 2;
				var poly2 = new System.Windows.Shapes.Polyline {
					Stroke = System.Windows.Media.Brushes.Blue,
					StrokeThickness = 1,
					StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
					StrokeEndLineCap = System.Windows.Media.PenLineCap.Round
				};
				canv2.Children.Add(poly2);
				System.Windows.Controls.Panel.SetZIndex(poly2, 1);

				var poly = new System.Windows.Shapes.Polyline {
					Stroke = System.Windows.Media.Brushes.Blue,
					StrokeThickness = 1,
					StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
					StrokeEndLineCap = System.Windows.Media.PenLineCap.Round
				};
				canv.Children.Add(poly);
				System.Windows.Controls.Panel.SetZIndex(poly, 1);

				while (true) {
					w = R.Next(1, step); h = R.Next(1, step);
					var p = default(System.Windows.Point);
					var x = packer.TryPack(w, h, ref p);
					var p2 = default(System.Windows.Point);
					var x2 = fpacker.TryPack(w, h, ref p2);

					// Only when neither packer fits is the bound shrunk: step goes 50, 33, 25 as
					// ring climbs 2 to 5, and the next double failure ends the loop.
					if (!x && !x2) {
						if (ring < 5) {
							step = 101 / ring++;
							continue;
						}
						else break;
					}

					if (x) {
						++cnt;
						var rect = new System.Windows.Controls.Border { Width = w, Height = h, Background = FBrush.PartBackground, BorderBrush = FBrush.PartBorderBrush }.SetBorder(1);
						canv.Add(rect, p.X, p.Y);
						var txtb = UI.MakeTextBlock($"{w} x {h}");
						rect.ToolTip = $"{cnt}. {p.X}, {p.Y}  {w} x {h}";
						// If the one-line "w x h" label is wider than the rectangle, it is stacked
						// on three lines instead.
						if (txtb.Measure().Width > rect.Width) {
							txtb = UI.MakeTextBlock($"{w}\n x\n{h}");
						}
						rect.Child = txtb;
						// cnt2 has not been incremented yet, so it is the index this size will get
						// in rects2.
						if (x2) rect.Tag = cnt2;
						rects1.Add(rect);
						rect.MouseDown += RectBgrd_MouseDown;

						// The outline is rebuilt from the packer's current points after every
						// placement.
						poly.Points.Clear();
						packer.GetPts().ForEach(pt => poly.Points.Add(new(pt.X, pt.Y)));
					}
					if (x2) {
						++cnt2;
						var rect2 = new System.Windows.Controls.Border { Width = w, Height = h, Background = FBrush.PartBackground, BorderBrush = FBrush.PartBorderBrush }.SetBorder(1);
						canv2.Add(rect2, p2.X, p2.Y);
						var txtb = UI.MakeTextBlock($"{w} x {h}");
						rect2.ToolTip = $"{cnt2}.{p2.X}, {p2.Y}  {w} x {h}";
						if (txtb.Measure().Width > rect2.Width) {
							txtb = UI.MakeTextBlock($"{w}\n x\n{h}");
						}
						rect2.Child = txtb;
						// cnt was already incremented, so cnt - 1 is the index of the twin in
						// rects1.
						if (x) rect2.Tag = cnt - 1;
						rects2.Add(rect2);
						rect2.MouseDown += RectBgrd_MouseDown;

						poly2.Points.Clear();
						fpacker.GetPts().ForEach(pt => poly2.Points.Add(new(pt.X, pt.Y)));
					}

					System.Threading.Thread.Sleep(10);
					PX.PumpMessages();
					win.Title = $"Win ({packer.GetType()}): {cnt} rects packed.";
					win2.Title = $"Win2 ({fpacker.GetType()}): {cnt2} rects packed.";
				}
			});
			win2.Show();
			win.Show();
			// Closing either window shuts down the whole application.
			win.Closed += (a, _) => System.Windows.Application.Current.Shutdown();
			win2.Closed += (a, _) => System.Windows.Application.Current.Shutdown();

			void RectBgrd_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
				// All rectangles in both windows are reset before the clicked one and its twin are
				// highlighted.
				rects1.ForEach(x => { x.BorderBrush = FBrush.PartBorderBrush; x.Background = System.Windows.Media.Brushes.Transparent; });
				rects2.ForEach(x => { x.BorderBrush = FBrush.PartBorderBrush; x.Background = System.Windows.Media.Brushes.Transparent; });
				var rect = (System.Windows.Controls.Border)sender;
				rect.BorderBrush = FBrush.SelectionBrush;
				rect.Background = FBrush.SelectionBgrd;
				// The Tag indexes into the other window's list, so bros is whichever list does not
				// hold the sender.
				var bros = rects2; if (rects2.Contains(rect)) bros = rects1;
				if (rect.Tag != null) {
					bros[(int)rect.Tag].BorderBrush = FBrush.SelectionBrush;
					bros[(int)rect.Tag].Background = FBrush.SelectionBgrd;
				}
			}
		}
	}
}
