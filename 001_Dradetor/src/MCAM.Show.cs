using MetaCAMLib;

namespace Dradetor
{
	public static partial class MCAM
	{
		/// <summary>Shows MetaCAM's window the given way.</summary>
		/// <summary>MetaCAM's own INI file (metacam.ini beside metacam.exe).</summary>
		public static IniFile GetINI() => GetINI(null);

		static void Show(IaMetaCAM mcam, EShowWin how = EShowWin.Default) => mcam.Show((int)how);
	}
}
