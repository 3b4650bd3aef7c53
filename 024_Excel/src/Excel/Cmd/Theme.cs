/*
 * Holds the UI palette as Color32 values and the font settings. The static constructor fills the
 * font name, size and weight fields, then copies them into a table indexed by EFont, which
 * GetAttributes reads.
 */
using System.Windows;
using System.Windows.Media;
using Dradetor.API.WPF;

namespace Excel.Cmd;

/// <summary>
/// Defines look/feel for the UI
/// </summary>
public static class Theme
{ 
	public static readonly Color32 ChooserBgrd	= PX.Clr( 51,  51,  51);
	public static readonly Color32 ChooserText	= PX.Clr(224, 224, 230); 
	public static readonly Color32 ChooserSelection	= PX.Clr(128, 128, 128);
	
	public static readonly Color32 TabBgrd		= PX.Clr( 51,  51,  51);
	
	/// <summary>
	/// Unlike the readonly colours, the screen background and text colour are plain fields. They
	/// can be changed at run time through the ScreenBgrd and TextColor properties.
	/// </summary>
	static Color32 mScreenBgrd	= PX.Clr(200, 200, 208);
	public static readonly Color32 ThumbnailBgrd	= PX.Clr(232, 232, 238);
	public static readonly Color32 IconGlowColor	= PX.Clr(  64,  64,  255);
	public static readonly double IconGlowRadius = 16;

	public static readonly Color32 CtrlBgrd		= PX.Clr(236, 236, 236);
	static Color32 mTextColor	= PX.Clr(0, 0, 0);
	public	static readonly Color32 InvTextColor = PX.Clr(224, 224, 230);
		
	public static readonly Color32 UnselectedTabColor = PX.Clr(151, 151, 158);
	
	public static readonly Color32 DialogBgrd	= PX.Clr(184, 184, 192);
	public static readonly Color32 DialogBdrBrush	= PX.Clr( 96,  96, 103);
		
	public static readonly Color32 MsgBoxBgrd = PX.Clr( 51,  51,  51);
	public static readonly Color32 MsgBoxTextColor = PX.Clr(224, 224, 230);
	public static readonly Color32 MsgBoxHighlightTextColor = PX.Clr(240, 240, 128);
	
	// grill
	public static readonly Color32 ToolBorderColor	= PX.Clr( 68,  68,  68);
	public static readonly Color32 ToolBgrdColor	= PX.Clr(167, 167, 167);
	public static readonly Color32 PartErrorBorder	= PX.Clr(255,  10,   0);
	
	public static readonly Color32 PartBorderColor	= PX.Clr( 68,  68,  68);
	public static readonly Color32 PendingColor	= PX.Clr(167, 167, 167);
	public static readonly Color32 LaserColor	= PX.Clr(  0, 128,   0);
	public static readonly Color32 FeedColor	= Color32.Yellow;
	public static readonly Color32 PunchColor	= PX.Clr( 80, 160,  80);
	
	public static readonly Color32 CustomPunchBgrd	= PX.Clr(173, 255,  47);
	public static readonly Color32 CustomPunchBorder= PX.Clr(  0, 255,   0);
	
	
	public static readonly Color32 PartBgrdColor	= PX.Clr(224, 224, 231);
	public static readonly Color32 SheetBgrdColor	= PX.Clr(212, 212, 220);
	public static readonly Color32 SelectionColor	= PX.Clr(25, 146, 186);
	public static readonly Color32 SelectionBgrdColor = PX.Clr(188, 217, 229);
	/// <summary>
	/// "#ED8527" parses as opaque orange. WithAlpha then lowers the alpha to 55 of 255, about 22
	/// percent, for a faint tile tint.
	/// </summary>
	public static readonly Color32 ErrorTileBackground     = new Color32("#ED8527").WithAlpha(55);
	
	public static readonly Color32 DarkSelectionColor = PX.Clr(9, 130, 250);
	
	public enum EFont
	{
		Std, Small, Big, Mono,
	}

	public static readonly string StdFont;
	public static readonly string StdFontWeight;
	public static readonly double StdFontSize;
	
	public static readonly string SmallFont;
	public static readonly string SmallFontWeight;
	public static readonly double SmallFontSize;

	public static readonly string BigFont;
	public static readonly string BigFontWeight;
	public static readonly double BigFontSize;

	public static readonly string MonoFont;

	public static Color32 ScreenBgrd
	{
		get => mScreenBgrd;
		set => mScreenBgrd = value;
	}

	public static Color32 TextColor
	{
		get => mTextColor;
		set => mTextColor = value;
	}
	
	/// <summary>
	/// Entries are in EFont order because GetAttributes indexes by (int)font. A value outside the
	/// enum throws IndexOutOfRangeException.
	/// </summary>
	static readonly (string, double, string)[]	sFontAttributes;

	public static Brush DlgBgrd => MakeTexBrush("dlgbgrd");

	public static (string name, double size, string weight) GetAttributes(this EFont font)
	{
		return sFontAttributes[(int)font];
	}
	
	/// <summary>
	/// The font fields are assigned before the table is built, because each tuple copies the values
	/// present at that moment. Mono reuses the standard size and weight.
	/// </summary>
	static Theme()
	{
		StdFont = "Segoe UI";
		StdFontWeight = "Normal";
		StdFontSize = 14;
		
		SmallFont = "Segoe UI";
		SmallFontWeight = "Normal";
		SmallFontSize = 11;
		
		BigFont = "Segoe UI Semibold";
		BigFontWeight = "Normal";
		BigFontSize = 18;
		
		MonoFont = "Consolas";
		
		sFontAttributes = new []
		{
			(StdFont, StdFontSize, StdFontWeight), 
			(SmallFont, SmallFontSize, SmallFontWeight), 
			(BigFont, BigFontSize, BigFontWeight),
			(MonoFont, StdFontSize, StdFontWeight),
		};
	}

	static ImageBrush MakeTexBrush(string imageName)
	{
		return null;
	}
}
