/*
 * Two table-mapped records that tie a tool, found by ToolID, to a machine and to a document and
 * tooling row. A UsedTool is owned by its document and counts hits, while a BendMount is owned by
 * its tooling.
 */
using System;

namespace Dradetor {
  [Table( P.UsedTool )]
  public class UsedTool : Bag, IEntity {
    [Column( ECol.ID )]
    public Id ID { get; set; }

    [Column( ECol.FK, Link = typeof( Document ), LinkType = ERelation.Owner )]
    public Id       DocID; //dokument, kde je nastroj pouzity

    [Column( ECol.FK, Link = typeof( Tooling ) )]
    public Id ToolingID;

    public Guid     ToolID;
    public int      MachineID;
    public P        ProfileID => P.UsedTool;
    public int      Hits;

    [Skip]
    public short StnID;
    [Skip]
    public float Angle;
    [Skip]
    public bool  Indexing;

    private Tool _Tool;

    /// <summary>
    /// The tool lookup runs only once and is shared by both accessors, so a later call of either
    /// one reuses the cached tool, and its as cast yields null when the tool is of the other type.
    /// </summary>
    public PTool PTool =>
      ( _Tool ?? ( _Tool = PTool.Get( ToolID ) ) ) as PTool;

    public BTool BTool =>
      ( _Tool ?? ( _Tool = Dradetor.BTool.Get( ToolID ) ) ) as BTool;
  }

  [Table( P.BendMount )]
  public class BendMount : Bag, IEntity {
    [Column( ECol.ID )]
    public Id ID { get; set; }

    [Column( ECol.FK, Link = typeof( Document ) )]
    public Id DocID;

    [Column( ECol.FK, Link = typeof( Tooling ), LinkType = ERelation.Owner )]
    public Id ToolingID;

    [Skip]
    public int Setup;
    [Skip]
    public int Count;
    [Skip]
    public int Pieces;

    public Guid ToolID;
    public int  MachineID;

    public P        ProfileID => P.BendMount;
    [Skip]
    public double   Length;
  }
}
