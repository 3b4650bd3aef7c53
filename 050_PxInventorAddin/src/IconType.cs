namespace PxInventor.Addin;

/// <summary>
/// The ribbon icons, one per button kind; Save to Fennoza uses one icon on the Part and Assembly ribbons.
/// </summary>
public enum IconType
{
    ABOUT_BTN,
    OPTIONS_BTN,
    FACTORY_SETTINGS_BTN,
    CHECK_FEASIBILITY_BTN,
    SAVE_PARTS_BTN
}
