using System;
using System.Configuration;

namespace Valdano.Installation.Configuration
{
	/// <summary>
	/// Settings from the appSettings of the application's .config file; an environment variable
	/// of the same name (dots as underscores, e.g. Feature_RebootSupport) overrides them.
	/// </summary>
	public class TcConfigurationManager : TiConfigurationManager
	{
		public string GetSetting(string name, string defaultValue)
		{
			return Environment.GetEnvironmentVariable(name.Replace('.', '_'))
				?? ConfigurationManager.AppSettings[name]
				?? defaultValue;
		}
	}
}
