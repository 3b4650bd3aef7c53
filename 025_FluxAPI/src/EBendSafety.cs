namespace Flux.API
{
    // This enumeration describes bend safety options w/in/out of contours
    public enum EBendSafety
    {
        /// <summary>
        /// Values 0 to 10 are explicit; each Stop variant pairs with the mode before it.
        /// </summary>
        AutoCompute = 0,            // Choose automatically
        Normal      = 1,            // Uses the standard safety value (50mm)
        Box         = 2,            //   or optional/low depth (35mm) at overhangs
        NormalStop  = 3,            // Stop at safety position
        BoxStop     = 4,
        None        = 5,            // Use config file settings
        NoneStop    = 6,
        Gauge       = 7,
        GaugeStop   = 8,
        BoxGauge    = 9,
        BoxGaugeStop = 10
    }
}
