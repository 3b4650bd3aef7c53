/*
 * Reads per-machine NC options and a subprogram number counter from the machine's post.ini,
 * falling back to defaults when the file cannot be opened. NextSubNumber hands out numbers that
 * wrap within SubNoRange, and assigning it writes the counter back to that ini file.
 */
using System;

namespace Flux;

public class NcPref
{
    private static readonly object slock = new object();
    public readonly bool ReturnHome = true;

    public readonly bool UseM200;
    public readonly bool UseM200Subs;
    private String mIniPath;
    private int mNextSubNumber;

    public NcPref(String macID)
    {
        var stm = BA.OpenRead($"mc:{macID}/post.ini");

        if (stm != null)
        {
            var file = new IniFile(stm.ReadAllLines(), "Options");
            this.UseM200 = file.GetB("UseM200", false);
            this.UseM200Subs = file.GetB("UseM200Subs", false);
            this.ReturnHome = file.GetB("ReturnHome", true);
            file.Section = "Data";
            this.mNextSubNumber = file.GetN("NextSubNumber", 11000);

            var range = file.GetDRange("SubNoRange");
            // A range whose Min equals Max is ignored, and 11000 to 90000 is kept.
            this.mSubNoRange = range.Min == range.Max ? this.mSubNoRange : range;
            this.mIniPath = stm.GetFilename();
        }
        else
        {
            if (!BA.Testing)
            {
                var machDir = FX.DataDir + "\\Machine\\" + macID;
                mIniPath = machDir + "\\post.ini";
            }
            // The field initializer of mSubNoRange runs before this body, so the counter starts at
            // 11000.
            mNextSubNumber = (int)mSubNoRange.Min;
        }
    }

    DRange mSubNoRange = new DRange(11000, 90000);

    public Int32 NextSubNumber
    {
        get
        {
            // Each read advances first, so a stored 11000 yields 11001; a value past Max wraps to
            // Min.
            this.mNextSubNumber++;

            if (this.mNextSubNumber > this.mSubNoRange.Max)
                this.mNextSubNumber = (int)this.mSubNoRange.Min;

            return this.mNextSubNumber;
        }
        set
        {
            if (!BA.Testing)
                SaveMachineNcSettings("NextSubNumber", --value);
        }
    }

    void SaveMachineNcSettings(string key, object value)
    {
        // The static lock serializes ini writes across all instances.
        lock (slock)
        {
            var file = new IniFile(mIniPath, "Data");
            file.Set(key, value);
        }
    }
}
