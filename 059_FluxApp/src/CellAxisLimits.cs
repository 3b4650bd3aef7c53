/*
 * Dialog that edits a bend machine's robot cell geometry: rail Y position, floor and axis-A
 * heights, limits for seven robot axes, the track span and the regrip swivel side. The constructor
 * loads these values from the machine's settings and extras, and LoadValues pushes them into the
 * text boxes. OnTextChanged validates each edit back into the fields and tracks invalid boxes to
 * gate the Save button. OnSave writes the fields to the machine's options.ini and unloads
 * machines, and closing after a save reloads this machine. OnImport replaces the fields from a
 * cell configuration file.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Flux.API;
using Flux.UI;
namespace Flux.App;
using EBendCell = Flux.Sheaf.EBendCell;
/// <summary>
/// Interaction logic for CellAxisLimits.xaml
/// </summary>
public partial class CellAxisLimits : Window {
	public CellAxisLimits(BendMachine bmc) {
		InitializeComponent();
		mID = bmc.Id;
		this.InitWindow(FXWindow.EFlag.Dialog | FXWindow.EFlag.Caption);
		mRobot = bmc.ECell;
		RegripSide.ItemsSource = (string[]) [MiscExtensions.XL(292), MiscExtensions.XL(293)];
		BendCellSettings bcs = bmc.Settings.Cell;
		mRailY = bcs.RobotPosY;
		// RobotPosZ holds floor height plus axis-A height. The floor is split out here and OnSave
		// adds the two back, so RobotPosZ -900 with AxisAPosZ 300 gives a floor of -1200.
		mFloorZ         = bcs.RobotPosZ - (mAxisAPosZ = bcs.AxisAPosZ);
		for (int i = 1; i <= 7; i++)
			mLimit[i] = GetAxisLimits(bmc, i);
		mTrack = bcs.TrackDisplaySpan.Translated(bmc.NCXCenter);
		RegripSide.SelectedIndex = mRegripSide = (int) bcs.RegripSwivelSide;
		RegripSide.SelectionChanged += OnRegripSideChanged;

		this.TranslateCtrls("lblRailY|4467|lblFloorZ|4881|lblAxisAPosZ|4882|lblSwivel|4469|lblAxisX|4508");
		this.TranslateCtrls("lblAxisA|7513|lblAxisB|7514|lblAxisC|7515|lblAxisD|7516");
		this.TranslateCtrls("lblLRegrip|4471|lblRRegrip|4472|Save|4473|Import|4474");
		this.TranslateCtrls("lblConfig|4475|lblLimit|4583|lblTrack|4584|lblTrackYMin|4585");
		this.TranslateCtrls("lblTrackXMin|4586|lblTrackLength|4587");
		cCaption.Text = MiscExtensions.XL(4256) + " (" + bmc.Name + ")";
		RailY.ToolTip   = MiscExtensions.XL(4506);

		LoadValues();
		var b = new BendTech() { BMachine = bmc };
		mCell = b.Cell;
		}
	public static void Run(BendMachine mc) => new CellAxisLimits(mc).ShowDialog();

	protected override void OnClosing(CancelEventArgs e) {
		// Save is enabled only by edits, so an enabled button marks unsaved changes. If the
		// confirmation inside OnSave is declined, the window still closes without saving.
		if (Save.IsEnabled) // then changes have been made, but not saved!
			switch (MsgBox.Display(MsgBox.EStyle.YesNoCancel, MiscExtensions.XL(4476), MiscExtensions.XL(4477), this)) {
				// Yes saves the edits; No discards them and closes.
				case MsgBox.EResult.Yes: OnSave(null, null); break;
				case MsgBox.EResult.No: break;
				// Cancel keeps the window open.
				default: e.Cancel = true; break;
				}
		}
	protected override void OnClosed(EventArgs e) {
		// A reload is needed only after a save, because OnSave unloaded all machines.
		if (mSaved) {
			Machine.Reload(mID);
			FX.Out(EOut.Table, 10015);
			}
		}

	void LoadValues() {
		SetText(nameof(RailY), mRailY);
		// FloorZ is shown 100 above the stored value, and OnTextChanged subtracts the 100 again.
		SetText(nameof(FloorZ), mFloorZ+100);
		SetText(nameof(AxisAPosZ), mAxisAPosZ);
		for (int i=1; i <= 7; i++) {
			var lim = mLimit[i];
			SetText($"Axis{i}Min", lim.Min);
			SetText($"Axis{i}Max", lim.Max);
			}
		SetText(nameof(TrackXMin), mTrack.Min);
		SetText(nameof(TrackLength), mTrack.Length);
		}
	//__________________________________________________________________________________________________
	readonly string mID;
	/// <summary>
	/// Indexed by axis number; the constructor and LoadValues use slots 1 to 7.
	/// </summary>
	readonly DRange[] mLimit = new DRange[8];
	readonly BCellTech mCell;
	readonly EBendCell mRobot;
	DRange mTrack;
	double mRailY, mFloorZ, mAxisAPosZ;
	int mRegripSide;
	/// <summary>
	/// Holds the text boxes whose current text failed validation. Save stays disabled while any
	/// remain.
	/// </summary>
	readonly HashSet<TextBox> sInvalid = [];
	bool mSaved = false;
	//__________________________________________________________________________________________________
	void OnRegripSideChanged(object sender, SelectionChangedEventArgs e) {
		mRegripSide = RegripSide.SelectedIndex;
		// Changing the side counts as an edit, but Save stays off while any text box is invalid.
		Save.IsEnabled = sInvalid.Count == 0;
		}
	DRange GetAxisLimits(BendMachine mc, int n) {
		DRange GetD(string key) => new (mc.Extra.SafeGet(key, "0:0"));
		DRange r;
		// A stored min:max extra wins when its span exceeds 1. The 0:0 default has length 0, so it
		// falls through to the built-in limits.
		if ((r = GetD($"RobotAxis{n}")).Length > 1)
			return r;
		EBendCell rb = mRobot;
		switch (n) {
			case 1:  return new (mc.Settings.Cell.TrackMinX, mc.Settings.Cell.TrackMaxX);
			case 6:  return mc.RegripLimits[0];
			case 7:  return mc.RegripLimits[1];
			}
		if (rb == EBendCell.Robot120) {
			switch (n) {
				case 2:  return new (-65, 68); // A
				case 3:  return new (-158, 158); // B
				case 4:  return new (-150, 150); // C
				}
			} 
		else if (rb == EBendCell.Robot160) {
			switch (n) {
				case 2:  return new (-49, 62); // A
				case 3:  return new (-137, 137); // B
				case 4:  return new (-127, 127); // C
				}
			} 
		// Axis 5, and axes 2 to 4 on other robot types, get -360 to 360.
		return new (-360, 360);
		}
	void SetText(string name, double value) {
		var tb = (TextBox) this.GetField(name);
		// Handlers are detached while the text is set so loading neither validates nor enables
		// Save. Removing before adding also keeps repeated loads from subscribing twice.
		tb.GotFocus -= OnGotFocus;
		tb.TextChanged -= OnTextChanged;
		tb.Text = value.ToS(3);
		tb.GotFocus += OnGotFocus;
		tb.TextChanged += OnTextChanged;
		}
	static void OnGotFocus(object sender, RoutedEventArgs e)
		=> ((TextBox)sender).SelectAll();
	void OnTextChanged(object sender, TextChangedEventArgs e) {
		var tb = (TextBox) sender;
		if (double.TryParse(tb.Text, out double value)) {
			switch (tb.Name) {
				// Each fixed field has its own accepted range. A value outside it goes to the
				// error path and leaves the field unchanged.
				case nameof(RailY): if (!value.Between(-3000, -1000)) goto error;
					mRailY = value;
					break;
				case nameof(FloorZ): if (!value.Between(-2000, -500)) goto error;
					mFloorZ = value-100;
					break;
				case nameof(AxisAPosZ): if (!value.Between(     0,  700)) goto error;
					mAxisAPosZ = value;
					break;
				case nameof(TrackXMin):
					// Editing the start keeps the track length, and editing the length keeps the
					// start.
					mTrack = new (value, value+mTrack.Length);
					break;
				case nameof(TrackLength):
					mTrack = new (mTrack.Min, mTrack.Min+value);
					break;
				// Names such as Axis3Min carry the axis digit at index 4.
				default: var axis = tb.Name[4..5].ToInt();
					Debug.Assert(axis.Between(1, 7));
					var lim = mLimit[axis];
					if (tb.Name.EndsWithIC("Min")) {
						// A minimum must stay below the current maximum and a maximum above the
						// minimum, so Axis2Min 70 fails while Axis2Max is 68.
						if (value >= lim.Max) goto error;
						lim = new DRange(value, lim.Max);
						}
					else {
						if (value <= lim.Min) goto error;
						lim = new DRange(lim.Min, value);
						}
					mLimit[axis] = lim;
					break;
				}
			tb.Background = FBrush.CtrlBgrd;
			sInvalid.Remove(tb);
			Save.IsEnabled = sInvalid.Count == 0;
			return;
			}
		// Unparsable text also lands here.
		error: tb.Background = FBrush.CtrlErrBgrd;
		Save.IsEnabled = false;
		sInvalid.Add(tb);
		}
	void OnSave(object? sender, RoutedEventArgs? e) {
		if (MsgBox.Display(MsgBox.EStyle.YesNo, MiscExtensions.XL(4256), MiscExtensions.XL(4257)+"\n"+MiscExtensions.XL(64), GlobHost.It) == MsgBox.EResult.No)
			return;
		mCell.SaveConfig();
		var iniF = new IniFile($"{FX.DataDir}/Machine/{mID}/options.ini", "");

		iniF["Data"].Set("Version", 4);
		for (int n = 1; n <= 7; n++) {
			var r = mLimit[n];
			// Each axis is written as min:max, the format GetAxisLimits reads back.
			iniF.Set($"RobotAxis{n}", $"{r.Min}:{r.Max}");
			}
		iniF.Set("RobotPosY", mRailY.ToS(2))
			.Set("RobotPosZ", (mFloorZ+mAxisAPosZ).ToS(2));
		iniF.Set(nameof(AxisAPosZ), mAxisAPosZ.ToS(2));
		iniF.Set("RegripSwivelSide", mRegripSide);
		iniF.Set("TrackSpanX", mTrack);
		Save.IsEnabled = false;
		mSaved = true;
		// Pairs with Machine.Reload in OnClosed, which mSaved triggers once the dialog closes.
		Machine.UnloadAll();
		}
	void OnImport(object sender, RoutedEventArgs e) {
		if (!FX.GetOpenFilename(this, FileDialog.EPath.Cell, out string dir))
			return;
		try {
			using var rdr = new CellCfgReader(dir, mCell);
			mTrack = rdr.Track;
			mRailY = rdr.RailY;
			mFloorZ = rdr.FloorZ;
			mAxisAPosZ = rdr.AxisAPosZ;
			var limits = rdr.Limit;
			// Limits are copied from index 0 in the order the reader returns them. The regrip side
			// is not changed by an import.
			for (int i = 0; i < limits.Length; i++)
				mLimit[i] = limits[i];
			LoadValues();
			Save.IsEnabled = true; // changes were made
			}
		catch (InvalidDataException ide) {
			// An UnknownFormat message gets its own text, separate from other InvalidDataException
			// cases.
			if (ide.Message == "UnknownFormat")
				MsgBox.Display(MsgBox.EStyle.Error, MiscExtensions.XL(1195), MiscExtensions.XL(1196), null);
			else
				MsgBox.Display(MsgBox.EStyle.Error, MiscExtensions.XL(4475), MiscExtensions.XL(8542), null);
			}
		catch (BadCaseException bex) {
			// The message includes CellCfgReader.IniMaxVersion alongside the exception text.
			MsgBox.Display(MsgBox.EStyle.Error, MiscExtensions.XL(4475), MiscExtensions.XL(8573, bex.Message, CellCfgReader.IniMaxVersion.ToString()), null);
			}
		}
	}
