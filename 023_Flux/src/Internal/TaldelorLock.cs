using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Xml;
using Taldelor.Key;

#pragma warning disable IDE1006
namespace Flux.Internal;

/// <summary>This class encapsulates the Taldelor licensing mechanism. Observe that there is a "global" instance, accessible through
///  <see cref="TaldelorLock.It"/>, that is used to grant or deny access to TBend functionalities.</summary>
public class TaldelorLock
{
    #pragma warning restore
    /// <summary>
    /// The key handle is opened in GetMask and closed in Release; Take and IsMCValid query whatever
    /// key state GetMask left open.
    /// </summary>
    private readonly Key mKey = new();
    private readonly string mProgram = "TecZoneBend";
    private readonly List<int> mMacIDs = [];
    private static TaldelorLock? sIt;

    /// <summary>
    /// Static cache of the parsed licence file, shared by all instances; once set, even to an empty
    /// array, the file is never read again in this process.
    /// </summary>
    private static string[]? mTaldelorLic;

    /// <summary>
    /// Dongle item codes for features; CORE_DEMO, LASER, PUNCH and SCRIPT are not queried in
    /// GetMask.
    /// </summary>
    private const int CORE = 50001;
    private const int CORE_DEMO = 50000;
    private const int FOLD = 50002;
    private const int BEND = 50003;
    private const int LASER = 50004;
    private const int PUNCH = 50005;
    private const int SCRIPT = 50011;
    private const int HOOPS = 50006;
    private const int BATCH = 50007;
    private const int TSO = 50008;

    /// <summary>Returns the instance of the global singleton <see cref="TaldelorLock"/>, creating it if necessary.</summary>
    public static TaldelorLock It => sIt ?? (sIt = new TaldelorLock());

    public TaldelorLock()
    {
    }

    /// <summary>The serial number for the current key.</summary>
    public int SerialNo
    {
        get
        {
            // Reads the serial straight from the key object, so the value depends on whether
            // GetMask has opened the key.
            return mKey.SerialNumber.ToInt();
        }
    }

    ///<summary>The expiry date, formatted as "yyyy MMM dd" for the current key, or an empty string if not found.</summary>
    public string Expiry
    {
        get
        {
            // The key stores the date as "yyyyMMdd" in invariant culture, e.g. "20251231" becomes
            // "2025 Dec 31"; the output month name follows the current culture.
            if (DateTime.TryParseExact(mKey.ExpirationDate, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                                       System.Globalization.DateTimeStyles.None, out var expirationDate))
                return expirationDate.ToString("yyyy MMM dd");
            // An unparsable or missing date yields an empty string rather than an exception.
            return "";
        }
    }

    public bool Release()
    {
        mKey.CloseKey(mProgram);
        return true;
    }

    /// <summary>Calculates the feature mask that corresponds to the current key.</summary>
    public EFeature GetMask()
    {
        try
        {
            // Any failure to open the key denies every feature, including FLAVOR_TALDELOR, because
            // the method returns before the flavour bit is set.
            mKey.OpenKey(null!, Environment.UserName, mProgram, 2024, "v44", new List<int> { 55 });
        }
        catch
        {
            return 0;
        }
        var mask = EFeature.None;
        // Every other feature is gated on CORE; without it, only the flavour bit is returned.
        var core = Take(CORE);
        if (core) mask |= EFeature.Core;
        if (core)
        {
            if (Take(BEND))
                mask |= EFeature.Bend | EFeature.BendCell;
            if (Take(FOLD))
                mask |= EFeature.Fold;
            if (Take(HOOPS))
                mask |= EFeature.Hoops;
            if (Take(TSO))
                mask |= EFeature.BendTSO;
            if (Take(BATCH))
                mask |= EFeature.Batch;
        }
        // The flavour bit is always set once the key has opened, even when no feature item is
        // present.
        mask |= EFeature.FLAVOR_TALDELOR;
        return mask;
    }

    /// <summary>Overwrite of Taldelor.Key.Kay.AreProtectionsAvailable that takes only a single product code.</summary>
    /// <remarks>This function returns true for all specified item codes that correspond to protections owned by the licensee
    /// and actually installed in the protection device. Since a license can be simulated through registry settings WIbuUnit
    /// items might be checked against a real Wibu dongle or against a simulated one. In any case, if the license is not
    /// valid this method returns false.</remarks>
    public bool Take(int productCode)
    {
        // The library checks a list of codes; a one-element array is passed, so only index 0 of
        // the result is meaningful.
        var available = mKey.AreProtectionsAvailable(new int[] { productCode });
        return available[0];
    }

    /// <summary>
    /// Maps machine families to dongle item codes. Several families share a code, such as the four
    /// B36 entries on 50583, so one dongle item can unlock all of them.
    /// </summary>
    private static Dictionary<EPost, int> sPosts = new()
    {
        [EPost.TBC5030_B27] = 50551,
        [EPost.TBC5030_B33] = 50500,

        [EPost.TBC7030_B32] = 50501,
        [EPost.TBC7030_B34] = 50552,

        [EPost.TBC7020_B37] = 50566,
        [EPost.TBC7030_B43] = 50569,

        [EPost.TRUBEND_1066] = 50515,
        [EPost.TRUBEND_1100] = 50516,
        [EPost.TRUBEND_B41] = 50567,
        [EPost.TRUBEND_B42] = 50565,

        [EPost.TRUBEND_2100_B35] = 50564,

        [EPost.TRUBEND_3066] = 50517,
        [EPost.TRUBEND_3120] = 50518,
        [EPost.TRUBEND_3180] = 50519,
        [EPost.TRUBEND_3066_B26] = 50520,
        [EPost.TRUBEND_3100_B26] = 50521,
        [EPost.TRUBEND_3170_B26] = 50522,
        [EPost.TRUBEND_3170_B40] = 50561,
        [EPost.TRUBEND_3066_B40] = 50562,
        [EPost.TRUBEND_3100_B40] = 50563,
        [EPost.TRUBEND_3000_B38] = 50587,

        [EPost.TRUBEND_5050] = 50502,
        [EPost.TRUBEND_5085] = 50503,
        [EPost.TRUBEND_5130] = 50504,
        [EPost.TRUBEND_5170] = 50505,
        [EPost.TRUBEND_5230] = 50506,
        [EPost.TRUBEND_5320] = 50507,
        [EPost.TRUBEND_5085_B23] = 50508,
        [EPost.TRUBEND_5130_B23] = 50509,
        [EPost.TRUBEND_5170_B23] = 50510,
        [EPost.TRUBEND_5230_B23] = 50511,
        [EPost.TRUBEND_5320_B23] = 50512,
        [EPost.TRUBEND_5130_B23_BM] = 50553,
        [EPost.TRUBEND_5130_B23_BM150] = 50554,
        [EPost.TRUBEND_5320_B23_BM] = 50555,
        [EPost.TRUBEND_5320_B23_BM150] = 50556,
        [EPost.TRUBEND_5170_B23_BM] = 50557,
        [EPost.TRUBEND_5170_B23_BM150] = 50558,
        [EPost.TRUBEND_5230_B23_BM] = 50559,
        [EPost.TRUBEND_5230_B23_BM150] = 50560,

        [EPost.TRUBEND_7018] = 50513,
        [EPost.TRUBEND_7036] = 50514,
        [EPost.TRUBEND_7036_B28] = 50523,
        [EPost.TRUBEND_7050_B28] = 50524,

        [EPost.TRUBEND_8230] = 50538,
        [EPost.TRUBEND_8320] = 50546,
        [EPost.TRUBEND_8400] = 50536,
        [EPost.TRUBEND_8500] = 50540,
        [EPost.TRUBEND_8600] = 50541,
        [EPost.TRUBEND_8800] = 50542,
        [EPost.TRUBEND_81000] = 50543,

        [EPost.VARIOPRESS_100] = 50574,
        [EPost.VARIOPRESS_130] = 50544,
        [EPost.VARIOPRESS_170] = 50575,
        [EPost.VARIOPRESS_230] = 50576,
        [EPost.VARIOPRESS_300] = 50577,
        [EPost.VARIOPRESS_400] = 50578,
        [EPost.VARIOPRESS_500] = 50545,
        [EPost.VARIOPRESS_600] = 50579,
        [EPost.VARIOPRESS_800] = 50580,
        [EPost.VARIOPRESS_1000] = 50581,
        [EPost.VARIOPRESS_1250] = 50582,

        [EPost.TRUBEND_8230_TANDEM] = 50547,
        [EPost.TRUBEND_8320_TANDEM] = 50549,
        [EPost.TRUBEND_8230_TANDEM_B36] = 50585,
        [EPost.TRUBEND_8400_TANDEM] = 50550,
        [EPost.TRUBEND_8400_TANDEM_B36] = 50585,
        [EPost.TRUBEND_8500_TANDEM] = 50539,
        [EPost.TRUBEND_81250_TANDEM] = 50586,

        [EPost.TRUMABEND_C60] = 50525,
        [EPost.TRUMABEND_C110] = 50526,
        [EPost.TRUMABEND_V50] = 50529,
        [EPost.TRUMABEND_V85] = 50530,
        [EPost.TRUMABEND_V130] = 50531,
        [EPost.TRUMABEND_V170] = 50532,
        [EPost.TRUMABEND_V200] = 50533,
        [EPost.TRUMABEND_V230] = 50534,
        [EPost.TRUMABEND_V320] = 50535,

        [EPost.RALLERIX_EASYFORM] = 50573,

        [EPost.TRUBEND_8230_B36] = 50583,
        [EPost.TRUBEND_8320_B36] = 50583,
        [EPost.TRUBEND_8400_B36] = 50583,
        [EPost.TRUBEND_8600_B36] = 50583
    };

    /// <summary>
    /// Only tells whether a family has a dongle code in the table, not whether the dongle holds it.
    /// </summary>
    public bool IsMCKnown(EPost family) => sPosts.ContainsKey(family);

    /// <summary>The return value is used to decide whether the MC can be made available.</summary>
    /// <remarks>This local list <see cref="mMacIDs"/> is used to cache the result of the cumbersome calculation below.</remarks>
    public bool IsMCValid(int idMC)
    {
        // Build the list of ids, if it is empty
        if (mMacIDs.Count == 0)
        {
            // Licence lines have the form "id;code", one per machine id, as built in
            // GetTaldelorLicContent.
            var licLtks = GetTaldelorLicContent();
            // Tie MC ids to Wibu item codes
            var known = new Dictionary<EPost, bool>();
            // Manifest rows with fewer than 17 comma-separated fields are skipped; field 0 is the
            // machine id and field 14 the family name.
            foreach (var line in MiscExtensions1.ReadAllLines(BA.OpenRead("mc:manifest.txt")))
            {
                var items = line.Trim().SplitCSV(',');
                if (items.Length < 17) continue;
                var id = items[0].ToInt();
                // An unparsable family name leaves the default value, which is handled like
                // UNDEFINED, so the id is looked up in the signed licence file.
                Enum.TryParse(items[14], out EPost family);
                if (family == EPost.UNDEFINED)
                {
                    // Find Wibu code in Lanteklic
                    var item_ = 0;
                    foreach (var item in licLtks)
                    {
                        var items_ = item.SplitCSV(';');
                        // Only the first licence line naming this id is used; its second field is
                        // the item code to test on the dongle.
                        if (items_[0].SplitCSV(',').Any(v => v.ToInt() == id))
                        {
                            item_ = items_[1].ToInt();
                            break;
                        }
                    }

                    // Ids absent from the licence file, or with item code 0, are never added.
                    if (item_ != 0)
                    {
                        var valid_ = Take(item_);
                        if (valid_) mMacIDs.Add(id);
                    }
                }
                else
                { // Collect markets known in the EPost enumerator
                    // Cached result from an earlier row of the same family; the dongle is still
                    // queried again below.
                    if (known.TryGetValue(family, out var valid) && valid) mMacIDs.Add(id);

                    var valid_ = sPosts.TryGetValue(family, out var item) && Take(item);
                    // Families missing from sPosts are recorded as invalid.
                    known[family] = valid_;
                    if (valid_) mMacIDs.Add(id);
                }
            }
        }

        // Return true if this MC type is available
        return mMacIDs.Contains(idMC) || mMacIDs.Contains(1000 /*Main.AvailableMC*/);
    }

    public string? GetWibu(int idMC)
    {
        // Known MC from Builder
        var mc = Machine.Available.Where(m => m.Id.ToInt() == idMC).FirstOrDefault();
        // Machines known to the builder are resolved through sPosts; a family absent from the
        // table yields "0", not null.
        if (mc != null)
        {
            sPosts.TryGetValue(mc.EPost, out var wibu);
            return wibu.ToString();
        }

        // Unknown MC, read from TaldelorLic
        var licLtks = GetTaldelorLicContent();
        // Otherwise the first licence line whose id list contains idMC supplies the code; null
        // means no source knows the machine.
        foreach (var item in licLtks)
        {
            var items = item.SplitCSV(';');
            if (items[0].SplitCSV(',').Any(v => v.ToInt() == idMC))
                return items[1];
        }
        return null;
    }

    private static string[] GetTaldelorLicContent()
    {
        // Each failure path stores an empty array, so error 8579 or 8580 is reported only once per
        // process.
        if (mTaldelorLic is null)
        {
            // Locate lanteklic.ltk
            var exe = (Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).Location;
            // The licence file is expected beside the entry assembly, falling back to the calling
            // assembly when there is no entry assembly.
            var fileLic = Path.Combine(Path.GetDirectoryName(exe)!, "lanteklic.ltk");
            if (!BA.ExistsRead(fileLic))
            {
                FX.Out(EOut.Error, 8579);
                return mTaldelorLic = [];
            }

            // Read content
            XDocument doc;
            try
            {
                doc = XDocument.Load(fileLic);
            }
            catch
            {
                FX.Out(EOut.Error, 8580);
                return mTaldelorLic = [];
            }

            // Separate signature from content
            var sgn = doc.Descendants("Signature").First();
            byte[] signature = Convert.FromBase64String(sgn.Value);
            // The signature element must be removed before serialising, because the signed bytes
            // are the document without it.
            sgn.Remove();

            // Convert content to XML with no tabs
            var sw = new StringWriter();
            // XmlTextWriter without indentation reproduces the exact byte sequence that was
            // signed; any change in formatting or encoding here makes every valid licence fail
            // verification.
            var xw = new XmlTextWriter(sw);
            doc.Descendants("TaldelorLic").First().WriteTo(xw);
            xw.Flush();
            var toSign = System.Text.Encoding.UTF8.GetBytes(sw.ToString());

            // Load public RSA key
            var pRSA = RSA.Create();
            try
            {
                // Only the public key is embedded, so the licence can be verified here but not
                // produced.
                pRSA.FromXmlString(@"<RSAKeyValue><Modulus>yoiWU/HTpxe9X74iHqWCa4lQle9lrHoq+Br8RZ2JZ/FhlqyX+TpQxD9l9xh1D1t8gA4keTMGYbEzZla6NE5N6VFcx8QFCK2eGfD44nVHogmMNzZvKMe/mul1yo3jI6IJQO0RgUM0R406Xts9tPSZnizZlMUEZCuM8+55XsQghJmlvXl79WnBtz5eg70B1zCxZvyG+mmUEdYlBx67za3AjAleyQnvhnd7Vk013Sn4rMPMtA/VQ6LooaZQEuhct44aEBKYjJJwyJ3et3lruIMJuL7wMj2ipnebwyIo2q4iMNPU5sWcIKAGVjym3cunMIJwv88hqcWwp39t6IwOP/VgdM08h7VmsNdKUVyzWUj7rr8soER9UNrNTvy5g5huWD6Uw4ClMYfDH9IPCoMeV+kyDsvBOxAo+oJZfiFj7f6AkAV2uL0WGV2RFCaJXQVTQGPib4roBwChn3L1WK76nS7YK4+/4rpDJiGwRn3is1sqCTBcfTFBcYPXidvskRtydRnF</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");

                // Verify the signature
                if (!pRSA.VerifyData(toSign, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                {
                    // A bad signature is reported with the same code as an unreadable file.
                    FX.Out(EOut.Error, 8580);
                    return mTaldelorLic = [];
                }

                // Load XDocument to array of strings
                var items = doc.Descendants("machine").Select(
                            m => new {
                                Ids = m.Element("ids")?.Value,
                                Model = m.Element("code")?.Value,
                            });
                // Each "ids" value may list several comma-separated ids. For example, ids "7,9"
                // with code 50600 give "7;50600" and "9;50600".
                return mTaldelorLic = items.SelectMany(item => item.Ids!.Split(',').Select(id => id + ";" + item.Model)).ToArray();
            } finally {
                // The RSA object is disposed on every path out of the try, including the early
                // return.
                pRSA.Dispose();
            }
        }
        return mTaldelorLic;
    }
}
