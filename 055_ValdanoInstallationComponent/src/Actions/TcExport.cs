/*
 * During preparation, marks one property of the current property context for export to its parent
 * context and logs the value it carries at that moment. If there is no parent context, the export
 * is skipped with a warning and preparation goes on.
 */
using System;
using System.Xml.Linq;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Log;

namespace Valdano.Installation.Component.Actions
{    
    /// <summary>
    /// This Action exports a property of a child context to its parent context.
    /// </summary>
    [TcAction("Export")]
    public class TcExport : TcAction, TiPreparableAction
    {
        public TcExport(TiLogger logger, TiPackageInstaller installationController, TiStringExpander stringExpander,
                       XElement self)
            : base(logger, installationController, stringExpander, self)
        {
        }

        public void Prepare()
        {
            // Property is required and holds the name of the property itself, so it is read with
            // GetAttribute rather than GetExpandedAttribute.
            string property = GetAttribute("Property", true);

            if (!Properties.HasParent())
            {
                Logger.Warn("There is no parent context. Property {0} will not be exported.", property);
            }
            else
            {

                Properties.Export(property);
                // The value is read after the export call purely for the log entry.
                Logger.Info("Property {0} will be exported to parent with value \"{1}\"", property, Properties.Get<object>(property));
            }
        }
    }
}
