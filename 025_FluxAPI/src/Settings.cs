namespace Flux.API {
  /// <summary>
  /// Static front for user settings; changes take effect on the engine globals at once but persist
  /// only after Save.
  /// </summary>
  public static class Settings {

    public static EUnit DXFUnit {
      get => FX.IO.DXFUnit;
      set => FX.IO.DXFUnit = value;
    }

    public static ELanguage Language {
      get => FX.Env.Language;
      set {
        // The event fires only on a real change, so setting the same language twice raises
        // nothing.
        if (FX.Env.Language != value) {
          FX.Env.Language = value;
          FX.FireLanguageChanged();
        }
      }
    }

    public static EUnit Unit {
      get => UI.Unit;
      set => UI.Unit = value;
    }

    public static string UserName {
      get => FX.UserName;
      set => FX.UserName = value;
    }

    public static bool IGESviaHOOPS {
      get => FX.IO.IGESviaHOOPS;
      set => FX.IO.IGESviaHOOPS = value;
    }

    /// <summary>
    /// Builds a new wrapper on each access around the same engine IO settings.
    /// </summary>
    public static IOSettings IO => IOSettings.Wrap(FX.IO);

    public static void Save() => FX.SaveSettings();

    public static void RefreshConfig() {
      Flux.FBoost.RefreshConfig();
    }
  }
}
