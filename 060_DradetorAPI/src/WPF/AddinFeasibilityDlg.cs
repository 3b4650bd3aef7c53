/*
 * Shows a feasibility report for a CAD part: the external PEngine.exe is run with -SaveFX to write
 * a .fx file beside the part, and PEngine.CheckPartFeasibility reads it back. The windowed path
 * starts this from the Loaded event and redraws the content panel from the OnPartUpdated callback
 * on each update. The windowless path (the second constructor, via Run2) does the same work at
 * once and leaves its result in the static PartFS and SPPair. In both paths, toolings are grouped
 * by machine technology into rows with a state icon whose click opens that tooling's output file.
 */
using Dradetor.Controls;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Color = System.Windows.Media.Color;
using ets = Dradetor.ETech;

namespace Dradetor.API.WPF
{
	using static XLator;
	using static UnitExtensions;
	using static PX;
	using static PathExtensions;
	using static StringExtensions;
	using static UI;
	using static UIExtensions;
	// The check reports on the core's part, machines and toolings.
	using Part = Dradetor.Part;
	using Machine = Dradetor.Machine;
	using Tooling = Dradetor.Tooling;

	public class AddinFeasibilityDlg : PXWindow
	{
		/// <summary>
		/// Feasibility flag and part name from the latest windowless check; the windowed dialog
		/// never writes it.
		/// </summary>
		public static (bool, string) PartFS = (false, "");
		/// <summary>
		/// Report panel built by the windowless constructor; each run replaces it.
		/// </summary>
		public static StackPanel SPPair = new ();

		/// <summary>
		/// Set by the Closed handler and returned, negated, from OnPartUpdated.
		/// </summary>
		private bool mStopped;
		private readonly CAD.CADPart mPart;

		/// <summary>
		/// Shows ✔, ✘ or an error text, with the full error text as tooltip.
		/// </summary>
		private readonly TextBlock PartFeasbileText;
		/// <summary>
		/// Filled from the check result only if the CAD part gave no material name.
		/// </summary>
		private readonly TextBlock MaterialText;
		private readonly StackPanel ContentPanel;


		/// <summary>
		/// Builds the visible dialog; the check itself waits for the Loaded event so the window can
		/// appear first.
		/// </summary>
		public AddinFeasibilityDlg(CAD.CADPart part)
		{
			Init(XLator.XL(Str.FeasibilityTitle), 0);
			mPart = part;

			StackPanel outerPanel = new();
			StackPanel sp = new();
			StackPanel spInfo = new StackPanel {MinWidth = 250, HorizontalAlignment = HLeft };

			spInfo.AddRow(XLator.XL(Str.Part), Path.GetFileName(part.FileName) ?? "");
			spInfo.AddRowEx(XLator.XL(Str.Material), part.MaterialName ?? "", out _, out MaterialText);
			spInfo.AddRow(XLator.XL(Str.ActiveConfig), part.ActiveConfiguration ?? "");
			// Starts as a red "-" until the first update arrives.
			spInfo.AddRowEx(XLator.XL(Str.FileStatus), "-", out _, out PartFeasbileText);
			PartFeasbileText.Foreground = Brushes.Red;

			ContentPanel = new StackPanel { MinWidth = 270, MinHeight = 150};

			sp.Add(spInfo).Add(ContentPanel);
			outerPanel.Add(sp);
			Panel.Children.Add(outerPanel);

			Loaded += OnDlgLoaded;
			Closed += (e, l) => { mStopped = true; };
		}


		/// <summary>
		/// Windowless variant: runs the check synchronously and stores the result in PartFS and
		/// SPPair instead of showing anything.
		/// </summary>
		public AddinFeasibilityDlg(CAD.CADPart part, bool isAssemblyParts = true)
		{
			mPart = part;
			FX.Init();
			// Same path with the extension changed to fx, e.g. part.sldprt becomes part.fx;
			// PEngine.exe is expected to write it there.
			string fxFile = mPart.FileName.ChangePathExtn("fx");
			BA.RunHiddenCommandLineApp(BA.GetLocalFile("PEngine.exe"), $"-SaveFX \"{mPart.FileName}\"", out int _);
			PartFeasibility pf = PEngine.CheckPartFeasibility(fxFile);
			PartFS = (pf.Feasible, pf.Part.Name ?? "");

			SPPair = MakeToolingPanel2(pf);
		}

		/// <summary>
		/// Queues the conversion on the dispatcher behind the load, keeping the hourglass up while
		/// PEngine.exe runs and the check reports back.
		/// </summary>
		private async void OnDlgLoaded(object sender, RoutedEventArgs e)
		{
			FX.Init();
			await Dispatcher.BeginInvoke( () =>
			{
				using (var hrg = Hourglass.Here)
				{
					AppendStatus(XLator.XL(S.CStat_Converting));

					string fxFile = mPart.FileName.ChangePathExtn("fx");

					BA.RunHiddenCommandLineApp(BA.GetLocalFile("PEngine.exe"), $"-SaveFX \"{mPart.FileName}\"", out int _);
					// Each progress report arrives in OnPartUpdated; its return value is handed
					// back to the check.
					PEngine.CheckPartFeasibility(fxFile, OnPartUpdated);
				}
			} );
		}


		/// <summary>
		/// Rebuilds the content panel from scratch, since Clear removes both earlier status lines
		/// and earlier tooling panels; returns false once the window has closed.
		/// </summary>
		private bool OnPartUpdated(PartFeasibility pf)
		{
			Part part = pf.Part;

			ContentPanel.Children.Clear();
			E ec = part.ErrorCode;
			string ets = XLator.XL(ec);
			PartFeasbileText.ToolTip = ets;
			// Feasible shows ✔; not feasible with no error code shows ✘; otherwise the translated
			// error text.
			PartFeasbileText.Text = $"{(part.Feasible ? "✔" : ec == E.None ? "✘" : ets)}";
			PartFeasbileText.Foreground = part.Feasible ? Brushes.Green : Brushes.Red;
			// RM, if present, replaces the material; otherwise thickness is appended when above
			// zero, e.g. "Steel" becomes "Steel, " plus ToSThk of the thickness.
			if (MaterialText.Text.IsBlank() && !part.Material.IsBlank())
			{
				string mStr = part.Material;
				if (!part.RM.IsBlank())
					mStr = part.RM;
				else if (part.Thickness > 0f)
					mStr += $", {part.Thickness.ToSThk()}";
				MaterialText.Text = mStr;
			}

			if (part.StateID.IsWorking())
			{
				// While the state still counts as working, the verdict reverts to "-" and the
				// state is listed as a status line.
				PartFeasbileText.Text = @"-";
				AppendStatus(XLator.XL(part.StateID));
			}
			else if (part.StateID.IsError())
			{
				PartFeasbileText.ToolTip = part.ErrorCode == E.None ? XLator.XL(part.StateID) : XLator.XL(part.ErrorCode);
			}

			ContentPanel.Add(MakeToolingPanel(pf));

			// Lets WPF repaint between updates, since this runs inside the dispatcher callback.
			PumpMessages();
			return !mStopped;
		}

		private void AppendStatus(string text)
		{
			// Ensures one trailing ellipsis, e.g. "Converting" becomes "Converting..." but
			// "Converting..." stays unchanged.
			if (!text.EndsWith("..."))
				text += "...";
			ContentPanel.Add(MakeTextBlock(text).SetMargin(2));
			PumpMessages();
		}


		/// <summary>
		/// Windowless form of MakeToolingPanel: always lists the part's name, material, size,
		/// weight and verdict, and adds the thumbnail if present.
		/// </summary>
		StackPanel MakeToolingPanel2(PartFeasibility pf)
		{
			StackPanel spInfo = new() { MinWidth = 250, MaxWidth = 400 };

			Part part = pf.Part;
			byte[] bytes = null!;

			spInfo.AddRow("Part name: ", part.Name);
			spInfo.AddRow("Material: ", part.Material + $", {part.Thickness.ToS(4)}");
			spInfo.AddRow("Part Size: ", part.Size3D.ToS(2));
			spInfo.AddRow("Part weight: ", part.Weight.ToS(2));
			spInfo.AddRowEx("Is Feasible: ", part.Feasible ? "✔" : "✘", out _, out TextBlock tb);
			tb.Foreground = part.Feasible ? Brushes.Green : Brushes.Red;

			if (!(bytes = pf.Thumbnail).IsBlank())
			{
				var bmp = LoadBitmapFromStream(new MemoryStream(bytes), false).ToImage();
				spInfo.Add(bmp);
			}

			var groups = part.Toolings.Select(x => (Machine: Machine.Get(x.MachineID), Tooling: x));

			// Every header widens to 300 if any tooling is not OK, else 250.
			int w = groups.Any(x => x.Tooling.Status != St.OK) ? 300 : 250;
			foreach (var g in groups.GroupBy(x => x.Machine.Tech))
			{
				StackPanel spGroup = new StackPanel();
				foreach (var pairToolMach in g)
				{
					Machine machine = pairToolMach.Machine;
					Tooling tooling = pairToolMach.Tooling;

					StackPanel spMatGrp = new StackPanel { Orientation = Orientation.Horizontal };
					Label lbMachine = new Label
					{
						Width = 110,
						Content = machine.Name,
						VerticalAlignment = VCenter,
						HorizontalContentAlignment = HorizontalAlignment.Right
					};
					string tip = XLator.XL(tooling.ErrorCode);
					Button btIcon = new Button
					{
						ToolTip = tip,
						Tag = tooling,
						HorizontalContentAlignment = HLeft,
						Content = GetIcon(g.Key, tooling.Status), 
						Width = 18, 
						Height = 18,
						VerticalAlignment = VerticalAlignment.Center,
					};

					// Captures this tooling, so each button opens its own output file.
					btIcon.Click += (s, e) => Open_Click(pf.GetOutput(tooling));

					TextBlock icon = new TextBlock
					{
						MinWidth = 50,
						MaxWidth = 200,
						Text = tip,
						ToolTip = tip,
						TextWrapping = TextWrapping.Wrap,
						TextTrimming = TextTrimming.None,
					}.Set(HLeft).Set(VCenter).SetMargin(5, 2);

					if (tooling.Status == St.OK)
					{
						icon.Text = @"✔";
						icon.Foreground = Brushes.Green;
					}
					else
						icon.Foreground = Brushes.Red;

					spMatGrp.Add(lbMachine).Add(btIcon).Add(icon);

					spGroup.Add(spMatGrp);
				}

				spInfo.AddRowHeader(XLator.XL(g.Key), out var txtPair1);
				spInfo.Add(spGroup);
				txtPair1.Width = w;
			}

			return spInfo;
		}


		StackPanel MakeToolingPanel(PartFeasibility pf)
		{
			StackPanel spInfo = new() { MinWidth = 250, MaxWidth = 400 };

			Part part = pf.Part;
			byte[] bytes = null!;

			// With no toolings but a thumbnail, the panel holds only the picture.
			if (part.Toolings.IsBlank() && !(bytes = pf.Thumbnail).IsBlank())
			{
				var bmp = LoadBitmapFromStream(new MemoryStream(bytes), false).ToImage();
				spInfo.Add(bmp);

				return spInfo;
			}

			var groups = part.Toolings.Select(x => (Machine: Machine.Get(x.MachineID), Tooling: x));

			int w = groups.Any(x => x.Tooling.Status != St.OK) ? 300 : 250;
			foreach (var g in groups.GroupBy(x => x.Machine.Tech))
			{
				StackPanel spGroup = new StackPanel();
				foreach (var pairToolMach in g)
				{
					Machine machine = pairToolMach.Machine;
					Tooling tooling = pairToolMach.Tooling;

					StackPanel spMatGrp = new StackPanel { Orientation = Orientation.Horizontal };
					Label lbMachine = new Label
					{
						Width = 110,
						Content = machine.Name,
						VerticalAlignment = VCenter,
						HorizontalContentAlignment = HorizontalAlignment.Right
					};
					string tip = XLator.XL(tooling.ErrorCode);
					Button btIcon = new Button
					{
						ToolTip = tip,
						Tag = tooling,
						HorizontalContentAlignment = HLeft,
						Content = GetIcon(g.Key, tooling.Status),
						Width = 18,
						Height = 18,
						VerticalAlignment = VerticalAlignment.Center,
					};

					btIcon.Click += (s, e) => Open_Click(pf.GetOutput(tooling));

					TextBlock icon = new TextBlock
					{
						MinWidth = 50,
						MaxWidth = 200,
						Text = tip,
						ToolTip = tip,
						TextWrapping = TextWrapping.Wrap,
						TextTrimming = TextTrimming.None,
					}.Set(HLeft).Set(VCenter).SetMargin(5, 2);

					if (tooling.Status == St.OK)
					{
						icon.Text = @"✔";
						icon.Foreground = Brushes.Green;
					}
					else
						icon.Foreground = Brushes.Red;

					spMatGrp.Add(lbMachine).Add(btIcon).Add(icon);

					spGroup.Add(spMatGrp);
				}

				spInfo.AddRowHeader(XLator.XL(g.Key), out var txtPair1);
				spInfo.Add(spGroup);
				txtPair1.Width = w;
			}

			return spInfo;
		}

		/// <summary>
		/// Shared cache of loaded icons keyed by file id, so each image file is read once per
		/// process.
		/// </summary>
		private static Dictionary<string, BitmapSource> sIcons = new ();
		/// <summary>
		/// Indexed by the numeric value of St, so only status values 0 to 3 are valid.
		/// </summary>
		private static readonly string[] sStates = new string[] {"missing", "good", "error", "warning"};
		private static readonly Dictionary<ets, string> sIconID = new ()
		{
			[ets.Waterjet] = "laser",
			[ets.Punch] = "punch",
			[ets.Laser] = "laser",
			[ets.Plasma] = "laser",
			[ets.Fold] = "fold", 
			[ets.Bend] = "bend",
		};

		static Image GetIcon(ets tech, St status)
		{
			// Technologies missing from sIconID fall back to the laser icons.
			if (!sIconID.TryGetValue(tech, out var id))
				id = "laser";

			int i = (int)status;
			// For example, a Fold machine with status index 2 gives "folderror", loaded from
			// icons/state/folderror.png.
			id += sStates[i];

			if (!sIcons.TryGetValue(id, out var icon))
			{
				icon = GetDradetorImage($"icons/state/{id}.png");
				sIcons[id] = icon;
			}

			// Returns a new Image each call over the cached bitmap, since one WPF element cannot
			// sit in two panels.
			return icon.ToImage();
		}

		static internal void Open_Click(string file)
		{
			// Paths that are not existing files are ignored.
			if (!file.IsFile()) return;
			// .pdg files open in MCAMExe, all others in FX.EXEPath; the path is quoted so spaces
			// survive.
			if (!file.EndsWithIC(".pdg"))
				System.Diagnostics.Process.Start(FX.EXEPath, $"\"{file}\"");
			else
				System.Diagnostics.Process.Start(MCAMExe, $"\"{file}\"");
		}

		public static void Run(CAD.CADPart part)
		{
			RunDialog(new AddinFeasibilityDlg(part));
		}

		public static void Run2(CAD.CADPart part)
		{
			// The dialog is never shown; callers read PartFS and SPPair afterwards.
			new AddinFeasibilityDlg(part, true);
		}
	}
}
