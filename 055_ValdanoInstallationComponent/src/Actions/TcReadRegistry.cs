/*
 * Reads one registry value during the prepare phase and stores it as text in an installation
 * property. The hive and key come from required expanded attributes, and the view and value name
 * from optional ones. A missing key or value sets the property to an empty string instead of
 * failing, and multi-string values are joined into one string.
 */
namespace Valdano.Installation.Component.Actions
{
    using System.Xml.Linq;
    using CompatibilityHelpers;
    using Microsoft.Win32;
    using Valdano.Annotations;
    using Valdano.Installation.Component.Interface;
    using Valdano.Installation.Component.Interface.Actions;
    using Valdano.Installation.Component.Interface.Services;
    using Valdano.Installation.Interfaces.Services;
    using Valdano.Installation.Interfaces.XmlHelpers;
    using Valdano.Installation.Log;
    using Valdano.Wrappers.System.Win32;

    [TcActionAttribute("ReadRegistry")]
    public class TcReadRegistry : TcAction, TiPreparableAction
    {
        private readonly IRegistryKey registryKeyWrapper;

        public TcReadRegistry(
            [NotNull] TiLogger logger,
            [NotNull] TiPackageInstaller installationController,
            [CanBeNull] TiStringExpander stringExpander,
            [NotNull] XElement self,
            [NotNull] IRegistryKey registryKeyWrapper)
            : base(logger, installationController, stringExpander, self)
        {
            this.registryKeyWrapper = registryKeyWrapper;
        }

        public void Prepare()
        {
            // The property name is taken literally, without expansion, while the other attributes
            // are expanded first.
            var property = this.GetAttribute("Property", true);
            var view = this.GetExpandedAttribute("View").AsRegistryView();
            var root = this.GetExpandedAttribute("Root", true).AsRegistryHive();
            var subKeyPath = this.GetExpandedAttribute("Key", true);
            var value = this.GetExpandedAttribute("Value");

            // The key is opened read-only in the requested view, so on 64-bit Windows a 32-bit
            // view reads the redirected registry branch.
            var key = this.registryKeyWrapper.OpenBaseKey(root, view).OpenSubKey(subKeyPath, false);
            if (key == null)
            {
                this.Logger.Info("Registry key ({2}) {0}\\{1} was not found", root, subKeyPath, view);
                // A missing key is logged at Info level, not as an error, and leaves an empty
                // property.
                this.Properties.Set(property, string.Empty);
                return;
            }

            var currentValue = key.GetValue(value);
            if (currentValue == null)
            {
                this.Logger.Info("Registry value ({2}) {0}\\{1}\\{3}  was not found", root, subKeyPath, view, value);
                this.Properties.Set(property, string.Empty);
                return;
            }

            string propertyValue;
            // Multi-string entries are joined with the two literal characters backslash and zero
            // from the verbatim string, e.g. {"a","b"} becomes a\0b; every other kind goes through
            // ToString.
            if (key.GetValueKind(value) == RegistryValueKind.MultiString)
            {
                propertyValue = string.Join(@"\0", (string[])currentValue);
            }
            else
            {
                propertyValue = currentValue.ToString();
            }

            this.Logger.Info("Read value ({2}) {0}\\{1}\\{3}: {4}", root, subKeyPath, view, value, propertyValue);
            this.Properties.Set(property, propertyValue);
        }
    }
}
