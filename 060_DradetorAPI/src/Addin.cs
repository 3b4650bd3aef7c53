using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Dradetor;
using Flux.API;

using static Dradetor.EOut;
using static Dradetor.PX;

namespace Dradetor.API {
/// <summary>Per-application configuration with a local and a roaming directory</summary>
public class Config {

/// <summary>
/// Roaming files live under DataDir/Apps/&lt;name&gt;/Roaming; deleted files are hidden from
/// GetFiles until a full sync clears the list.
/// </summary>
class ConfigImp : Dradetor.Config {
  readonly string mName;
  public readonly string Local;
  bool mLoginChecked;
  HashSet<string> mDeleted = new(StringComparer.OrdinalIgnoreCase);

  private ConfigImp(string name, string baseDir, string dataDir) : base(baseDir, dataDir) { mName = name; Local = GetLocal(name); }

  public string Roaming => mDataDir;

  public override string Name => mName;

  protected override IEnumerable<(string, string, int)> GetFiles(params string[] targets) {
    string dir = Roaming; if(!dir.IsDir()) yield break;
    foreach(var j in base.GetFiles(dir, "*")) {
      if(mDeleted.Contains(j)) continue;
      // Relative path with forward slashes and no leading slash, e.g. "<Roaming>\a\b.xml" becomes
      // "a/b.xml".
      var t = GetTimestamp(j); var p = j.Replace(dir, "").Replace('\\', '/').TrimStart('/');
      yield return (j, p, t);
    }
  }

  /// <summary>
  /// Deletes only paths inside Roaming, never Roaming itself, and not the same path twice; in each
  /// of those cases it returns false.
  /// </summary>
  public bool Remove(string path) {
    if(path.IsBlank()) return false;
    string p = Path.GetFullPath(path.Trim());
    if(!p.StartsWithIC(Roaming)) return false;
    if(p.EqualsIC(Roaming)) return false;
    if(!mDeleted.Add(p)) return false;
    p.DeletePath(); return true;
  }

  public bool Sync(bool onlylocal) {
    CheckAndLogin();
    bool r = base.Sync(onlylocal);
    // Only a full sync clears the hidden deletions, which keeps them hidden from a local-only
    // sync.
    if(r && !onlylocal) mDeleted.Clear();
    return r;
  }

  void CheckAndLogin() {
    // Tried once per instance; the login runs only when there is no user name and no pxuserkey
    // environment variable.
    if(mLoginChecked) return; mLoginChecked = true;
    if(DB.UserName.IsBlank() && Environment.GetEnvironmentVariable("pxuserkey").IsBlank()) PEngine.Login();
  }

  public static ConfigImp Get(string appname) {
    // The roaming directory is created if it is missing, and creation errors are not caught here.
    var dir = Path.Combine(DataDir, "Apps", appname, "Roaming"); if(!dir.IsDir()) Directory.CreateDirectory(dir);
    return new(appname, "/Etc/Config/" + appname, dir);
  }

} // ConfigImp

ConfigImp mImp;

/// <summary>Creates the configuration for the application defined by name</summary>
public Config(string appname) => mImp = ConfigImp.Get(appname);

/// <summary>Applicatoin name this configuration is meant for</summary>
public string Name => mImp.Name;

/// <summary>Local configuration directory of the application</summary>
public string Local => mImp.Local;

/// <summary>Roaming configuration directory of the application, whose files are synchronized by Sync</summary>
public string Roaming => mImp.Roaming;

public bool Remove(string path) => mImp.Remove(path);

/// <summary>Synchronizes the roaming configuration files of the application</summary>
/// <param name="onlyworking">If true, only a local synchronization is done</param>
public bool Sync(bool onlyworking = false) => mImp.Sync(onlyworking);

/// <summary>Returns the config for an application given its name</summary>
public static Config Get(string appname) => new(appname);

/// <summary>Returns the config path for an application given its name</summary>
public static string GetLocal(string appname) {
  var d = Path.Combine(DataDir, "Apps", appname, "Local");
  // Creation errors are ignored, so the returned path may not exist.
  if(!Directory.Exists(d)) try { Directory.CreateDirectory(d); } catch { }
  return d;
}

} // Config
} // Dradetor.API
