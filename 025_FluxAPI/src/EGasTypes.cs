namespace Flux.API
{
    // Laser cutting machines can mix and supply different gases if more than one gas type hose is attached, this enumeration names them
    public enum EGasTypes
    {
        /// <summary>
        /// 0 means no gas was chosen; the real gases start at 1.
        /// </summary>
        Undefined = 0,

        N2    = 1,	// Typically used for aluminum up to 6mm, and/or for deep high-quality gold-colored or black oxidized stainless steel
        O2    = 2,	// Typically used for cold-rolled mild steel, but not for high quality processing; only side hoses are capable of O2
        Air   = 3,	// Noticeably darkened edges are a sign not to enable Auto-Gas with Air based pump
        Argon = 4,	// Something work sites may want
        N2O2  = 5,	// Used only in laser sources that support pulse shaping for N2/O2 mix, such as TruDisk models
    }
}
