/*
 * Keeps a persisted list of special shapes, each a named part stored as an .fx file under the data
 * directory and listed in a ConfigDb. Add, Remove and Reset only change the in-memory list, and
 * removals are recorded in sRemoved. Save deletes the removed files, copies added source files
 * into the shape directory, saves the configuration and clears that record. Reload rereads the
 * configuration and drops pending removals.
 */
using Flux.API;

namespace Dradetor;


public class SplShape {
  [Flags]
  enum EFlag { None, IgnoreLayers = 1 << 0, NotInUse = 1 << 1 }

  static readonly string sDir = Path.Combine(PX.DataDir, "Misc", "SplShapes");
  static readonly ConfigDb<SplShapeDB> Cfg = new(EFactoryData.SplShapes, true);
  /// <summary>
  /// Shapes removed since the last Save or Reload; null means none are pending.
  /// </summary>
  static List<SplShape> sRemoved = null;

  /*--------------------------------------------------------------------------*/

  ///<summary>The persist spl shapes</summary>
  public static List<SplShape> All => Cfg.DB.All ??= [];


  /*--------------------------------------------------------------------------*/
  public Guid UID;
  public string Name;
  public string Layer;
  /// <summary>
  /// After Add, _FileName points to the source file; otherwise the path is Name.fx in the shape
  /// directory.
  /// </summary>
  public string FileName => _FileName ?? Path.Combine(sDir, Name + ".fx");

  /// <summary>
  /// Both flags are stored inverted, so the default of no flags means the shape is in use and keeps
  /// its layers.
  /// </summary>
  public bool UseShape {
    get => !Get(EFlag.NotInUse);
    set => Set(EFlag.NotInUse, !value);
  }

  public bool RetainLyrs {
    get => !Get(EFlag.IgnoreLayers);
    set => Set(EFlag.IgnoreLayers, !value);
  }

  public double Delta;
  EFlag Flags;

  Flux.API.Part _mFPart;
  string _FileName;

  /// <summary>
  /// The part is loaded on first access and cached; Refresh clears the cache so the next access
  /// reloads from FileName.
  /// </summary>
  public Flux.API.Part FPart {
    get {
      if(_mFPart != null)
        return _mFPart;

      var p = FileName;
      return _mFPart =  Flux.API.Part.Load(p);
    }
  }


  /*--------------------------------------------------------------------------*/
  public void Refresh() => _mFPart = null;
  public override string ToString() => Name;


  /*--------------------------------------------------------------------------*/
  public static void Add(string file) {
    var s = Path.GetFileNameWithoutExtension(file);
    var x = new SplShape { UID = s.ToGuid(), Name = s, Layer = s, _FileName = file };
    // Nothing is added when the part or drawing is null or holds no E2Pline; a shape whose name
    // matches case-insensitively is replaced in place, not duplicated.
    if(!x.FPart?.Dwg?.Entities.OfType<E2Pline>().IsBlank() ?? false) {
      var p = All.FindIndex(x => x.Name.EqualsIC(s));
      if(p >= 0) {
        All[p] = x;
        return;
      }

      All.Add(x);
    }
  }

  public static bool Remove(string name) {
    if(All.IsBlank())
      return false;

    var p = All.FindIndex(x => x.Name.EqualsIC(name));
    if(p >= 0) {
      // Removed shapes are kept so Save can delete their stored .fx files later.
      sRemoved ??= [];
      sRemoved.Add(All[p]);
      All.RemoveAt(p);
      return true;
    }

    return false;
  }

  public static void Save() {
    //remove shapes
    if(sRemoved != null)
      foreach(var x in sRemoved) {
        var f = Path.Combine(sDir, x.Name + ".fx");
        // Deletion failures are ignored, so one locked file does not stop the rest of the save.
        if(f.IsFile())
          try { File.Delete(f); } catch { }
      }

    //store new addn of spl shapes
    if(!sDir.IsDir())
      Directory.CreateDirectory(sDir);

    foreach(var x in All)
      if(x._FileName.IsFile())
        x.FPart.SaveFX(Path.Combine(sDir, x.Name + ".fx"), ESaveFX.Auto);

    //finally save
    Cfg.Save(true);
    Config.Sync();
    sRemoved = null;
  }

  public static void Reset() {
    // Reset marks every current shape for file deletion at the next Save.
    sRemoved = [.. All];
    All.Clear();
  }

  public static void Reload() {
    Cfg.Reload();
    sRemoved = null;
  }


  /*--------------------------------------------------------------------------*/
  void Set(EFlag flag, bool value) {
    if(value)
      Flags |= flag;
    else
      Flags &= ~flag;
  }

  bool Get(EFlag flag) => Flags.HasFlag(flag);
}

/// <summary>
/// Each of these persisted containers carries a Schema and a Revision, both starting at 1, next to
/// its lists.
/// </summary>
class SheetDB {
  public int Schema = 1;
  public int Revision = 1;
  public List<Sheet> All;
  public List<Remnant> Remnants;
}

class ToolDB {
  public int Schema = 1;
  public int Revision = 1;
  public List<PTool> PTools;
  public List<BTool> BTools;
}


class UserDB {
  public int Schema = 1;
  public int Revision = 1;
  public List<User> All;
}

class CustomerDB {
  public int Schema = 1;
  public int Revision = 1;
  public List<Customer> All;
}


class SplShapeDB {
  public int Schema = 1;
  public int Revision = 1;
  public List<SplShape> All;
}

class PunchTurrets {
  public int Schema = 1;
  public int Revision = 1;
  public List<Turret> All;
}
