using System;
using Valdano.Installation.Configuration;

namespace Valdano.Installation.Features
{
	/// <summary>
	/// A feature switch read from the host's settings: the setting "Feature.&lt;Name&gt;" is
	/// true or false; a missing setting means off.
	/// </summary>
	public abstract class TcAppConfigFeature
	{
		private readonly TiConfigurationManager configurationManager;

		protected TcAppConfigFeature(TiConfigurationManager configurationManager)
		{
			this.configurationManager = configurationManager;
		}

		public abstract string Name { get; }

		public bool IsEnabled
		{
			get
			{
				var value = configurationManager.GetSetting("Feature." + Name, "false");
				return bool.TryParse(value, out var enabled) && enabled;
			}
		}
	}
}
