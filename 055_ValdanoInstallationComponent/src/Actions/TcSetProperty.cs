/*
 * Sets a named property during preparation, taking the value from the expanded Value attribute or,
 * when that is absent, from the element's expanded text.
 */
using System.Xml.Linq;
using Valdano.Installation.Component.Interface;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;
using Valdano.Installation.Interfaces.Services;
using Valdano.Installation.Log;

namespace Valdano.Installation.Component.Actions
{
    [TcAction("Set")]
    public class TcSetProperty : TcAction, TiPreparableAction
    {
        public TcSetProperty(
            TiLogger logger,
            TiPackageInstaller installationController,
            TiStringExpander stringExpander,
            XElement self)
            : base(logger, installationController, stringExpander, self)
        {
        }

        public void Prepare()
        {
            var property = GetAttribute("Property");
            var value = GetExpandedAttribute("Value", false);

            // Only a null result falls back to the element text, so an empty Value attribute still
            // sets an empty value.
            if (value == null)
                value = StringExpander.ExpandString(Self.Value, Properties);

            Properties.Set(property, value);
        }
    }
}
