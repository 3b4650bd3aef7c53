/*
 * Declares two numeric code sets: EPool numbers 1 to 4, and EProducts, whose hex values fall in
 * groups where related entries sit next to each other, such as Flux and FluxPost.
 */
using Locking.API;

namespace Locking
{
    public enum EPool
    {
        IMM    = 1,
        USMM   = 2,
        FAS    = 3,
        VALDANO = 4,
    }

    public enum EProducts
    {
        /// <summary>
        /// None is zero, so a default EProducts value means no product.
        /// </summary>
        None         = 0,
        Aegis        = 0x01,
        AegisPermit  = 0x02,
        LicensePool  = 0x03,

        MetaCAM      = 0x64,
        MCAMAddin    = 0x65,

        RA           = 0xC8,

        Enterprise   = 0x12c,

        Flux         = 0x1f4,
        FluxPost     = 0x1f5,

        Fennoza       = 0x3e8,
        MCAMPost     = 0x3e9,

        Acme         = 0x7D0,
        AcmeTools    = 0x7D1,
        AcmePost     = 0x7D2,

        Vulcan       = 0x834
    }

}
