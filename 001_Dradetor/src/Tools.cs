/*
 * Keeps the BTool library and the list of punch turrets, each persisted through its own ConfigDb
 * store. BTool keeps a Guid index that is rebuilt whenever the store loads items, and UpdateDB
 * merges unknown tools into both the list and the index before scheduling a save. Turret.Add runs
 * an external dump of a turret file into a temporary ini, reads its machine and used tools, and
 * updates or creates the turret. Remove and Reset only queue deletions, which Save applies before
 * it copies the turret files into the data folder and saves the store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Dradetor {
  using static Math;
  using static Console;

  public class BTool : Tool {
    public enum EKind { Punch, Die, PunchHolder, DieHolder }
    public int     Library;
    public EKind   Kind;
    public string  Group;
    public string  ShortName;
    private string _KWs;
    /// <summary>
    /// The keyword text is built on first read and cached, so later changes to ShortName, Name,
    /// Kind or Group do not show in it.
    /// </summary>
    public string  Keywords
    { get => _KWs ?? (_KWs = $"{ShortName} {Name} {Kind} {Group}") ; }


    public static List<BTool> All => Cfg.DB.BTools ?? (Cfg.DB.BTools = new List<BTool>());

    private static readonly Dictionary<Guid, BTool> sByID = new Dictionary<Guid, BTool>();

    static readonly ConfigDb<ToolDB> Cfg = new ConfigDb<ToolDB>(EFactoryData.BTools);

    public BTool() { }

    public BTool( EKind kind, int idTS )
    {
      Kind    = kind;
      Library = idTS;
    }

    static BTool()
    {
      Cfg.ItemsLoaded += () =>
      {
        sByID.Clear();
        // Rebuilding on every load keeps sByID in step with All after a reload; when two tools
        // share a UID, the last one wins.
        All.ForEach( t => sByID[t.UID] = t );
      };
    }

    public static BTool Get( Guid id )
    {
      if( All.Count == 0 ) return null;
      sByID.TryGetValue( id, out var t );
      return t;
    }

    public static void SaveAll()
    {
      // The index values are written, not All, so the stored list holds one tool per UID.
      Cfg.DB.BTools = sByID.Values.ToList();
      Cfg.Save();
    }

    public static void UpdateDB( IEnumerable<BTool> coll )
    {
      // Materialising the input first means it is enumerated only once.
      coll = coll.ToArray();
      var iSave = false;
      coll.ForEach( t =>
      {
        if( Get( t.UID ) != null ) return;
        All.Add( t );
        sByID[t.UID] = t;
        iSave        = true;
      } );
      if( iSave ) Act.Delay( SaveAll, 100, int.MaxValue );
    }
  }

  public class Turret {
    public  Guid              UID;
    public  string            Name;
    public  int               MachineID;
    public  List<UsedTool>    Tools { get; set; } = new List<UsedTool>();
    private string            _FileName;

    static readonly ConfigDb<PunchTurrets> Cfg = new ConfigDb<PunchTurrets>( EFactoryData.Turrets );
    public static List<Turret> All => Cfg.DB.All ?? (Cfg.DB.All = new List<Turret>());

    static List<Turret> sRemoved = null;
    static readonly string sDir = Path.Combine( PX.DataDir, @"Misc\Turrets" );

    public static string GetFile( string name ) =>
      All.FirstOrDefault( x => x.Name == name ) == null ? "" : Path.Combine( sDir, name );

    public static void Add( string path )
    {
      if( MCAM.FindProc() == null )
      {
        try { MCAM.SyncLocal(); }
        catch { }
      }

      using( var tmp = TmpDir.New() )
      {
        var tmp_qk = tmp.Combine( "turret.ini" );
        MCAM.TrekExec( "DUMPTURRET", path, tmp_qk );
        if( !tmp_qk.IsFile() ) return;
        var name   = Path.GetFileName( path );
        var ini  = new INI( tmp_qk, "Turret" );
        var m    = CutMachine.Get( ini.GetN( "Machine" ) );
        if( m == null ) return;

        var us = ini.ScanUsedTools( m );
        PTool.UpdateDB( us.Select( x => x.Item1 ) );

        var tur = new Turret {Name = name, UID = name.ToGuid()};
        var old = All.FirstOrDefault( x => x.UID == tur.UID );
        // The UID comes from the file name, so adding the same file name again updates the
        // existing turret's machine, tools and source path instead of adding a second entry.
        if( old == null ) All.Add( old = tur );
        old.MachineID = m.ID;
        old.Tools.Clear();
        old.Tools.AddRange( us.Select( x => x.Item2 ) );
        old._FileName = path;
      }
    }

    public static bool Remove( string name )
    {
      if( All.IsBlank() ) return false;
      var i = All.FindIndex( x => x.Name.EqualsIC( name ) );
      if( i >= 0 )
      {
        if( sRemoved == null ) sRemoved = new List<Turret>();
        sRemoved.Add( All[i] );
        All.RemoveAt( i );
        return true;
      }
      return false;
    }

    public static void Save()
    {
      if( sRemoved != null )
      {
        foreach( var t in sRemoved )
        {
          var f = Path.Combine( sDir, t.Name );
          if( f.IsFile() ) try { File.Delete( f ); } catch { }
        }
      }

      if( !sDir.IsDir() ) Directory.CreateDirectory( sDir );
      foreach( var t in All )
      {
        if( t._FileName.IsFile() )
          File.Copy( t._FileName, Path.Combine( sDir, t.Name ), true );
      }
      Cfg.Save();
      Config.Sync();
      sRemoved = null;
    }

    public static void Reset()
    {
      sRemoved = All.ToList();
      All.Clear();
    }

    public static void Reload()
    {
      Cfg.Reload();
      sRemoved = null;
    }
  }
}
