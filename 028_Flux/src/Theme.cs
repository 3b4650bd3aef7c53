/*
 * Holds the colors, font names, font weights and sizes used across the UI. Most members are
 * expression-bodied properties computed on each read. ScreenBgrd and TextColor can be set through
 * backing fields, and MsgBoxHighlightTextColor is a public static field. GetAPastelColor and
 * GetABrightColor pick from fixed ten-entry palettes by wrapping the index.
 */
using System.Windows;

namespace Flux
{
	public static class Theme
	{
		public static Color32 ChooserBgrd => BA.Clr(51, 51, 51);
		public static Color32 ChooserText => BA.Clr(224, 224, 230);
		public static Color32 ChooserSelection => BA.Clr(128, 128, 128);
		public static Color32 ChooserScrollBar => new Color32("#FF97979E");
		public static Color32 TabBgrd => BA.Clr(51, 51, 51);
		public static Color32 ScreenBgrd
		{
			get => mScreenBgrd;
			set => mScreenBgrd = value;
		}
		public static Color32 ThumbnailBgrd => BA.Clr(232, 232, 238);
		public static Color32 DrawingFill => new Color32("#FFE0E0E7");
		public static Color32 IconGlowColor => BA.Clr(32,96,255);
		public static double IconGlowRadius => 12;
		public static Color32 TextColor
		{
			get => mTextColor;
			set => mTextColor = value;
		}
		public static Color32 InvTextColor => BA.Clr(224, 224, 230);
		public static Color32 UnselectedTabColor => BA.Clr(151, 151, 158);
		public static Color32 DialogBgrd => BA.Clr(184, 184, 192);
		public static Color32 MsgBoxBgrd => BA.Clr(51, 51, 51);
		public static Color32 MsgBoxTextColor => BA.Clr(224, 224, 230);
		/// <summary>
		/// Unlike its neighbours, this is a field and not a property, so it is evaluated once at
		/// type initialization and any code can assign it.
		/// </summary>
		public static Color32 MsgBoxHighlightTextColor = BA.Clr(240, 240, 128);

		public static string StdFont => "Segoe UI";
		public static string StdFontWeight => "Normal";
		public static double StdFontSize => 14;
		public static string SmallFont => "Segoe UI";
		public static string SmallFontWeight => "Normal";
		public static double SmallFontSize => 11;
		public static string BigFont => "Segoe UI Semibold";
		public static string BigFontWeight => "Normal";
		public static double BigFontSize => 18;
		public static string MonoFont => "Consolas";

		/// <summary>
		/// Regular is an alias that shares Std's value.
		/// </summary>
		public enum EFont { Std, Small, Big, Mono, Header, SubHeader, Heading1, Title, TextTitle, BigBold, Dlg, Regular = Std }

		/// <summary>
		/// The index wraps with a modulo, so every uint is valid; e.g. n 23 selects entry 3 of the
		/// ten.
		/// </summary>
		public static Color32 GetAPastelColor(uint n) => mPasteColors[n % mPasteColors.Length];
		public static Color32 GetABrightColor(uint n) => mCycleColors[n % mCycleColors.Length];

		/// <summary>
		/// These backing fields give the settable ScreenBgrd and TextColor their starting values.
		/// </summary>
		private static Color32 mScreenBgrd = BA.Clr(200, 200, 208);
		private static Color32 mTextColor = BA.Clr(0, 0, 0);
		/// <summary>
		/// Both palettes hold ten colors, so consecutive values of n repeat every ten.
		/// </summary>
		private static Color32[] mPasteColors =
		{
			new (0xFD, 0xC7, 0xC5),
			new (0xEF, 0xCF, 0xAF),
			new (0xD6, 0xD8, 0xA7),
			new (0xB8, 0xDF, 0xB2),
			new (0x9F, 0xE2, 0xC9),
			new (0x9A, 0xE1, 0xE3),
			new (0xB0, 0xDA, 0xF6),
			new (0xD2, 0xD0, 0xFC),
			new (0xEF, 0xC8, 0xF3),
			new (0xFE, 0xC4, 0xDF)
		};
		private static Color32[] mCycleColors =
		{
			new (0x61, 0x9C, 0xFF),
			new (0x00, 0xC0, 0xAF),
			new (0xC9, 0x98, 0x00),
			new (0xB9, 0x38, 0xFF),
			new (0xF8, 0x76, 0x6D),
			new (0x00, 0xB0, 0xF6),
			new (0x00, 0xBA, 0x38),
			new (0xA3, 0xA5, 0x00),
			new (0xE7, 0x6B, 0xF3),
			new (0xFF, 0x67, 0xA4)
		};
	}
}
