/*
 * Gives the add-in one reachable instance and settings stored in a Settings.ini file under the
 * roaming folder of a Config looked up by AppName. Reads are lazy: every settings getter runs
 * Load, which reloads the material map, custom fields and misc settings sections from the file
 * only when Config.Sync reports a change or nothing is cached yet. Setters change only the
 * in-memory dictionary, and Save writes all three sections back and then syncs the Config. AppName
 * must be set before Settings is first read, because the AppSettings constructor looks up the
 * Config by that name.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Dradetor;
using static Dradetor.UI;

namespace Dradetor.API.CAD;

[ComVisible(true)]
public abstract class Addin
{
  public static  string   AppName   { get; protected set; }
  private Addin.AppSettings mSettings;

  public Addin()
  {
    // Each construction replaces It, so It refers to the most recently created add-in.
    It = this;
  }

  public static  Addin It        { get; private set; }
  /// <summary>
  /// The settings object is created on first access, so the Config is fixed from whatever AppName
  /// holds at that moment.
  /// </summary>
  public Addin.AppSettings Settings => mSettings ?? (mSettings = new Addin.AppSettings());

  public class AppSettings
  {
    /// <summary>
    /// Maps each section name to its key/value pairs, as read from or written to the INI file.
    /// </summary>
    private Dictionary<string, Dictionary<string, string>> mSettingsDict = new ();
    private Config mCfg;
    private string mSettingsFile;

    private const string MatlMapKey     = "MatlMap";
    private const string CustomFldKey   = "CustomFldMap";
    private const string MiscSettingsKey = "MiscSettings";
    
    public AppSettings()
    {
      mSettingsFile = Path.Combine(GetConfig().Roaming, "Settings.ini");
    }

    public string LocalDir      => mCfg.Local;
    public string RoamingDir    => mCfg.Roaming;
    
    public Dictionary<string, string> MaterialMap
    {
      get => Get(MatlMapKey);
      set => Set(MatlMapKey, value);
    }

    public Dictionary<string, string> CustomFields
    {
      get => Get(CustomFldKey);
      set => Set(CustomFldKey, value);
    }

    public struct MiscSetting
    {
      public bool   DoAppendConfigName;
      public bool   DoSaveAllPartConfigurations;
      public string ConfigSeparator;
      public double ThicknessFudge;

      private const string ThicknessFudgeKey             = "ThicknessFudge";
      private const string SaveAllConfigsKey             = "SaveAllPartConfigs";
      private const string AppendConfigNameKey           = "AppendConfigName";
      private const string ConfigSeparatorKey            = "ConfigSeparator";
      
      public MiscSetting()
      {
        ConfigSeparator     = "_";
        DoAppendConfigName  = DoSaveAllPartConfigurations = false;
        ThicknessFudge      = 0;
      }
      
      /// <summary>
      /// Each field is read by its own key through TryGet. If ConfigSeparator is null after these
      /// reads, it falls back to "_".
      /// </summary>
      internal MiscSetting Load(Dictionary<string, string> dict)
      {
        dict.TryGet(ThicknessFudgeKey, ref ThicknessFudge);
        dict.TryGet(ConfigSeparatorKey, ref ConfigSeparator);
        dict.TryGet(SaveAllConfigsKey, ref DoSaveAllPartConfigurations);
        dict.TryGet(AppendConfigNameKey, ref DoAppendConfigName);
        ConfigSeparator ??= "_";
        return this;
      }

      internal Dictionary<string, string> ToDict() =>
        new ()
        {
          [ThicknessFudgeKey]             = ThicknessFudge.ToString(BA.InvariantFormat),
          [SaveAllConfigsKey]             = DoSaveAllPartConfigurations.ToString(),
          [AppendConfigNameKey]           = DoAppendConfigName.ToString(),
          [ConfigSeparatorKey]            = ConfigSeparator
        };
    }

    /// <summary>
    /// A struct is returned by value, so changing a field of the result does nothing until the
    /// whole value is assigned back through the setter. Even then, only Save writes it to the file.
    /// </summary>
    public MiscSetting MiscSettings
    {
      get => new MiscSetting().Load(Get(MiscSettingsKey));
      set => Set(MiscSettingsKey, value.ToDict());
    }

    /// <summary>
    /// Writes a Header section with Version=1, then the three sections in a fixed order, each as
    /// key=value lines sorted by key. It expects all three sections to be in mSettingsDict, which
    /// Load puts there.
    /// </summary>
    public void Save()
    {
      StringBuilder    sb = new ("[Header]\nVersion=1\n\n");
      
      void WriteKVPairs(StringBuilder sb, string key)
      {
        sb.AppendLine($"[{key}]");
        mSettingsDict[key].OrderBy(x => x.Key)
                          .ForEach(x => sb.AppendLine($"{x.Key}={x.Value}"));
        sb.AppendLine();
      }

      WriteKVPairs(sb, MatlMapKey);
      WriteKVPairs(sb, MiscSettingsKey);
      WriteKVPairs(sb, CustomFldKey);
      File.WriteAllText(mSettingsFile, sb.ToString());
      mCfg.Sync(false);
    }

    #region private
    
    Config GetConfig() => mCfg ??= Config.Get(Addin.AppName);

    private Dictionary<string, string> Get(string key)
    {
      Load();
      mSettingsDict.TryGetValue(key, out var dict);
      return dict;
    }

    private void Set(string key, Dictionary<string, string> value)
    {
      // A null value drops the whole section from memory instead of storing null.
      if (value == null)
        mSettingsDict.Remove(key);
      else
        mSettingsDict[key] = value;
    }

    void Load()
    {
      // Sync(true) runs on every read, and its result decides whether the cached sections are
      // stale and must be read from the file again.
      bool fChanged = mCfg.Sync(true);

      if (!fChanged && !mSettingsDict.IsBlank())
        return;
      
      INI  ini = new (mSettingsFile);
      
      // A missing section becomes an empty dictionary, so after a reload MaterialMap and
      // CustomFields read back non-null.
      mSettingsDict[MatlMapKey]     = ini.GetSection(MatlMapKey) ?? new Dictionary<string, string>();
      mSettingsDict[MiscSettingsKey]     = ini.GetSection(MiscSettingsKey) ?? new Dictionary<string, string>();
      mSettingsDict[CustomFldKey]   = ini.GetSection(CustomFldKey) ?? new Dictionary<string, string>();
    }
    #endregion
  }
}
