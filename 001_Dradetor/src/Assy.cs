/*
 * Models an assembly document with a title, comments, an in-memory item list and a bill of
 * materials kept as BOMItem rows. Each BOMItem points to its owning Assy through ParentID and to a
 * Document through ItemID, with its own quantity and revision. The assembly allows renaming and
 * copying without further checks, and asks the database for the layouts tied to its ID.
 */
using System.Collections.Generic;
using Dradetor.Internal;

namespace Dradetor
{
  [Table(P.Assy)]
  public class Assy : Document
  {
    [Column(ECol.Name, MaxLen = 64)]
    public string Title { get => mTitle; set => mTitle = value; }
    string mTitle = "";

    [Column(MaxLen = 256), Nom(Str.Comments)]
    public string Comments { get => mComments; set => mComments = value; }
    string mComments = "";

    [Skip]
    public List<AssyItem> Items = new List<AssyItem>();

    [Column]
    public List<BOMItem> BOM { get => mBOM; set => mBOM = value; }
    List<BOMItem> mBOM = new List<BOMItem>();

    /// <summary>
    /// Rename and Copy always succeed here, whatever the base class would decide; every other
    /// transition is left to Document's rule.
    /// </summary>
    public override bool CanApplyTransition(TArgs args)
    {
      T tid = args.TId;
      if (tid == T.Rename || tid == T.Copy)
        return true;
      return base.CanApplyTransition(args);
    }

    public override string ToString() => base.ToString();

    /// <summary>
    /// The getter runs the LayoutsInAssy query with this assembly's ID on every access, so results
    /// reflect the database at the time of reading.
    /// </summary>
    public IEnumerable<Id> Lyts => DB.QueryCol<Id>(Queries.Get(EQ.LayoutsInAssy), ID);
  }

  /// <summary>
  /// Same item, quantity and revision data as BOMItem, but without an ID, parent link, row version
  /// or UID.
  /// </summary>
  public class AssyItem
  {
    public Id ItemID;
    public int Qty;
    public short Revision = 1;
  }

  [Table(P.BOMItem)]
  public class BOMItem : Bag, ISyncable, IEntity
  {
    private Id mID;
    [Column(ECol.ID)] public Id ID { get => mID; set => mID = value; }
    /// <summary>
    /// Ties each BOM row to the Assy that owns it.
    /// </summary>
    [Column(ECol.FK, Link = typeof(Assy), LinkType = ERelation.OneMany | ERelation.Owner)] public Id ParentID;

    [Column(ECol.FK, Link = typeof(Document), LinkType = ERelation.OneMany)] public Id ItemID;

    P mItemType;
    [Profile]
    public P ProfileID { get => mItemType; set => mItemType = value; }
    public int Qty;
    public short Revision = 1;

    [Column(ECol.RowVersion)] public ulong RV { get => mRV; set => mRV = value; }
    ulong mRV;

    [Column(ECol.UID | ECol.SetOnCreate)] public System.Guid UID { get => mUID; set => mUID = value; }
    System.Guid mUID;
  }
}
