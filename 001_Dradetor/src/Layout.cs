/*
 * Describes one nested sheet layout: machine, material and sheet size, nesting statistics, placed
 * parts, remnants, clamps, margins and tool data. CanApplyTransition gates checkout, delete and
 * rename on the layout state, checkout flag and rename permission. GetJobs picks one of two stored
 * queries depending on StaticNest. LytPart rows link a layout to a part and job item and give each
 * placement a file name of the form "jobitem-part-revision", which Parse splits back into its
 * three numbers. RemnantData carries the bound and data of leftover sheet pieces.
 */
using System.Collections.Generic;
using Flux.API;
using Dradetor.Internal;

namespace Dradetor
{
  [Table(P.Layout)]
  public partial class Layout : Document
  {
    [Nom(Str.Machine), Machine] public int MachineID;
  [Nom(Str.RawMaterial)] public string RM;
    [Nom(Str.Thickness), Length] public float Thickness;
    [Nom(Str.Rolling), AuDefault(EGrain.None)] public EGrain Grain;
    [Nom(Str.Copies), Count] public int Copies;
    public short Algo;
    [Nom(Str.Width), Length] public float Width;
    [Nom(Str.Height), Length] public float Height;
    [Nom(Str.Packing), Percent] public float Packing;
    [Nom(Str.RectPacking), Percent] public float RectPacking;
    [Nom(Str.TotalParts), Count] public int TotalParts;
    [Nom(Str.RunTime), Duration] public int RunTime;
    [Nom(Str.PunchHits), Count] public int Hits;
    [Nom(Str.CutLength), Length] public float CutLength;
    [Nom(Str.PartsArea), Area] public float PartsArea;
    [Nom(Str.SlugsArea), Area] public float SlugsArea;
    [Nom(Str.SkeletonArea), Area] public float SkeletonArea;

    [Nom(Str.LayoutDirty),AuDefault(false)]
    public bool      Dirty;
    public List<LytPart> Parts = new List<LytPart>();
    [Skip]
    public List<RemnantData> Remnants = new List<RemnantData>();
    [Margin]
    [Column(ECol.Skip)] public Margin2 SheetMargin;
    [Clamps]
    [Column(ECol.Skip)] public float[] Clamps;
    [Nom(Str.Material)] public string Material = "";
    public int       PierceCount;

    [Margin]
    [Column(ECol.Skip)] public Bound2 NestBound;

    [Nom(Str.LTTPage)]
    public string LTTPage;
    public Id SheetID;
    [AuDefault(false)] public bool StaticNest;
    [Nom(Str.LegacyNest), AuDefault(false)]
    public bool LegacyNest;
    [Nom(Str.HasTwinline), AuDefault(false)]
    public bool HasTwinline;
    [Nom(Str.HeatNumber)]
    public string HeatNumber;
    [Nom(Str.RemnantCount)] public short RemnantCount;
    [Nom(Str.ProgNo)]
    [Column(ECol.Skip)] public int ProgNo;
    [Nom(Str.SubProgNum)]
    [Column(ECol.Skip)] public int SubProgNum;

    [Nom(Str.SheetKind)] public ESheetFlag SheetKind;
    [Column(ECol.Skip)] public byte[] SheetData;
    public UsedTool[] UsedTools;

    /// <summary>
    /// Stored as a byte.
    /// </summary>
    public enum ERemnantState : byte { None = 0, Exists = 1, Added = 2, Remainder = 3 }
    [Nom(Str.Remnant)]
    public ERemnantState RemnantState;


    [Nom(Str.PackageName),Column(MaxLen=64)]
    public string PkgName;

    public override bool CanApplyTransition(TArgs args)
    {
      switch(args.TId)
      {
        case T.Checkout:
        case T.Delete:
          // In CuttingSetup, checkout and delete pass only when the EProduct value in args matches
          // this one product; otherwise they are refused.
          if (StateID == LS.CuttingSetup)
          {
            if (args.Get<EProduct>() == EProduct.Ambrosia)
              return true;
            return false;
          }
          // InUse blocks checkout but still lets delete through to the final true.
          if (args.TId == T.Checkout && StateID == LS.InUse)
            return false;
          break;

        case T.Rename:
          // Rename needs the rename permission, an item that is not checked out and a state other
          // than CuttingSetup; any transition not listed returns true.
          if(!Vault.CheckPermissions(EPermit.Rename))
            return false;
          if(CheckedOut)
            return false;
          if (StateID == LS.CuttingSetup)
            return false;
          break;
      }

      return true;
    }

    /// <summary>Get the job items in this layout. For assembly layout, this will return all the jobs that are in the sub-layouts</summary>
    public IEnumerable<Id> GetJobs()
    {
      // StaticNest selects Assy_LytAssembly instead of JobsInLayout; either query gets this
      // layout's ID.
      return DB.QueryCol<Id>(Queries.Get(StaticNest ? EQ.Assy_LytAssembly : EQ.JobsInLayout), ID);
    }
  }

  public class RemnantData
  {
    public Bound2 Bound;
    public EMtlFlag Flags = EMtlFlag.Remnant;
    public byte[] SheetData;
    public System.Guid UID;
    public RemnantData()
    {
    }
    /// <summary>
    /// Only the bound is copied from the polyline; Flags keeps its Remnant default and SheetData
    /// and UID stay unset.
    /// </summary>
    public RemnantData(Pline remnant)
    {
      Bound = new Bound2(remnant.Bound);
    }
  }

  [Table(P.LytPart)]
  public class LytPart : Bag, ISyncable, IEntity
  {
    private Id mID;
    [Column(ECol.ID)] public Id ID { get => mID; set => mID = value; }
    public P ProfileID => P.LytPart;

    [Column(ECol.FK, Link = typeof(Layout), LinkType = ERelation.OneMany | ERelation.Owner)] public Id LytID;
    [Column(ECol.FK, Link = typeof(Part), LinkType = ERelation.OneMany)] public Id PartID;
    [Column(ECol.FK, Link = typeof(JobItem), LinkType = ERelation.OneMany)] public Id JobItemID;
    public int Qty;
    public short PartRevision = 1;

    [Column(ECol.Name, MaxLen = 64)]
    public string FileName { get => mFileName; set => mFileName = value; }
    string mFileName = "";

    public string GetPartName(string extn = "")
    {
      // A non-blank stored file name wins, with only its extension changed to extn; a blank one
      // falls back to the name built from job item, part and revision.
      if (mFileName.IsBlank())
        return GetPartName(JobItemID, PartID, PartRevision, extn);
      else
        return mFileName.ChangePathExtn(extn);
    }

    [Column(ECol.RowVersion)] public ulong RV { get => mRV; set => mRV = value; }
    ulong mRV;

    [AuDefault(false)] public bool Dirty;

    [Column(ECol.UID | ECol.SetOnCreate)] public System.Guid UID { get => mUID; set => mUID = value; }
    System.Guid mUID;

    public static string GetPartName(Id jobitem, Id part, int partrev, string extn = "")
    {
      // Job item 12, part 7, revision 2 gives "12-7-2" before ChangePathExtn applies extn.
      return $"{jobitem}-{part}-{partrev}".ChangePathExtn(extn);
    }
    public static (Id jobitem,Id part,short partrev) Parse(string partname)
    {
      // Needs at least three dash-separated pieces, and uses only the first three. The third is
      // cut at its first '.', so "12-7-2.dxf" gives (12, 7, 2). With fewer pieces, or a piece that
      // does not parse, that value is 0.
      var split = partname.Split('-');
      int jobitemid = 0, partid = 0;
      short partrev = 0;
      if (split.Length >= 3)
      {
        int.TryParse(split[0], out jobitemid);
        int.TryParse(split[1], out partid);
        short.TryParse(split[2].Split('.')[0], out partrev);
      }
      return ((Id)jobitemid, (Id)partid, partrev);
    }
  }

}
