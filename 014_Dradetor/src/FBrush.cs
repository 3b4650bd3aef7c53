/*
 * Holds the application's shared WPF brushes as static properties. Most are built once by Init
 * from fixed colour values and Theme colours. Three texture brushes are instead created on first
 * read, and GroupBrush is created in the static constructor. Callers read these properties instead
 * of building their own brushes, so each colour has one instance.
 */
using System.Windows.Media;

namespace Dradetor {
  public static class FBrush {

    /// <summary>
    /// Only Init assigns these auto-properties, so each reads as null until Init has run.
    /// </summary>
    public static Brush CtrlBgrd { get; private set; }
    public static Brush CtrlErrBgrd { get; private set; }
    public static Brush CtrlSelBgrd { get; private set; }
    public static Brush InchFgrd { get; private set; }
    public static Brush InchBgrd { get; private set; }
    public static Brush PrgsBgrd { get; private set; }
    public static Brush CtrlBorder { get; private set; }
    public static Brush CtrlMouseoverBgrd { get; private set; }
    public static Brush DlgBorder { get; private set; }

    /// <summary>
    /// Backing field for the lazily created dialog texture brush; it stays null until DlgBgrd is
    /// first read.
    /// </summary>
    static Brush mDlgBgrd;
    public static Brush DlgBgrd {
      // The ??= style expression builds the texture only on the first read and returns the cached
      // brush after that, whether or not Init has run.
      get { return mDlgBgrd ?? (mDlgBgrd = UI.MakeTexBrush("dlgbgrd")); }
    }

    static Brush mUsedTool;
    public static Brush UsedTool {
      get { return mUsedTool ?? (mUsedTool = UI.MakeTexBrush("lightblue-hatch")); }
    }

    static Brush mUnusedSelectedTool;
    public static Brush UnusedSelectedTool {
      get { return mUnusedSelectedTool ?? (mUnusedSelectedTool = UI.MakeTexBrush("gray-blue-hatch")); }
    }

    public static Brush GridLines { get; private set; }
    public static Brush GrayText { get; private set; }

    public static Brush ErrorCell { get; private set; }
    public static Brush WarnCell { get; private set; }
    public static Brush ErrorCellSelected { get; private set; }
    public static Brush WarnCellSeleted { get; private set; }
    public static Brush CellBorder { get; private set; }

    public static Brush ErrorText { get; private set; }
    public static Brush WarningText { get; private set; }
    public static Brush GroupDivBgrd { get; private set; }
    public static Brush GroupDivText { get; private set; }
    /// <summary>
    /// A readonly field rather than a property, because the static constructor must assign it
    /// before any member is used.
    /// </summary>
    public static readonly Brush GroupBrush;
    public static Brush NearWhite { get; private set; }
    public static Brush TitleBgrd { get; private set; }
    public static Brush TooltipGridlines { get; private set; }
    public static Brush TranslucentBgrd { get; private set; }
    public static Brush TranslucentHitTest { get; private set; }
    public static Brush LaserBrush { get; private set; }
    public static Brush FeedBrush { get; private set; }
    public static Brush PartBorderBrush { get; private set; }
    public static Brush PartErrorBorderBrush { get; private set; }
    public static Brush PendingBrush { get; private set; }
    public static Brush PunchBrush { get; private set; }
    public static Brush CustomPunchBrush { get; private set; }
    public static Brush CustomPunchBorder { get; private set; }

    public static Brush PartBackground { get; private set; }
    public static Brush SheetBackground { get; private set; }

    public static Brush SelectionBrush { get; private set; }
    public static Brush DarkSelectionBrush { get; private set; }
    public static Brush SelectionBgrd { get; private set; }

    public static Brush ErrorTileBackground { get; private set; }
    public static Brush ThumbnailBgrd { get; private set; }
    public static Brush ManuallyFixedBrush { get; private set; }

    #region Life

    /// <summary>
    /// Runs once, before the first use of FBrush. Freezing GroupBrush makes it immutable, so one
    /// instance can be shared by every element and thread.
    /// </summary>
    static FBrush() {
      GroupBrush = new SolidColorBrush(Color.FromArgb(0x40, 0x33, 0x33, 0x33));
      GroupBrush.Freeze();
    }

    /// <summary>
    /// Must be called before the settable brushes are read. Calling it again builds new brush
    /// instances and replaces the old ones.
    /// </summary>
    internal static void Init() {
      CtrlBgrd = Color32.Gray(0xec).ToBrush();
      CtrlBorder = Color32.Gray(0xac).ToBrush();
      CtrlSelBgrd = PX.Clr(0xffadd6ff).ToBrush();
      CtrlErrBgrd = PX.Clr(0xed, 0x85, 0x27).ToBrush();
      CtrlMouseoverBgrd = PX.Clr(0xc8, 0xce, 0xff).ToBrush();

      InchBgrd = PX.Clr(0xc0, 0xff, 0x00).ToBrush();
      InchFgrd = PX.Clr(0x40, 0x80, 0x00).ToBrush();

      PrgsBgrd = PX.Clr(0xff83d17a).ToBrush();

      DlgBorder = PX.Clr(0x60, 0x60, 0x67).ToBrush();

      ErrorText = PX.Clr(0xc0, 0x00, 0x20).ToBrush();
      WarningText = PX.Clr(0xe0, 0xe0, 0x80).ToBrush();
      GroupDivBgrd = PX.Clr(0x60, 0x60, 0x67).ToBrush();
      NearWhite = Color32.NearWhite.ToBrush();
      GridLines = PX.Clr(0xb4, 0xb4, 0xbd).ToBrush();
      GrayText = PX.Clr(0x80, 0x80, 0x84).ToBrush();
      // Reuses the NearWhite instance, so group divider text and NearWhite are the same object.
      GroupDivText = NearWhite;
      TitleBgrd = Color32.Gray(0x33).ToBrush();
      TooltipGridlines = Color32.Gray(0xc0).ToBrush();
      // Both translucent brushes share the screen background colour and differ only in alpha: 0xd8
      // is mostly opaque, while 0x01 is almost invisible but still not null, so the area it fills
      // still receives mouse hits.
      TranslucentBgrd = Theme.ScreenBgrd.WithAlpha(0xd8).ToBrush();
      TranslucentHitTest = Theme.ScreenBgrd.WithAlpha(0x01).ToBrush();

      WarnCell = PX.Clr(0xd8, 0xd8, 0x3d).ToBrush();
      ErrorCell = PX.Clr(0xed, 0x85, 0x27).ToBrush();

      // These two texture brushes are loaded eagerly here, unlike the lazy ones above.
      WarnCellSeleted = UI.MakeTexBrush("warningcell");
      ErrorCellSelected = UI.MakeTexBrush("errorcell");
      CellBorder = UI.MakeBrush(0xff888890);

      LaserBrush = Theme.LaserColor.ToBrush();
      FeedBrush = Theme.FeedColor.ToBrush();

      PartBorderBrush = Theme.PartBorderColor.ToBrush();
      PartErrorBorderBrush = Theme.PartErrorBorder.ToBrush();
      PendingBrush = Theme.PendingColor.ToBrush();
      PunchBrush = Theme.PunchColor.ToBrush();
      CustomPunchBrush = Theme.CustomPunchBgrd.ToBrush();
      CustomPunchBorder = Theme.CustomPunchBorder.ToBrush();
      PartBackground = Theme.PartBgrdColor.ToBrush();
      SheetBackground = Theme.SheetBgrdColor.ToBrush();
      SelectionBrush = Theme.SelectionColor.ToBrush();
      DarkSelectionBrush = Theme.DarkSelectionColor.ToBrush();
      SelectionBgrd = Theme.SelectionBgrdColor.ToBrush();

      ErrorTileBackground = Theme.ErrorTileBackground.ToBrush();
      ThumbnailBgrd = Theme.ThumbnailBgrd.ToBrush();

      ManuallyFixedBrush = Theme.ManuallyEditedColor.ToBrush();
    }
    #endregion
  }
}
