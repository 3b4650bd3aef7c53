/*
 * Prepare-phase action that fills a property from outside the current context. It tries three
 * sources in order. First comes the stored install state of the package named by Source. Next the
 * parent property context, if one exists. Last it accepts a value already set locally. Only when
 * all three fail does it throw.
 */
using System.Xml.Linq;
using CompatibilityHelpers;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Interfaces.Services.Inventory;
using Valdano.Installation.Log;

namespace Valdano.Installation.Component.Actions
{
    [TcAction("Import")]
    public class TcImport : TcAction, TiPreparableAction
    {
        readonly TiInstallStateReader installStateReader;

        public TcImport(
            TiLogger logger,
            TiPackageInstaller installationController,
            TiStringExpander stringExpander,
            TiInstallStateReader installStateReader,
            XElement self)
            : base(logger, installationController, stringExpander, self)
        {
            this.installStateReader = installStateReader;
        }

        public void Prepare()
        {
            // Property is the name of the Property to import.
            var property = GetAttribute("Property", needed: true);
            // Source defines the package the property should be imported from.
            var source = GetAttribute("Source");

            object result;

            // import from state data
            if (!string.IsNullOrWhiteSpace(source))
            {
                // On success the value is set locally and no other source is tried.
                if (installStateReader.TryGetPropertyValue(property, source, out result))
                {
                    Properties.Set(property, result);
                    return;
                }
                
                // On failure the code does not stop; it goes on to the parent-context lookup.
                Logger.Warn("Property '{1}' could not be imported from package {0}. Using default: string.Empty;", source, property);
            }

            // This step is tried only when the properties have a parent; otherwise control goes
            // straight to the local check.
            if (Properties.HasParent())
            {
                if (Properties.Import(property))
                {
                    return;
                }
                Logger.Warn("There is no parent context. Property {0} will keep its current value.", new object[] { property });
            }

            // assert that property is defined
            if (Properties.TryGetValue(property, out result))
            {
                // A value that is already set counts as success, and only a warning is logged.
                Logger.Warn("Property {0} was not found in parent context. It will keep its current value of {1}.", new object[] { property, result });
            }
            else
            {
                // Reached only when Source, the parent and the local context all lack the
                // property.
                throw new TcPropertyNotFoundException("Property " + property + " is not set and there was no parent context to import it from.");    
            }
        }
    }
}
