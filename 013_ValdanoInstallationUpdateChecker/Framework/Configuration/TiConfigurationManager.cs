namespace Valdano.Installation.Configuration
{
	/// <summary>Settings of the installation host (switches such as features).</summary>
	public interface TiConfigurationManager
	{
		/// <summary>The setting's value, or the default when it is not set.</summary>
		string GetSetting(string name, string defaultValue);
	}
}
