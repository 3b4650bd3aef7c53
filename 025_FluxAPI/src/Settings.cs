/*
 * Exposes global settings held in FX and Hub, casting between the API enums and the inner Flux
 * enums. The casts rely on the two enum sets sharing numeric values.
 */
namespace Flux.API {
  public static class Settings {

    public static EUnit DXFUnit {
      get => (Flux.API.EUnit)FX.IO.DXFUnit;
      set => FX.IO.DXFUnit = (Flux.EUnit)value;
    }

    public static ELanguage Language {
      get => (Flux.API.ELanguage)FX.Env.Language;
      set {
        // The change event fires only when the language actually differs, so setting the current
        // value again does nothing.
        if (FX.Env.Language != (Flux.ELanguage)value) {
          FX.Env.Language = (Flux.ELanguage)value;
          FX.FireLanguageChanged();
        }
      }
    }

    public static EUnit Unit {
      get => (EUnit)Hub.GetUIUnit();
      set => Hub.SetUIUnit((Flux.EUnit)value);
    }

    public static string UserName {
      get => FX.UserName;
      set => FX.UserName = value;
    }

    public static bool IGESviaHOOPS {
      get => FX.IO.IGESviaHOOPS;
      set => FX.IO.IGESviaHOOPS = value;
    }

    public static IOSettings IO => IOSettings.Wrap(FX.IO);

    public static void Save() => FX.SaveSettings();

    public static void RefreshConfig() {
      Flux.FBoost.RefreshConfig();
    }
  }
}
