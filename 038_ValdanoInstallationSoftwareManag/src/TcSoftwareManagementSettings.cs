/*
 * Keeps the main window's width, height and state in a configuration section named
 * "softwareManagement" in the per-user configuration. Create opens that configuration, takes the
 * section from it and keeps the opened configuration on the instance. The properties read and
 * write the section's values under their own names. Save writes the changes back, so it needs an
 * instance made by Create, since only Create sets CurrentConfiguration.
 */
using System.Configuration;
using System.Runtime.CompilerServices;
using System.Windows;

using Valdano.Annotations;
using Valdano.Annotations.Code;

using Configuration = System.Configuration.Configuration;

namespace Valdano.Installation.SoftwareManagement.Module
{
    /// <summary>
    /// The tc software management settings.
    /// </summary>
    [StaticFactoryMethod("Create")]
    public class TcSoftwareManagementSettings : ConfigurationSection
    {
        #region Properties

        /// <summary>
        /// Gets or sets the window width.
        /// </summary>
        [ConfigurationProperty("WindowWidth", DefaultValue = 800.0, IsRequired = false)]
        public double WindowWidth
        {
            // CallerMemberName passes "WindowWidth" here, so each property name must match the
            // name in its ConfigurationProperty attribute; with no stored value, the default 800.0
            // is returned.
            get => this.Get<double>();

            set => this.Set(value);
        }

        /// <summary>
        /// Gets or sets the window height.
        /// </summary>
        [ConfigurationProperty("WindowHeight", DefaultValue = 600.0, IsRequired = false)]
        public double WindowHeight
        {
            get => this.Get<double>();

            set => this.Set(value);
        }

        /// <summary>
        /// Gets or sets the state.
        /// </summary>
        [ConfigurationProperty("WindowState", DefaultValue = WindowState.Normal, IsRequired = false)]
        public WindowState WindowState
        {
            get => this.Get<WindowState>();

            set => this.Set(value);
        }

        private System.Configuration.Configuration CurrentConfiguration { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Commit all changes.
        /// </summary>
        public void Save()
        {
            // Modified mode writes only values that changed. RefreshSection makes the next
            // ConfigurationManager read of the section load it again instead of using a cached
            // copy.
            this.CurrentConfiguration.Save(ConfigurationSaveMode.Modified);

            ConfigurationManager.RefreshSection("softwareManagement");
        }

        /// <summary>
        /// Create an application settings instance.
        /// </summary>
        /// <returns>
        /// The settings.
        /// </returns>
        [UsedImplicitly]
        public static TcSoftwareManagementSettings Create()
        {
            var currentConfiguration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal);
            // If the configuration declares no such section, GetSection returns null and the next
            // line throws.
            var settings = (TcSoftwareManagementSettings)currentConfiguration.GetSection("softwareManagement");
            settings.CurrentConfiguration = currentConfiguration;
            return settings;
        }

        private T Get<T>([CallerMemberName] string name = null) => (T)this[name];

        private void Set<T>(T value, [CallerMemberName] string name = null) => this[name] = value;

        #endregion
    }
}
