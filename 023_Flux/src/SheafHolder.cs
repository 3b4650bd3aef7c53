/*
 * Acts as a standalone settings site that holds a name, an optional key-to-value dictionary and a
 * parent site, exposed through explicit ISheafSite members. It relays property-change
 * notifications to watchers registered with PWatch and answers editor filter queries. The filter
 * hides some keys and subtrees outright and others depending on Permit flags.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using System.Text.Json.Serialization;

namespace Flux;
public sealed class SheafHolder : ISheafSite, INotifyPropChanged, ISheafEditFilter
{
	// ISheafEditFilter defaults (moved here from the interface)
	public string? GetName(SH sh) { return null; }
	public bool GetRange(SH sh, ref double min, ref double max) { return false; }
	public List<object>? GetValues(SH sh) { return SheafEditFilter.GetValuesImp(sh); }

  private readonly string mName;
  Dictionary<SH, object?>? mSHDict;
  ISheafSite mParent;
  PropChangedHandler? mPCHandler;

  public SheafHolder( string name, Dictionary<SH, object?>? dict, ISheafSite? parent )
  {
    mName = name;
    mSHDict = dict;
    mParent = parent;
  }

  /// <summary>
  /// The parameterless form starts with an empty name, an empty dictionary and a null parent.
  /// </summary>
  public SheafHolder() : this("", new Dictionary<SH, object?>(), null) { }

  public void SetParent( ISheafSite parent ) { mParent = parent; }
  string ISheafSite.SHName => mName;
  Dictionary<SH, object?>? ISheafSite.SHDict { get => mSHDict; set => mSHDict = value; }
  ISheafSite ISheafSite.SHParent => mParent;

  public void PWatch( PropChangedHandler? handler,
                      [CallerFilePath] string file = "", [CallerLineNumber] int line = 0 )
  {
    BA.PWatch(ref mPCHandler, handler, file, line);
  }

  public void PUnwatch( PropChangedHandler? handler ) { BA.PUnwatch(ref mPCHandler, handler); }

  public void PFire( EProp prop ) { mPCHandler.Fire(this, prop); }

  /// <summary>
  /// HemPosition is always hidden, BendCalc is hidden on the shop floor and BendGAP3D under Boost;
  /// every other key is shown.
  /// </summary>
  public Sheaf.EState GetState( SH sh, string path )
  {
    bool show = true;
    switch(sh) {
      case SH.HemPosition: show = false; break;
      case SH.BendCalc:
        show = !Permit.ShopFloor;
        break;
      case SH.BendGAP3D:
        show = !Permit.Boost;
        break;
    }

    if(!show)
      return Sheaf.EState.Hide;

    return Sheaf.EState.Show;
  }

  /// <summary>
  /// The Info, Bend.OpDefault and Bend.View subtrees are always excluded, and Bend.Outputs is
  /// excluded on the shop floor. Matching is exact, including the leading dot; all other paths are
  /// valid.
  /// </summary>
  public bool IsSubtreeValid( string path )
  {
    switch(path) {
      case ".Info":
      case ".Bend.OpDefault":
      case ".Bend.View":
        return false;

      case ".Bend.Outputs":
        return !Permit.ShopFloor;
    }
    return true;
  }
}
