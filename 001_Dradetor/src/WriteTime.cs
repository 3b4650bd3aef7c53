/*
 * WriteTime records the timestamp of a document or URL at its last sync and tells callers whether
 * that timestamp still matches the current one, skipping the lookup within a second of the last
 * confirmed check. Theme gathers the application's colors and font settings, with only the screen
 * background and text color changeable at run time, and maps each EFont value to a font, size and
 * weight. DwgShader hands out one shared shader that colors drawings by tag, or null when colored
 * drawing is switched off, and rereads that switch whenever the settings change.
 */
using Flux.API;
using PX_ = Dradetor.PX;

namespace Dradetor
{
	/// <summary>
	/// Unfortunately, we have to bypass the traditional DB Api as this is also used by Parameters.
	/// </summary>
	internal struct WriteTime
	{
		/// <summary>
		/// Only this URL, compared case-insensitively, takes the settings-config shortcut in
		/// CheckOK.
		/// </summary>
		private static readonly string SettingsUrl = "home:system/settings.curl";

		private DateTime TSLast;
		private DateTime? TSSync;
		private string Url;

		/// <summary>
		/// Static, so every WriteTime shares one config; each Get call for the settings URL
		/// replaces it with a new one.
		/// </summary>
		private static ConfigDb<object> Cfg;  // for Settings only

		public bool CheckOK()
		{
			DateTime tsnow = DateTime.Now;
			// TSLast is set only by Update and by a successful timestamp match, so this shortcut
			// covers one second after the last confirmed check.
			if ((tsnow - TSLast).TotalSeconds < 1) { return true; }     // less than a second - not checking

			// For the settings URL with a settings config loaded, a false SyncLocal is taken as
			// no change and the timestamp comparison is skipped.
			if (Fennoza.LastInstallationOK && Cfg != null && SettingsUrl.EqualsIC(Url) && !Cfg.SyncLocal()) return true;

			// A blank Url skips the lookup and returns false. Only Update moves TSSync forward, so
			// once the source's timestamp changes, this comparison keeps failing until Update is
			// called.
			if (!Url.IsBlank())
			{
				DateTime? tsvalid = TSSync;
				DateTime? tscurrent = PX.GetTime(Url);
				if (tsvalid == tscurrent) { TSLast = tsnow; return true; }
			}
			return false;
		}

		/// <summary>
		/// Stores the source's current timestamp as the synced one and restarts the one-second
		/// window.
		/// </summary>
		public void Update() { TSSync = PX.GetTime(Url); TSLast = DateTime.Now; }

		/// <summary>
		/// Document ids are checked through a "px:" URL built from the id, and Update runs right
		/// away so a new instance starts in sync.
		/// </summary>
		public static WriteTime Get(Id docid) { var mrw = new WriteTime { Url = $"px:{docid}" }; mrw.Update(); return mrw; }

		public static WriteTime Get(string url)
		{
			var mrw = new WriteTime { Url = url };
			if (url.EqualsIC(SettingsUrl)) { Cfg = new ConfigDb<object>(EFactoryData.Settings, true); }

			mrw.Update(); return mrw;
		}
	}

	public static class Theme
	{
		public static readonly Color32 ChooserBgrd = PX_.Clr(51, 51, 51);
		public static readonly Color32 ChooserText = PX_.Clr(224, 224, 230);
		public static readonly Color32 ChooserSelection = PX_.Clr(128, 128, 128);
		public static readonly Color32 TabBgrd = PX_.Clr(51, 51, 51);

		/// <summary>
		/// ScreenBgrd and TextColor have settable backing fields, so code can change them at run
		/// time; every other value here is fixed when the class initializes.
		/// </summary>
		private static Color32 mScreenBgrd = PX_.Clr(200, 200, 208);
		public static Color32 ScreenBgrd { get => mScreenBgrd; set => mScreenBgrd = value; }

		public static readonly Color32 ThumbnailBgrd = PX_.Clr(232, 232, 238);
		public static readonly Color32 IconGlowColor = PX_.Clr(64, 64, 255);
		public static readonly double IconGlowRadius = 16;

		private static Color32 mTextColor = PX_.Clr(0, 0, 0);
		public static Color32 TextColor { get => mTextColor; set => mTextColor = value; }
		public static readonly Color32 InvTextColor = PX_.Clr(224, 224, 230);
		public static readonly Color32 UnselectedTabColor = PX_.Clr(151, 151, 158);
		public static readonly Color32 DialogBgrd = PX_.Clr(184, 184, 192);

		public static readonly Color32 MainBgrd = new Color32("#C8C8D0");
		public static readonly Color32 MsgBoxBgrd = PX_.Clr(51, 51, 51);
		public static readonly Color32 MsgBoxTextColor = PX_.Clr(224, 224, 230);
		public static readonly Color32 MsgBoxHighlightTextColor = PX_.Clr(240, 240, 128);

		public static readonly Color32 ToolBorderColor = PX_.Clr(68, 68, 68);
		public static readonly Color32 ToolBgrdColor = PX_.Clr(167, 167, 167);
		public static readonly Color32 PartErrorBorder = PX_.Clr(255, 10, 0);
		public static readonly Color32 PartBorderColor = PX_.Clr(68, 68, 68);
		public static readonly Color32 PendingColor = PX_.Clr(167, 167, 167);

		public static readonly Color32 LaserColor = PX_.Clr(0, 128, 0);
		public static readonly Color32 FeedColor = Color32.Yellow;
		public static readonly Color32 PunchColor = PX_.Clr(80, 160, 80);
		public static readonly Color32 CustomPunchBgrd = PX_.Clr(173, 255, 47);
		public static readonly Color32 CustomPunchBorder = PX_.Clr(0, 255, 0);

		public static readonly Color32 PartBgrdColor = PX_.Clr(224, 224, 231);
		public static readonly Color32 SheetBgrdColor = PX_.Clr(212, 212, 220);
		public static readonly Color32 RemnantBorderColor = LaserColor;
		public static readonly Color32 RemnantBgrdColor = Color32.Gray(200);

		public static readonly Color32 SelectionColor = PX_.Clr(25, 146, 186);
		public static readonly Color32 SelectionBgrdColor = PX_.Clr(188, 217, 229);

		public static readonly Color32 ErrorTileBackground = new Color32("#ED8527").WithAlpha(55);

		public static readonly Color32 DarkSelectionColor = PX_.Clr(9, 130, 250);
		public static readonly Color32 ManuallyEditedColor = new Color32("#2CDB00");

		#region Fonts

		public static readonly string StdFont = "Segoe UI";
		public static readonly string StdFontWeight = "Normal";
		public static readonly double StdFontSize = 14;

		public static readonly string StrongFont = "Segoe UI";
		public static readonly string StrongFontWeight = "SemiBold";
		public static readonly double StrongFontSize = 14;

		public static readonly string SmallFont = "Segoe UI";
		public static readonly string SmallFontWeight = "Normal";
		public static readonly double SmallFontSize = 11;

		public static readonly string BigFont = "Segoe UI Semibold";
		public static readonly string BigFontWeight = "Normal";
		public static readonly double BigFontSize = 18;

		public static readonly string MonoFont = "Consolas";
		
		public enum EFont
		{
			Std = 0,
			Small = 1,
			Strong = 2,
			Big = 3,
			Mono = 4,
			// The names the UI library uses for these five fonts.
			Default = Std, Label = Std, Label0 = Std, Para = Std, Base = Std, UI = Std, UI10 = Std, Dlg = Std, FORM = Std, Data = Std,
			ControlFont = Std, Shape = Std, Tiny = Small, Tooltip = Small, Proportional8 = Small, CodeSmall = Mono, Heading = Big,
			Bigger = Big, Heading3 = Strong, Subhead = Strong, PropHeaderFont = Strong, SemiBold = Strong, Emphasized = Strong, UI10_Bold = Strong,
		}

		/// <summary>
		/// GetAttributes indexes this array by the enum's integer value, so the rows must stay in
		/// Std, Small, Strong, Big, Mono order; aliases go through their base value, e.g. Heading
		/// is Big and gets row 3. Strong and Mono both take StdFontSize.
		/// </summary>
		private static readonly (string font, double size, string weight)[] sFontAttributes = {
			(font: StdFont, size: StdFontSize, StdFontWeight),
			(font: SmallFont, size: SmallFontSize, SmallFontWeight),
			(font: StrongFont, size: StdFontSize, StrongFontWeight),
			(font: BigFont, size: BigFontSize, BigFontWeight),
			(font: MonoFont, size: StdFontSize, StdFontWeight)
		};

		public static (string font, double size, string weight) GetAttributes(this EFont font) => sFontAttributes[(int)font];

		#endregion
	}

	public class DwgShader : IDwgShader
	{
		private static bool DrawColored = true;
		private static readonly DwgShader mIt = new DwgShader();

		public Color32 GetColor(string tag)
		{
			if (tag.IsBlank()) { return Theme.PartBgrdColor; }
			else { return NewColor(tag); }
		}

		private static Color32 NewColor(string str)
		{
			// Starts from a fixed seed and for each character multiplies the hash by 33 (shift by
			// five plus itself) and XORs the character in, so a given tag always yields the same
			// color.
			uint hash = 352654597;
			for (int i = 0; i < str.Length; i++)
			{
				uint c = str[i];
				hash = ((hash << 5) + hash) ^ c;
			}
			// Sets the top eight bits of the hash before the color is built and softened by
			// ToPastel.
			var clr = new Color32(hash | 0xff000000);
			return clr.ToPastel();
		}

		static DwgShader()
		{
			// Runs once, subscribes to factory data changes and reads the current setting, so It
			// is correct from its first use.
			PX_.FactoryDataChanged += OnFactoryDataChanged;
			DrawColored = PX_.Env.EnableDwgColors;
		}

		private static void OnFactoryDataChanged(EFactoryData data, object arg2, object arg3)
		{
			if (data != EFactoryData.Settings) return;
			DrawColored = PX_.Env.EnableDwgColors;
		}

		/// <summary>
		/// Callers get null when colored drawing is off and must handle a missing shader.
		/// </summary>
		public static DwgShader It => DrawColored ? mIt : null;
	}
}
