/*
 * Registers a feature named RebootSupport. All other behavior comes from TcAppConfigFeature, and
 * the attributes bind it to its own type as a single instance.
 */
using Valdano.Annotations;
using Valdano.Annotations.Code;
using Valdano.Installation.Configuration;
using Valdano.Installation.Features;

namespace Valdano.Installation.Component.Features
{
    [BindToSelf]
    [Singleton]
    [UsedImplicitly]
    public class TcRebootFeature : TcAppConfigFeature
    {
        public TcRebootFeature(TiConfigurationManager configurationManager)
           : base(configurationManager)
        { }

        #region TiFeature implementation

        public override string Name => "RebootSupport";

        #endregion
    }
}
