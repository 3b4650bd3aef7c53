/*
 * Declares a proximity status base and two segment status classes; their constructors take intents
 * or commands but keep nothing.
 */
namespace Flux
{
    internal abstract class ProximityStatusBase
    {
        protected ProximityStatusBase()
        {
        }
    }

    internal class SwingProximitySegStatus
    {
        public SwingProximitySegStatus(FanCmdIntentBase intent, double proximityTilt)
        {
        }

    }

    internal class SwivelProximitySegStatus
    {
        public SwivelProximitySegStatus(FanCmd fanCmd)
        {
        }
    }
}
