/*
 * Dialog for editing a LiftMaster's list of mounted suction cups through a nested table. The table
 * reads and writes LM.MountedCups directly, so every edit, add, delete or restore changes the
 * passed-in object at once. OK and Cancel only set DialogResult and close. Each button changes the
 * list, then calls Redraw with the row to select, which re-renders the table.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace Flux.App;

public partial class LiftMasterConfigureDlg : Window
{
  public LiftMaster LM { get; private set; }
  public CutMachine CMC { get; private set; }
  private SuctionCupTable mTable;

  public LiftMasterConfigureDlg(LiftMaster lm, CutMachine cmc)
  {
    InitializeComponent();
    LM = lm;
    CMC = cmc;
    this.SetWindowPositionFromTopLeft(96, 96);
    ALib.InitWindow(this, FXWindow.EFlag.SizeTo | FXWindow.EFlag.Top | FXWindow.EFlag.CancelButton);
    Translate();
    // Redraw(-1) renders all rows with nothing selected.
    tableHost.Child = mTable = new SuctionCupTable(lm);
    mTable.Redraw(-1);
  }

  private void addCupBtn_Click(object sender, RoutedEventArgs e)
  {
    // Without a selection the last cup is copied; the copy gets a valve number one above the
    // highest in use, e.g. valves 1, 2 and 5 give 6.
    int ia1 = LM.MountedCups.Count - 1;
    int ia2 = LM.MountedCups.Select(a => a.ValveNumber).Max();
    if (mTable.SelectedRows.Any()) ia1 = mTable.SelectedRows.First();
    var a = LM.MountedCups[ia1];
    LM.MountedCups.Add(new LiftMaster.MountedSuctCup(a.CupId, ia2 + 1, a.X, a.Y));
    // Selects the appended row and scrolls it into view.
    mTable.Redraw(LM.MountedCups.Count - 1);
    mTable.BringSelectionIntoView();
  }

  private void deleteCupBtn_Click(object sender, RoutedEventArgs e)
  {
    // At least one cup always remains; deleting is skipped when only one is left.
    if (mTable.SelectedRows.Any() && (LM.MountedCups.Count > 1)) {
      int ia = mTable.SelectedRows.First();
      LM.MountedCups.RemoveAt(ia);
      // Selects the row that moved into the deleted slot, or the new last row if the last was
      // removed, e.g. deleting row 2 of 3 selects row 1.
      ia = ia.Clamp(0, LM.MountedCups.Count - 1);
      mTable.Redraw(ia);
      mTable.BringSelectionIntoView();
    }
  }

  private void restoreDefault_Click(object sender, RoutedEventArgs e) { // query discard changes and revert to default. 8.5.7506
    if (MsgBox.Display(MsgBox.EStyle.Query | MsgBox.EStyle.Focus3, MiscExtensions.XL(6312), MiscExtensions.XL(6313), this) == MsgBox.EResult.Cancel)
      return;
    // Replaces the whole list with the one freshly loaded for this Id, dropping all edits made in
    // the dialog.
    LM.MountedCups = (Unloaders.Load(LM.Id) as LiftMaster).MountedCups;
    mTable.Redraw(-1);
  }

  private void okBtn_Click(object sender, RoutedEventArgs e)
  {
    DialogResult = true;
    Close();
  }

  private void cancelBtn_Click(object sender, RoutedEventArgs e)
  {
    DialogResult = false;
    Close();
  }
  private void Translate() {
    UI.TranslateCtrls(this, "LMDialog");
  }

  /// <summary>
  /// Maps columns 0 to 4 to valve number, cup description, X, Y and disabled flag; rows are the
  /// cups in list order.
  /// </summary>
  private class SuctionCupTable : FTable
  {
    public SuctionCupTable(LiftMaster lm)
    {
      LM = lm;
      VerticalAlignment = VerticalAlignment.Top;
    }

    public LiftMaster LM { get; private set; }

    protected override string[] ColName => new string[] { MiscExtensions.XL(6301), MiscExtensions.XL(6302), MiscExtensions.XL(6303), MiscExtensions.XL(6304), MiscExtensions.XL(6305) };
    protected override double[] ColWidth => new double[] {50, 200, 70, 70, 50 };

    protected override object Get(int row, int col)
    {
      var msc = LM.MountedCups[row];
      switch (col) {
        case 0: return msc.ValveNumber;
        case 1: return msc.Cup.Description;
        case 2: return msc.X.ToS(UI.UnitPrecision);
        case 3: return msc.Y.ToS(UI.UnitPrecision);
        default: return msc.Disabled;
      }
    }

    protected override bool OnStaticTextClick(int row, int col)
    {
      if (col == 1) { // open a pick one menu
        var msc = LM.MountedCups[row];
        var descs = LiftMaster.Cups.Select(a => a.Description).OrderBy(a => a).ToArray();
        // Preselects the current cup in the alphabetically sorted menu.
        var match = descs.IndexOf(msc.Cup.Description);
        // Menu columns grow with the list at one per 12 entries, never fewer than 1, e.g. 30
        // descriptions give 2.
        var ix = UI.PickOne(descs, match, true, (uint)Math.Max(descs.Length / 12, 1));
        if (ix >= 0) {
          // The cup id is taken from the leading digits of the chosen description.
          msc.CupId = int.Parse(Regex.Match(descs[ix], @"^\d+").Value);
          Render(row);
        }
        // True marks the click as handled, even when the menu was dismissed.
        return true;
      }
      return false;
    }

    protected override int Rows => LM.MountedCups.Count;

    /// <summary>
    /// Returns false to reject a value that fails to parse; column 1 changes only through the menu,
    /// so it also falls through to false.
    /// </summary>
    protected override bool Set(int row, int col, object value)
    {
      var msc = LM.MountedCups[row];
      switch (col) {
        case 0:
          if (int.TryParse(value.ToString(), out int a)) {
            msc.ValveNumber = (short)a;
            return true;
          } else return false;
        case 2:
          if (float.TryParse(value.ToString(), out float b)) {
            msc.X = b;
            return true;
          } else return false;
        case 3:
          if (float.TryParse(value.ToString(), out float c)) {
            msc.Y = c;
            return true;
          } else return false;
        case 4:
          msc.Disabled = (bool)value;
          return true;
      }
      return false;
    }

    public void Redraw(int rowToSelect = -1) { Render(rowToSelect); }
  }
}
