/*
 * Lets the user enter a heat number for each layout in an editable table, grouped by RM.
 * LayoutData supplies columns, groups and rows to a PXTable. When a heat number is edited, SetData
 * looks for a compatible sheet with that heat number. If one is found, it writes the heat number
 * and sheet ID to the layout and raises LayoutUpdated. The dialog collects the IDs of successfully
 * updated layouts into UpdatedLayoutIDs, and for failed edits it shows a warning label that clears
 * after five seconds.
 */
using System.Windows;
using System.Windows.Controls;
using static Dradetor.Theme;
using System.Collections;
using Dradetor.Controls;

namespace Dradetor;

internal class SendLayoutDlg : PXWindow {
	/// <summary>
	/// Holds the shared window setup; the public constructor chains to it.
	/// </summary>
	SendLayoutDlg() {
		EFlag flags = EFlag.DoNotSaveSettings | EFlag.CreateTitle | EFlag.CloseButton | EFlag.DialogMode | EFlag.FixedToContent;
		Init(XLator.XL(T.SendProductionMessage).TrimEnd('.'), flags);
		MaxHeight = PX.ScreenHeight - 30;
	}

	/// <summary>
	/// Set on Closed so the delayed label reset does not touch a closed window.
	/// </summary>
	bool mClosed;
	List<Id> mLayoutIDs = [];
	public SendLayoutDlg(IEnumerable<Layout> lyts) : this() {
		var note = new StackPanel { Margin = new(0, -10, 0, 10) }; // Note
		note.Children.Add(new Label { Content = XLator.XL(Str.IsAboutToBeBanished, XLator.XL(Str.HeatNumber)) });
		Panel.Add(note, Dock.Top);
		
		LayoutData ldata = new(lyts);

		var lbl = new Label { Content = "" };
		// An ID is recorded at most once, and only for a valid heat number. Every event schedules
		// its own reset of the label after five seconds.
		ldata.LayoutUpdated += (lytid,heatValid) => {
			if (heatValid && !mLayoutIDs.Contains(lytid))
				mLayoutIDs.Add(lytid);
			lbl.Content = heatValid ? "" : XLator.XL(Str.Warning);
			PX.After(5000, () => {
				if (mClosed) return;
				lbl.Content = "";
			});
		};
		lbl.Foreground = FBrush.ErrorText;
		Panel.Add(lbl, Dock.Bottom);
		// Both are docked at the bottom, so the label, which is added first, sits below the table.
		Panel.Add(new PXTable(ldata), Dock.Bottom);

		Closed += (_,_) => mClosed = true;
	}
	public IEnumerable<Id> UpdatedLayoutIDs => mLayoutIDs;
	/// <summary>
	/// Data to show in the dialog
	/// </summary>
	class LayoutData : PXTableData {
		
		List<Str> mColumns = [Str.HeatNumber, Str.Quantity, Str.Size, Str.Machine];
		List<Str> mEditables = [Str.HeatNumber];
		List<GroupKey>? mGroups;
		Dictionary<string, IList>? mByRM;
		readonly IEnumerable<Layout> mLayouts;
		/// <summary>
		/// Always true here, so layouts group by RM, and a null RM falls into the "" group.
		/// </summary>
		readonly bool CanGroup;

		public LayoutData(IEnumerable<Layout> lyts) {
			mLayouts = lyts;
			CanGroup = true;
			Init();
		}
		
		/// <summary>
		/// Rebuilds the RM grouping and keeps IsPicked for keys that were picked before. On the
		/// first call mGroups is null, so no group starts picked.
		/// </summary>
		void Init() {
			var groups = mGroups;

			mByRM = mLayouts.GroupBy(x => CanGroup ? x.RM ?? "" : "").ToDict(x => x.Key, x => (IList)x.ToArray()); 
			mGroups = mByRM.Keys.Select(x => new GroupKey(x) { IsPicked = groups?.Any(y => y.IsPicked && y.Key == x) == true }).ToList();
		}

		public override IList? Groups => mGroups;
		public override int Cols => mColumns.Count;

		public override string ColName(int n) => XLator.XL(mColumns[n]);
		public override double ColWidth(int n) {
			if (mColumns[n] == Str.HeatNumber) return 160;
			return 100;
		}
		public override bool IsReadOnly(object row, int col) => !mEditables.Contains(mColumns[col]);
		public override ESemantics GetSemantics(object row, int col) => mColumns[col] == Str.HeatNumber ? ESemantics.String : ESemantics.Unassigned;
		public override object GetData(object row, int col) {
			var lyt = (Layout)row;

			return mColumns[col] switch {
				Str.PartName => lyt.Name.GetNameWOExtn(),
				Str.Quantity => lyt.Copies,
				Str.HeatNumber => lyt.HeatNumber ?? "",
				Str.Size => lyt.RM + " " + UnitExtensions.ToUnitS(new Size2(lyt.Width, lyt.Height)),
				Str.Machine => Machine.All.Where(x => x.ID == lyt.MachineID).FirstOrDefault()?.Name,
				_ => string.Empty,
			};
		}
		/// <summary>
		/// Every cell reports the same status.
		/// </summary>
		public override (St,E) GetStatus(object row, int col) {
			return (St.GotFocus, E.OK);
		}
		/// <summary>
		/// Returns the layouts of the group's RM key, or null when the key is unknown.
		/// </summary>
		public override IList? Rows(object group) {
			if (mByRM is null) 
				return (IList)mLayouts;

			var g = group as GroupKey;
			mByRM.TryGetValue(g.Key, out var value);
			return value;
		}
		/// <summary>
		/// Only the heat number column is handled. With UpdateSheetInventory on, a null value is
		/// rejected and reported as invalid. If no compatible sheet has the heat, the layout is
		/// left unchanged and no event fires, yet the call still returns true.
		/// </summary>
		public override bool SetData(object row, int col, object data) {
			var lyt = (Layout)row;

			if (mColumns[col] == Str.HeatNumber) {
				if (PX.Settings.Job.UpdateSheetInventory && data.IsNull()) {
					LayoutUpdated?.Invoke(lyt.ID,false);
					return false;
				}
				var heat = data.ToString();
				// check if heat number compatible with layout
				Sheet? sheet = EntityUtils.GetCompatibleSheets(lyt, x => x.HeatNumber == heat).FirstOrDefault();
				if (sheet is not null) {
					lyt.HeatNumber = heat;
					lyt.SheetID = sheet.ID;
					LayoutUpdated?.Invoke(lyt.ID,true);
				}
			}

			return true;
		}
		public event Action<Id,bool> LayoutUpdated;
	}
}
