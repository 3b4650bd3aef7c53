using System;
using System.IO;

namespace Valdano.Installation.Configuration
{
	/// <summary>
	/// The folder of the installation data (inventory, install states, history, fix order):
	/// CommonApplicationData\VALDANO\Installation\Data, or the folder named by the environment
	/// variable VALDANO_INSTALLATION_DATA.
	/// </summary>
	public class TcDataDirectoryPathService
	{
		public const string EnvironmentVariable = "VALDANO_INSTALLATION_DATA";

		private static readonly TcDataDirectoryPathService instance = new TcDataDirectoryPathService();

		public static TcDataDirectoryPathService GetInstance() => instance;

		/// <summary>The data folder; it is created first when asked to.</summary>
		public string GetDataDirectory(bool create)
		{
			var directory = Environment.GetEnvironmentVariable(EnvironmentVariable);
			if (string.IsNullOrEmpty(directory))
			{
				directory = Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VALDANO"), "Installation"), "Data");
			}
			if (create)
				Directory.CreateDirectory(directory);
			return directory;
		}
	}
}
