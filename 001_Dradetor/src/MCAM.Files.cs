namespace Dradetor
{
	public static partial class MCAM
	{
		/// <summary>The MetaCAM configuration files: (full path, key under the MetaCAM folder, timestamp).</summary>
		internal static IEnumerable<(string, string, int)> ConfigFiles => MConfig.Cfg.Files;
	}
}
