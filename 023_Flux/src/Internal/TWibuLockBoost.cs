/*
 * Grants features and machine families (EPost values) by taking numbered lock slots through the
 * inherited Take. GetMask first tries the demo slot and then, depending on which Permit flag is
 * set, takes the bend or laser slots, adding that flavor's standard features whatever the outcome.
 * IsMCValid maps a family to its slot through sPosts and caches the answer per family, so each
 * family's slot is taken at most once per instance. GetWibu finds a machine by its numeric ID and
 * returns its slot number as text.
 */
namespace Flux.Internal;

using System.Collections.Generic;
using System.Linq;

internal class TWibuLockBoost : TWibuLock
{
    /// <summary>
    /// Caches false results as well as true, so a refused family is never tried again.
    /// </summary>
    private Dictionary<EPost, bool> mMCValid = new Dictionary<EPost, bool>();
    const int BOOST_DEMO = 15000;
    const int BOOST = 15001;
    const int BEND = 15009;
    const int TSO = 15012;
    const int HOOPS = 15020;
    const int LASER = 15021;

    /// <summary>
    /// Example: with BoostTZBend set, the demo slot taken and TSO not taken, the result is
    /// Core|Fold|Bend|BendCell|Batch plus Report|CAD2D|Valdano|UI|GripperTool, without BendTSO.
    /// </summary>
    public override EFeature GetMask(EFlavor flavor)
    {
        EFeature ret = 0;

        // The demo result is kept in the inherited mDemo and stands in only for the BEND or BOOST
        // slot, never for TSO, HOOPS or LASER.
        mDemo = Take(BOOST_DEMO, false);
        if (Permit.BoostTZBend)
        {
            if (Take(BEND, true) || mDemo)
            {
                ret |= EFeature.Core | EFeature.Fold | EFeature.Bend | EFeature.BendCell | EFeature.Batch;
                if (Take(TSO, true))
                    ret |= EFeature.BendTSO;
                if (Take(HOOPS, true))
                    ret |= EFeature.Hoops;
            }
            // These features are added on the bend path even when neither BEND nor the demo was
            // taken.
            ret |= EFeature.Report | EFeature.CAD2D | EFeature.Valdano | EFeature.UI | EFeature.GripperTool;
        }
        else if (Permit.BoostTZLaser)
        {
            if (Take(BOOST, true) || mDemo)
            {
                ret |= EFeature.Core;
                if (Take(LASER, true))
                    ret |= EFeature.Laser;
            }

            // FLAVOR_BOOST is added on the laser path whatever the slots gave.
            ret |= EFeature.FLAVOR_BOOST;
        }

        // If neither Permit flag is set, the mask is 0.
        return ret;
    }

    /// <summary>
    /// A family counts as known when it has a slot entry, and no slot is taken to check it.
    /// </summary>
    public override bool IsMCKnown(EPost family) => sPosts.ContainsKey(family);

    public override bool IsMCValid(EPost family)
    {
        if (mMCValid.TryGetValue(family, out bool permit))
            return permit;

        // A family with no entry is refused without calling Take, and that refusal is cached too.
        permit = sPosts.TryGetValue(family, out int lock_id) && Take(lock_id, true);
        return mMCValid[family] = permit;
    }

    /// <summary>
    /// Several families share one slot number: all four B36 singles use 32081, and both tandem B36
    /// entries use 32083. Each family still caches its own result.
    /// </summary>
    static Dictionary<EPost, int> sPosts = new Dictionary<EPost, int>()
    {
        { EPost.TBC5030_B27, 32506 },
        { EPost.TBC5030_B33, 32500 },
        { EPost.TBC7030_B32, 32501 },
        { EPost.TBC7030_B34, 32505 },
        { EPost.TBC7020_B37, 32507 },
        { EPost.TBC7030_B43, 32509 },
        { EPost.TRUBEND_1066, 32001 },
        { EPost.TRUBEND_1100, 32002 },
        { EPost.TRUBEND_B41, 32077 },
        { EPost.TRUBEND_B42, 32076 },
        { EPost.TRUBEND_2100_B35, 32073 },
        { EPost.TRUBEND_3066, 32003 },
        { EPost.TRUBEND_3120, 32005 },
        { EPost.TRUBEND_3180, 32007 },
        { EPost.TRUBEND_3066_B26, 32040 },
        { EPost.TRUBEND_3100_B26, 32004 },
        { EPost.TRUBEND_3170_B26, 32006 },
        { EPost.TRUBEND_3170_B40, 32072 },
        { EPost.TRUBEND_3066_B40, 32074 },
        { EPost.TRUBEND_3100_B40, 32075 },
        { EPost.TRUBEND_3000_B38, 32084 },
        { EPost.TRUBEND_5050, 32008 },
        { EPost.TRUBEND_5085, 32009 },
        { EPost.TRUBEND_5130, 32011 },
        { EPost.TRUBEND_5170, 32013 },
        { EPost.TRUBEND_5230, 32015 },
        { EPost.TRUBEND_5320, 32017 },
        { EPost.TRUBEND_5085_B23, 32010 },
        { EPost.TRUBEND_5130_B23, 32012 },
        { EPost.TRUBEND_5170_B23, 32014 },
        { EPost.TRUBEND_5230_B23, 32016 },
        { EPost.TRUBEND_5320_B23, 32018 },
        { EPost.TRUBEND_5085_B23_BM, 32082 },
        { EPost.TRUBEND_5130_B23_BM, 34065 },
        { EPost.TRUBEND_5130_B23_BM150, 34064 },
        { EPost.TRUBEND_5320_B23_BM, 34066 },
        { EPost.TRUBEND_5320_B23_BM150, 34067 },
        { EPost.TRUBEND_5170_B23_BM, 34068 },
        { EPost.TRUBEND_5170_B23_BM150, 34069 },
        { EPost.TRUBEND_5230_B23_BM, 34070 },
        { EPost.TRUBEND_5230_B23_BM150, 34071 },
        { EPost.TRUBEND_7018, 32019 },
        { EPost.TRUBEND_7036, 32020 },
        { EPost.TRUBEND_7050_B28, 32060 },
        { EPost.TRUBEND_7036_B28, 32061 },
        { EPost.TRUBEND_8230, 32022 },
        { EPost.TRUBEND_8320, 32023 },
        { EPost.TRUBEND_8400, 32024 },
        { EPost.TRUBEND_8500, 32025 },
        { EPost.TRUBEND_8600, 32026 },
        { EPost.TRUBEND_8800, 32027 },
        { EPost.TRUBEND_81000, 32021 },
        { EPost.VARIOPRESS_100, 32028 },
        { EPost.VARIOPRESS_130, 32029 },
        { EPost.VARIOPRESS_170, 32030 },
        { EPost.VARIOPRESS_230, 32031 },
        { EPost.VARIOPRESS_300, 32032 },
        { EPost.VARIOPRESS_400, 32033 },
        { EPost.VARIOPRESS_500, 32034 },
        { EPost.VARIOPRESS_600, 32035 },
        { EPost.VARIOPRESS_800, 32036 },
        { EPost.VARIOPRESS_1000, 32037 },
        { EPost.VARIOPRESS_1250, 32038 },
        { EPost.TRUBEND_8230_TANDEM, 32502 },
        { EPost.TRUBEND_8320_TANDEM, 32503 },
        { EPost.TRUBEND_8230_TANDEM_B36, 32083 },
        { EPost.TRUBEND_8400_TANDEM, 32504 },
        { EPost.TRUBEND_8400_TANDEM_B36, 32083 },
        { EPost.TRUBEND_8500_TANDEM, 32063 },
        { EPost.TRUBEND_81250_TANDEM, 32508 },
        { EPost.TRUMABEND_C60, 32041 },
        { EPost.TRUMABEND_C110, 32043 },
        { EPost.TRUMABEND_V50, 32047 },
        { EPost.TRUMABEND_V85, 32048 },
        { EPost.TRUMABEND_V130, 32049 },
        { EPost.TRUMABEND_V170, 32050 },
        { EPost.TRUMABEND_V200, 32051 },
        { EPost.TRUMABEND_V230, 32052 },
        { EPost.TRUMABEND_V320, 32053 },
        { EPost.RALLERIX_EASYFORM, 36022 },
        { EPost.TRUBEND_8230_B36, 32081 },
        { EPost.TRUBEND_8320_B36, 32081 },
        { EPost.TRUBEND_8400_B36, 32081 },
        { EPost.TRUBEND_8600_B36, 32081 },
        { EPost.L15, 24036 },
        { EPost.L20, 24022 },
        { EPost.L32, 24028 },
        { EPost.L3030S, 24021 },
        { EPost.L4030S, 24027 },
        { EPost.L46, 24015 },
        { EPost.L49, 24023 },
        { EPost.L50, 24029 },
        { EPost.L52, 24039 },
        { EPost.L53, 24045 },
        { EPost.L54, 24051 },
        { EPost.L56, 24040 },
        { EPost.L57, 24046 },
        { EPost.L66, 24034 },
        { EPost.L68, 24041 },
        { EPost.L69, 24047 },
        { EPost.L70, 24030 },
        { EPost.L72, 24017 },
        { EPost.L75, 24026 },
        { EPost.L76_5030, 24042 },
        { EPost.L76_5040, 24048 },
        { EPost.L76_5060, 24052 },
        { EPost.L77, 24025 },
        { EPost.L79, 24031 },
        { EPost.L81_3030, 24063 },
        { EPost.L81_3040, 24064 },
        { EPost.L81_3060, 24006 },
        { EPost.L82, 24060 },
        { EPost.L88_1030, 24069 },
        { EPost.L88_1040, 24070 },
        { EPost.L88_1060, 24071 },
        { EPost.L90, 24076 },
        { EPost.L92_1030, 24077 },
        { EPost.L92_1060, 24081 },
        { EPost.L94_1030, 24086 },
        { EPost.L94_1040, 24087 },
        { EPost.L94_1060, 24088 },
        { EPost.L95_3030, 24089 },
        { EPost.L95_3040, 24090 },
        { EPost.L95_3060, 24091 },
        { EPost.L95_3080, 24092 },
        { EPost.L99_1030, 24094 },
        { EPost.L111, 24098 },
        { EPost.L95BC, 24099 },
    };

    /// <summary>
    /// Returns null when no machine in Machine.Available has this ID. Otherwise the first match is
    /// used, and a family missing from sPosts yields "0", since TryGetValue leaves permit at 0.
    /// </summary>
    public static string? GetWibu(int idMC)
    {
        var mc = Machine.Available.Where(m => m.Id.ToInt() == idMC).FirstOrDefault();
        if (mc != null)
        {
            sPosts.TryGetValue(mc.EPost, out int permit);
            return permit.ToString();
        }
        return null;
    }
}
