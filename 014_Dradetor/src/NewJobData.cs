/*
 * Adapts a list of part view models into an editable grid for building a job: it defines the
 * columns, reads and writes each cell, and reports an error status per cell. The constructor fixes
 * which columns exist and which are editable from the flags. Init then builds the visible rows,
 * filtered by search text, and groups them by raw material when grouping is on. Writes flow
 * SetData → DoSetData → SetDataAndCheckErrors, which both stores the value and updates the job
 * item's error list. GetStatus reruns that checker with null data so errors are recomputed from
 * current values before being mapped to OK, Warn or Error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Dradetor.Viewers;
using Dradetor.Controls;
using EJobReq = Dradetor.E;
using F = Dradetor.Str;

namespace Dradetor
{

[PStatic] public class NewJobData : PXTableData
{
  /// <summary>
  /// When false, Init puts every row into one group keyed by the empty string; it is read on each
  /// Init, so a change shows after the next Refresh.
  /// </summary>
  public bool CanGroup;
  public NewJobData(IList<PartVM> parts, ENewJob flag = 0, bool grouprows = false)
  {
    // Today in the same int form as DueDate, so SetDataAndCheckErrors can flag PastDue with a
    // plain due < mToday comparison.
    mToday = BConverters.DTToDue(DateTime.Today);
    // The int col index used by every cell method indexes this list, so its order is the display
    // order.
    mColumns = [F.Qty, F.Due, F.Priority, F.RM, F.Size, F.PONumber];
    mEditable = [F.Qty, F.Priority, F.Due]; // editable columns
    mActive   = [F.Qty];
    mPickColumns = [F.Size, F.Customer, F.PONumber, F.Rotate, F.Mark];

    mParts = parts;
    // ReadOnly also makes DoSetData reject every write and turns off row picking.
    mReadOnly = flag.HasFlag(ENewJob.ReadOnly);
    CanPickRows = !mReadOnly;
    CanGroup = grouprows;

    if (!mReadOnly)
    {
      mEditable.Add(F.Customer);
      mEditable.Add(F.PONumber);
      mEditable.Add(F.Rotate);
      mEditable.Add(F.Mark);
    }

    // ShowMeta makes RM editable and enables the row-level status that GetStatus returns for col
    // -1.
    if( flag.HasFlag(ENewJob.ShowMeta) )
    {
      mEditable.Add(F.RM);
      ShowErrorDesc = true;
    }
    Init();
  }
//---------------------------------------------------------------------------
  void Init()
  {
    // Rebuilt only when mVisible is null (construction or Refresh); the filter is a
    // case-insensitive match of SearchText in the part title.
    mVisible ??= mSearchText.IsBlank() ? (IReadOnlyList<PartVM>)mParts : mParts.Where( x => x.Title.ContainsIC(SearchText) ).ToList();
    // The old groups are kept so pick state survives regrouping: a new group is picked if a
    // previous group with the same key was picked.
    var groups = mGroups;
    // Parts with a null RM share the "" group, which is also the single group when CanGroup is
    // off; e.g. RMs "A", null, "A" give group "A" with 2 rows and "" with 1.
    mByRM    = mVisible.GroupBy(x => CanGroup ? x.Item.RM ?? "" : "").ToDict(x => x.Key, x => (IList)x.ToArray());

    mGroups  = mByRM.Keys.Select( x => new GroupKey(x) {IsPicked = groups?.Any( y => y.IsPicked && y.Key==x) ?? false} ).ToList();
  }
//---------------------------------------------------------------------------
  string mSearchText;
  public string SearchText
  {
    get {return mSearchText;}
    // Setting the text refilters and regroups at once.
    set {mSearchText = value; Refresh();}
  }

  public override void Refresh()
  {
    mVisible = null;
    Init();
    base.Refresh();
  }
//---------------------------------------------------------------------------
  public override IList Groups => mGroups;
  public override int Cols => mColumns.Count;
  public override double ColWidth(int n)
  {
    switch(mColumns[n])
    {
      case F.Qty: return 60;
      case F.RM:  return 130;
      case F.Priority: return 75;
      case F.Due: return 90;
      case F.Errors: return 240;
      default:    return 100;
    }
  }

  /// <summary>
  /// The Qty column is headed with the QtyNeeded label.
  /// </summary>
  public override string ColName(int n) => XLator.XL(mColumns[n]==F.Qty ? F.QtyNeeded : mColumns[n]);

  public override object GetTooltip(object row, ESemantics sem)
  {
    if (row is PartVM pvm)
      return new PartTile(pvm.Item);
    return base.GetTooltip(row, sem);
  }

  public override object GetData(object row, int col)
  {
    var vm = (PartVM)row;
    switch(mColumns[col])
    {
      // The job item's quantity wins; the view model's own Qty is the fallback when there is no
      // job item.
      case F.Qty:       return vm.JobItem?.Qty ?? vm.Qty;
      case F.RM:
        // A blank material shows empty; otherwise the RM name, else "Material, thickness", which
        // SetDataAndCheckErrors can parse back by splitting at the last comma.
        if (vm.Item.Material.IsBlank()) return "";
        if (!vm.Item.RM.IsBlank()) return vm.Item.RM;
        return $"{vm.Item.Material}, {vm.Item.Thickness.ToUnit((int)PX.Env.UIDecimals)}";
      case F.Size:      return vm.Item.Size2D.ToUnitS();
      case F.Priority:  return vm.JobItem?.Priority;
      case F.Due:       return vm.JobItem?.DueDate;
      // Null when there is no error list or it holds only None; otherwise the translated non-zero
      // codes joined as CSV.
      case F.Errors:    return (vm.JobItem?._Errors?.All( x => x==EJobReq.None ) ?? true) ? null :
                               vm.JobItem._Errors.Where( x => x != 0).Select( x => XLator.XL(x)).ToCSV(",", "\"") ;
      case F.Customer:  return !(vm.JobItem?.Customer).IsBlank() ? vm.JobItem.Customer : vm.Item.Customer;
      case F.PONumber:  return vm.JobItem?.PONumber;
      case F.Status:    if (vm.Job.IsNull()) return null;
        var stat = JobStatus.Get(vm.Job.ID, false, true, vm.JobItemID, vm.JobItem.Qty);
        return new PXWorkQ(PXWorkQ.EFlag.None){Width = 80, Height = 18, HorizontalAlignment = System.Windows.HorizontalAlignment.Center}
                        .SetMargin(0, 2)
                        .SetStatus(stat);
      // Reading this cell has side effects: a stored "Rotate" misc field is copied into
      // vm.Rotation, and when absent vm.Rotation is written into the job item instead.
      case F.Rotate:    object rotate;
                        if (!vm.JobItem.MiscFields.IsNull() && vm.JobItem.MiscFields.TryGetValue("Rotate", out rotate))
                        {
                          vm.Rotation = (ERotationConstraint)rotate;
                          return vm.Rotation;
                        }
                        vm.JobItem.SetRotation((int)vm.Rotation);
                        return vm.Rotation;
      // Shown as toggle text; GetScope offers Yes/No and SetDataAndCheckErrors treats only "Yes"
      // as true.
      case F.Mark:      return vm.JobItem?.Settings.ApplyTextMarking.ToS(ESemantics.Toggle);
    }
    return "";
  }

  public override ESemantics GetSemantics(object row, int col)
  {
    switch(mColumns[col])
    {
      case F.Qty:       return ESemantics.Integer;
      case F.Due :      return ESemantics.EditableDate | ESemantics.Highlight;
      case F.RM  :      return ESemantics.EditableAC | ESemantics.Highlight;
      case F.Errors:    return ESemantics.AnyString;
      case F.Customer:  return ESemantics.EditableAC | ESemantics.Highlighted;
      case F.PONumber:  return ESemantics.EditableText | ESemantics.Highlighted;
      case F.Status:    return ESemantics.Status;
      case F.Rotate:    return ESemantics.Pick;
      case F.Mark:      return ESemantics.Toggle;
    }
    return base.GetSemantics(row, col);
  }

  public override bool    IsReadOnly(object row, int col)
  {
    Str s = mColumns[col];
    // Rows that are not PartVM, such as group headers, are never editable.
    return !mEditable.Contains(s) || !(row is PartVM);
  }

  /// <summary>
  /// Static, so a default set in one table applies to later instances; keyed by column and set back
  /// to null once empty.
  /// </summary>
  [PStatic] static Dictionary<Str, object> sDefaults;

  public override IList GetScope(object row, int col)
  {
    var s = GetSemantics(row, col);

    // Mark gets a fixed Yes/No choice instead of the base scope.
    if (mColumns[col] == F.Mark) // checkbox?
      return new List<string> {"Yes", "No"};

    var l = base.GetScope(row, col);
    // Rotate gets a separator and one default action: ResetDefault when the stored default equals
    // the current value, otherwise SetAsDefault; the chosen tag comes back through SetData.
    if (mColumns[col] == F.Rotate)
    {
      l.Add("---");
      var d = GetData(row, col);
      if (sDefaults?.TryGetValue(F.Rotate, out var r) == true && d is not null && r is not null && r.Equals(d))
        l.Add(EGTag.ResetDefault);
      else
        l.Add(EGTag.SetAsDefault);
    }
    return l;
  }

  public override IList Rows(object group)
  {
    if (mByRM == null) return (IList)mVisible;
    var gk = group as GroupKey;

    // An unknown group key leaves rows null.
    mByRM.TryGetValue(gk.Key, out var rows);
    return rows;
  }

  public override bool SetData(object row, int col, object data)
  {
    // PropChanged fires with the column name only when the write was accepted.
    if (DoSetData(row, col, data))
    {
        InvokePropChanged(mColumns[col]);
        return true;
    }
    return false;
  }

  public event Action<Str> PropChanged;

  protected void InvokePropChanged(Str str) => PropChanged?.Invoke(str);

  public override bool    IsActive(int col) => col<mActive.Count && mActive.Contains(mActive[col]);

  bool DoSetData(object row, int col, object data)
  {
    if (mReadOnly) return false;

    var vm = row as PartVM;
    // Tags edit the static defaults rather than the cell; returning false means no PropChanged is
    // raised.
    if (data is EGTag etag)
    {
      var str = mColumns[col];
      if (etag == EGTag.ResetDefault) sDefaults.Remove(str);
      if (etag == EGTag.SetAsDefault) 
      {
        // SetAsDefault stores the cell's current value read through GetData, not the tag itself.
        if ((data = GetData(vm, col)).IsNull()) sDefaults?.Remove(str);
        else                                   (sDefaults ??= [])[str] = data;
      }
      if (sDefaults.Count == 0) sDefaults = null;
      return false;
    }
    return SetDataAndCheckErrors(vm, data, col);
  }

  public override (St, E) GetStatus(object row, int col)
  {
    var vm = row as PartVM;
    // Rerunning the checker with null data recomputes errors from the current values; it also
    // creates the error list and reapplies those values.
    SetDataAndCheckErrors(vm, null, col);

    var errors = vm.JobItem?._Errors;

    // The row-level status applies only with ShowErrorDesc: NoRMBlank is an Error unless the
    // CreateBlankPart setting is on, in which case it is a Warn.
    if (ShowErrorDesc && col == -1)
    {
      if (errors == null || !errors.Contains(EJobReq.NoRMBlank))
        return (St.OK, EJobReq.None);
      if (!(PX.Settings.Job?.CreateBlankPart ?? false))
        return (St.Error, EJobReq.NoRMBlank);

      return (St.Warn, EJobReq.NoRMBlank);
    }

    if (errors == null)
      return (St.OK, EJobReq.None);

    // Each column reports only its own codes, first match wins, so on RM a NoRM error hides
    // WrongRawMat.
    switch(mColumns[col])
    {
      case F.Qty:
        if (errors.Contains(EJobReq.ZeroQty))
          return (St.Error, EJobReq.ZeroQty);
        break;
      case F.Due:
        if (errors.Contains(EJobReq.PastDue))
          return (St.Error, EJobReq.PastDue);
        break;

      case F.RM:
        if (errors.Contains(EJobReq.NoRM))
          return (St.Error, EJobReq.NoRM);
        if (errors.Contains(EJobReq.WrongRawMat))
          return (St.Warn, EJobReq.WrongRawMat);
        break;

      case F.Errors:
        if (errors.Contains(EJobReq.NoRMBlank))
        {
          if (!(PX.Settings.Job?.CreateBlankPart ?? false))
            return (St.Error, EJobReq.NoRMBlank);

          return (St.Warn, EJobReq.NoRMBlank);
        }
        break;

      case F.PONumber:
        if (errors.Contains(EJobReq.BadPO))
          return (St.Warn, EJobReq.BadPO);
        break;
    }
    return (St.OK, EJobReq.None);
  }

  // used both for GetStatus and SetData (non-null data)
  bool SetDataAndCheckErrors(PartVM vm, object data, int col)
  {
    // An error list is created before any early return, so later UpdateError calls and the Errors
    // column always find one.
    if (vm.JobItem != null && vm.JobItem._Errors == null)
      vm.JobItem._Errors = new List<EJobReq>();

    if (col < 0) return false;

    switch(mColumns[col])
    {
      case F.Qty:
        // Null data revalidates the current quantity; zero or negative is rejected with the value
        // left unchanged, so a part at qty 0 returns false.
        var qty = PX.Convert<int>(data.IsNull() ? vm.Qty : data);
        if (qty <= 0) return false;
        vm.Qty = qty;
        vm.JobItem?.RemoveError(EJobReq.ZeroQty);
        return true;

      case F.Priority:
        if (vm.JobItem == null) return true;
        vm.JobItem.Priority = PX.Convert<EPriority>(
                              data.IsNull() ? vm.JobItem.Priority : data);
        return true;

      case F.Due:
        if (vm.JobItem == null) return true;
        var due = PX.Convert<int>(data.IsNull() ? vm.JobItem.DueDate : data);
        vm.JobItem.DueDate = due;
        // Example: with mToday at some value t, a due date of t-1 sets PastDue and t clears it.
        vm.JobItem.UpdateError(EJobReq.PastDue, due < mToday);
        return true;

      case F.RM:
        // The default text uses "," with no space; a zero thickness and no RM give an empty
        // string.
        string defrm = !vm.Item.RM.IsBlank() ? vm.Item.RM :
                        vm.Item.Thickness > 0 ? vm.Item.Material + "," + vm.Item.Thickness.ToString() : "";
        var rm = PX.Convert<string>(data.IsNull() ? defrm : data);
        if (!rm.IsBlank())
        { // change of rm from combo
          RawMaterial rmo = RawMaterial.Find(rm);
          // Tracing "Steel, 2.5": Find fails, the last comma splits off "Steel" and " 2.5", Trim
          // and ToFloat give 2.5, then that material's raw material of thickness 2.5 is picked;
          // material names may themselves contain commas.
          if (rmo == null && rm.Contains(','))
          {
            int i = rm.LastIndexOf(",");
            string matl  = rm.Substring(0, i);
            float  thick = rm.Substring(i+1,rm.Length-(i+1)).Trim().ToFloat();
            var xmat = Material.Find(matl);
            rmo = xmat?.RawMaterials.Where(x => x.Thickness == thick).FirstOrDefault();
          }
          // Item fields change only when a raw material resolved; unresolved text still returns
          // true.
          if (rmo is not null)
          {
            vm.Item.Material  = !rmo.Matl.IsNull() ? rmo.Matl.Name : vm.Item.Material;
            vm.Item.Thickness = rmo.Thickness;
            vm.Item.RM        = rmo.Name;
          }
        }
        if (vm.JobItem != null && !vm.JobItem._Errors.IsNull())
        {
          if (!rm.IsBlank())
            vm.JobItem.UpdateError(EJobReq.NoRM, false);
          var partdid = vm.Item.ID;
          // WrongRawMat compares against the RM of the stored copy of the part, so it applies only
          // to parts that have an ID.
          if (!partdid.IsNil())
          {
            var savedpart = DB.FetchOne<Part>(partdid);
            vm.JobItem.UpdateError(EJobReq.WrongRawMat, savedpart.RM != vm.Item.RM);
          }
        }
        return true;

      case F.Customer:
        if (vm.JobItem == null) return true;
        if (!data.IsNull())
        {
          var customer = (data?.ToString() ?? "");
          // The translated "None" entry stores an empty customer; null data returns false.
          if (customer == XLator.XL(F.None))
            customer = "";
          vm.JobItem.Customer = customer;
          return true;
        }
        return false;

      case F.PONumber:
        if (vm.JobItem == null) return true;
        if (!data.IsNull())
        {
          var po = (data?.ToString() ?? "");
          // Validity is checked on the new PO before it is stored.
          vm.JobItem.UpdateError(EJobReq.BadPO, !vm.JobItem.IsPOValid(po));
          vm.JobItem.PONumber = po;
        }
        return true;

      case F.Rotate:
        if (vm.JobItem == null) return true;
        if (!data.IsNull())
        {
          var rotation = PX.Convert<ERotationConstraint>(data);

          // An existing "Rotate" misc field is updated in place; otherwise SetRotation is used.
          // Null data falls through to return false.
          if (!vm.JobItem.MiscFields.IsNull())
          {
            object o;
            if (vm.JobItem.MiscFields.TryGetValue("Rotate", out o))
            {
              vm.JobItem.MiscFields["Rotate"] = (int)rotation;
              vm.Rotation = rotation;
              return true;
            }
          }
          vm.JobItem.SetRotation((int)rotation);
          vm.Rotation = rotation;
          return true;
        }
        break;

      case F.Mark:
        if (vm.JobItem == null) return true;
        if (!data.IsNull())
        {
          vm.JobItem.Settings.ApplyTextMarking = data.ToString()=="Yes";
        }
        return true;
    }
    return false;
  }
//---------------------------------------------------------------------------
  public void AddColumn(Str str)
  {
    // Adding an existing column is ignored, so columns never duplicate.
    if (mColumns.Contains(str)) return;
    mColumns.Add(str);
  }
  public void RemoveColumn(Str str) => mColumns.Remove(str);

  internal void ReplaceColumns(IEnumerable<Str> cols)
  {
    // Empty input leaves the current columns untouched.
    if (!cols.Any()) return;
    mColumns.Clear();
    mColumns.AddRange(cols);
  }

  /// <summary>
  /// Applies each stored default to every part, including those hidden by search; it goes through
  /// DoSetData, so no PropChanged fires and nothing changes in read-only mode.
  /// </summary>
  public void LoadDefaults()
  {
    if (sDefaults == null) return;
    for (int j = 0; j < mColumns.Count; j++)
    {
      if (sDefaults.TryGetValue(mColumns[j], out var s))
        foreach(var x in mParts)
          DoSetData(x, j, s);
    }
  }
//---------------------------------------------------------------------------
  public IEnumerable<Str> Columns     => mColumns;
  public IEnumerable<Str> PickColumns => mPickColumns;

  //---------------------------------------------------------------------------
  protected readonly List<Str>     mColumns, mEditable;
  protected readonly List<Str>     mActive, mPickColumns;
  readonly bool              mReadOnly;
  readonly int               mToday;
  /// <summary>
  /// Group key to that group's row array; rebuilt by Init and read by Rows.
  /// </summary>
  Dictionary<string, IList>  mByRM;
  List<GroupKey>             mGroups;
  readonly IList<PartVM>     mParts;
  IReadOnlyList<PartVM>      mVisible;
  public bool NestingPage;
  //---------------------------------------------------------------------------
}

class GroupKey
{
  public readonly string Key;

  /// <summary>
  /// A null rm maps to "" to match the key Init groups by.
  /// </summary>
  public GroupKey(string rm) => Key = rm ?? "";
  /// <summary>
  /// Init carries this flag over to the new group with the same key.
  /// </summary>
  public bool IsPicked {get; set;}

  public override int    GetHashCode()      => Key.GetHashCode();
  public override string ToString()         => Key;
}
}
