/*
 * Exposes the bend output settings as typed properties: report template, destination, processor
 * and format, code destination and processor, NC picture options, and the flat and FX outputs. No
 * property has a field of its own. Each getter and setter forwards to the inherited Get/Set
 * helpers under a key of the same name. The object is therefore a thin view over the site given to
 * its constructor, and any number of instances can read the same values.
 */
namespace Flux
  {
  public class BendOutputSettings : Sheaf
    {
    public BendOutputSettings(ISheafSite site) : base( site) { }

    [GroupNom(9), Wide] 
    public string BendRepTemplate { get => GetS( SH.BendRepTemplate); set => Set( SH.BendRepTemplate, value);}

    [Wide, Info( 6328)]
    public string BendRepDestination { get => GetS(SH.BendRepDestination); set => Set(SH.BendRepDestination, value);}

    [Wide, Skip]
    public string BendRepProcessor { get => GetS( SH.BendRepProcessor); set => Set( SH.BendRepProcessor, value); }

    /// <summary>
    /// Enum-valued settings go through the generic Get&lt;T&gt;, while strings and booleans use the
    /// typed GetS and GetB helpers.
    /// </summary>
    public ERepFormat BendRepFormat { get => Get<ERepFormat>(SH.BendRepFormat); set => Set( SH.BendRepFormat, value); }
    
    public bool BendRepAutogen { get => GetB(SH.BendRepAutogen); set => Set( SH.BendRepAutogen, value); }
    public bool BendRepAttachToNC { get => GetB(SH.BendRepAttachToNC); set => Set( SH.BendRepAttachToNC, value); }

    [GroupNom(10), Wide, Info( 6328)]
    public string BendCodeDestination { get => GetS(SH.BendCodeDestination); set => Set(SH.BendCodeDestination, value);}

    [Wide]
    public string BendCodeProcessor { get => GetS(SH.BendCodeProcessor); set => Set( SH.BendCodeProcessor, value); }

    public bool BendCodeAutogen { get => GetB(SH.BendCodeAutogen); set => Set( SH.BendCodeAutogen, value); }

    /// <summary>
    /// The NC picture and lock flags are independent booleans; nothing here makes NoHoles depend on
    /// Pictures being switched on.
    /// </summary>
    public bool BendNCPictures { get => GetB(SH.BendNCPictures); set => Set(SH.BendNCPictures, value); }
    public bool BendNCPictureNoHoles { get => GetB(SH.BendNCPictureNoHoles); set => Set(SH.BendNCPictureNoHoles, value); }
    public bool BendNCLocked { get => GetB(SH.BendNCLocked); set => Set(SH.BendNCLocked, value); }
    
    public EFlatFormat BendFlatFormat { get => Get<EFlatFormat>(SH.BendFlatFormat); set => Set( SH.BendFlatFormat, value); }

    [Info( 6328)]
    public string BendFlatDestination { get => GetS(SH.BendFlatDestination); set => Set(SH.BendFlatDestination, value);}

    public bool BendFXWithNC { get => GetB( SH.BendFXWithNC); set => Set( SH.BendFXWithNC, value); }

    [Info( 6328)]
    public string BendFXDestination { get => GetS(SH.BendFXDestination); set => Set(SH.BendFXDestination, value);}
    }
  }
