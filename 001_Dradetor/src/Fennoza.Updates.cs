using System.Diagnostics;
using Dradetor.Net;

namespace Dradetor
{
	public partial class Fennoza
	{
		/// <summary>
		/// Has the server pack the updates for the apps installed here and hands the package to the
		/// updater, which closes the running apps, installs it and restarts. No package means there
		/// is nothing newer to install.
		/// </summary>
		private static bool DoApplyUpdates()
		{
			var (res, data) = DB.Server.Do(EDo.DownloadUpdates, BA.GetInstalledApps(true).ToB());
			if (res != ERes.Ok)
				return false;
			if (data.IsBlank())
				return true;
			var pkg = Path.Combine(Path.GetTempPath(), "FennozaUpdate.zip");
			File.WriteAllBytes(pkg, data);
			return Process.Start(BA.UpdateApp, $"-ApplyUpdates \"{pkg}\"") != null;
		}
	}
}
