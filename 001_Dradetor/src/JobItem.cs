/*
 * Holds one order line of a job: PO number, part and revision, quantities, priority, due date and
 * customer, plus a workflow state and error code. SetState pushes a state change through the
 * database first and mirrors it into the object only when that call reports success. A rotation
 * value lives in the optional MiscFields dictionary under the "Rotate" key, read by GetRotation
 * and written by SetRotation. Settings and the sheaf dictionary hang off the same item.
 */
using System.Collections.Generic;
using Dradetor.Internal;

namespace Dradetor
{
  [Table(P.JobItem)]
  public class JobItem : Bag, IWorkItem, IEntity, ISyncable, ISheafSite
  {
    Id mID;
    [Column(ECol.ID)] public Id ID { get => mID; set => mID = value; }

    public P ProfileID => P.JobItem;

    [AuDefault(default(S))]
    S       mStateID;
    [Nom(Str.State)]
    public S StateID { get => mStateID; set => mStateID = value; }

    [AuDefault(default(E))]
    E       mErrorCode;
    [Nom(Str.ErrorDescription)]
    public E ErrorCode { get => mErrorCode; set => mErrorCode = value; }

    bool    mCheckedOut;
    [Nom(Str.CheckedOut), Column(ECol.Required), AuDefault(false)]
    public bool CheckedOut { get => mCheckedOut; internal set => mCheckedOut = value; }

    /// <summary>Set the state</summary>
    public bool SetState(S to, E error, S from = (S)(-1))
    {
      // A from of -1 means the current StateID. StateID and ErrorCode change only when
      // DB.SetStateFrom returns true, so a failed call leaves the object as it was. Example: with
      // StateID 2, SetState(5, e) calls SetStateFrom(ID, 2, 5, e, JobItem).
      if (from == (S)(-1)) from = StateID;
      if (!DB.SetStateFrom(ID, from, to, error, ProfileID))
        return false;

      ErrorCode = error;
      StateID = to;
      return true;
    }
    /// <summary>
    /// Uses SetState's default from, so the current StateID is passed as the old state.
    /// </summary>
    internal virtual void Reset(S s, E e) { SetState(s, e); }

    public bool CanApplyTransition(TArgs args) { return true; }
    public void SetFlag(EFlag flags, bool value)
    {
    }

    [Nom(Str.OrderNumber), Column(ECol.Required, MaxLen=64), AuDefault("")]
    public string PONumber { get => mPONumber; set => mPONumber = value; }
    public override string ToString() => mPONumber;

    [Column(ECol.FK, Link = typeof(Job), LinkType = ERelation.OneMany | ERelation.Owner)] public Id JobID;
    [Nom(Str.Priority), Priority, AuDefault(EPriority.Normal)] public EPriority Priority = EPriority.Normal;
    [Nom(Str.Quantity), Count] public int Qty;
    public int MaxQty;
    [Nom(Str.Completed), Count] public int QtyDone;
    [Nom(Str.DueDate), DueDate] public int DueDate;

    [Column(ECol.Skip, MaxLen = 256), Customer]
    public string Customer = "";

    [Column(ECol.FK, Link = typeof(Part), LinkType = ERelation.OneMany)]
    public Id PartID;
    public short PartRevision = 1;

    [Column(ECol.Name, MaxLen = 64)]
    public string PartName = "";

    [Skip] public int[] BendSetups;

    /// <summary>
    /// Looks up the first JobItems row with PO number s; the number counts as valid when no row is
    /// found (id 0) or the row found is this item.
    /// </summary>
    public bool IsPOValid(string s)
    {
      Id id = DB.Query<Id>("SELECT TOP 1 ID From JobItems WHERE PONumber={0}", s);
      return id == 0 || id == ID;
    }

    public List<E> _Errors;

    string    mPONumber;

    [Column(ECol.RowVersion)] public ulong RV { get => mRV; set => mRV = value; }
    ulong mRV;

    [Column(ECol.UID | ECol.SetOnCreate)] public System.Guid UID { get => mUID; set => mUID = value; }
    System.Guid    mUID;

    [Nom(Str.OrderID)]
    public int OrderID { get => mOrderID; set => mOrderID = value; }
    int mOrderID;

    /// <summary>
    /// Returns -1 when there is no MiscFields dictionary or no "Rotate" entry in it.
    /// </summary>
    internal int GetRotation()
    {
      if (MiscFields == null)
        return -1;
      if (!MiscFields.TryGet("Rotate", out int r))
        return -1;
      return r;
    }
    /// <summary>
    /// A value of zero or less removes "Rotate" from an existing dictionary; otherwise the
    /// dictionary is created if needed and the value stored.
    /// </summary>
    internal void SetRotation(int rotation)
    {
      var s = "Rotate";
      if (rotation <= 0 && MiscFields != null)
      {
        MiscFields.Remove(s);
        return;
      }
      (MiscFields ?? (MiscFields = new Dictionary<string, object>()))[s] = rotation;
    }

    [Column(ECol.Skip)]
    public Dictionary<string, object> MiscFields
    {
      get => mMiscFields;
      set => mMiscFields = value;
    }
    protected Dictionary<string,object> mMiscFields;

    public JobItemSettings Settings
    {
      // Created on first read with this item, then reused for later reads.
      get => mSettings ?? (mSettings = new JobItemSettings(this));
    }
    JobItemSettings mSettings;

    public string SHName => "JobItemSH";
    public Dictionary<SH, object> SHDict { get => mSHDict; set => mSHDict = value; }
    Dictionary<SH, object> mSHDict;

    public ISheafSite SHParent => null;
  }
}
