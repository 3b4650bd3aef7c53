/*
 * Wraps one INI file for reading and writing through the Windows private-profile functions. Single
 * values come from GetS, which GetN, GetD and GetF parse, and Set writes them back. GetSection
 * reads a whole section into a dictionary. Each call goes to the file directly, so nothing is
 * cached between calls.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Dradetor;

/// <summary>
/// The section is per-instance state. The indexer and SetSection change it for every later call on
/// the same instance, including the shared DradetorEnvironment.Ini.
/// </summary>
public class INI {
    /// <summary>
    /// The buffer size in characters for GetSection. The allocation is twice this many bytes
    /// because the buffer is read as UTF-16.
    /// </summary>
    const uint BufLen = 1048576;
    public INI(string filename) : this(filename, "") { }
    private readonly StringBuilder mStr = new StringBuilder(256);

    public INI(string filename, string section) {
        Filename = filename;
        Section = section;
    }

    public string Filename { get; set; }

    public INI this[string sect] {
        get {
            this.Section = sect;
            return this;
        }
    }

    public string Section {
        get => mSection;
        set => mSection = value;
    }

    private string mSection = "";

    public INI SetSection(string section) {
        Section = section;
        return this;
    }

    public string? GetS(string key) {
        return GetS(key, "");
    }

    public string? GetS(string key, string? def) {
        mStr.Clear();
        // At most 254 characters come back, so longer values are cut short. An empty value or a
        // missing key returns def.
        if (SafeNativeMethods.GetPrivateProfileString(Section, key, def, mStr, 255, Filename) > 0) {
            return mStr.ToString();
        }

        return def;
    }

    public Dictionary<string, string> GetSection(string section) {
        // The memory is allocated here and always freed in the finally block, including on the
        // early return for an empty section.
        nint data = Marshal.AllocCoTaskMem((Int32)BufLen * 2);
        try {
            Dictionary<string, string> output = new Dictionary<string, string>();
            uint bytesread = SafeNativeMethods.GetPrivateProfileSection(
              section,  //Section name
              data,     //Pointer to the address buffer
              BufLen,   //The size of the buffer
              Filename  //The path of the INI file
            );
            if (bytesread == 0) {
                return output;
            }

            int i = 0;
            do {
                string str = Marshal.PtrToStringUni(data + i)!;
                // A line with no '=' is skipped, and a key that appears twice keeps the later
                // value.
                string[] kv = str.Split(new[] { '=' }, 2);
                // Splits at the first '=' only, so a value may itself contain '='.
                if (kv.Length == 2) {
                    output[kv[0]] = kv[1];
                }

                // Each entry ends with a null character and the buffer holds 2 bytes per
                // character, so for "a=1" the offset advances by (3 + 1) * 2 = 8 bytes. The loop
                // stops once the offset reaches the count returned by the native call, doubled to
                // bytes.
                i += (str.Length + 1) << 1;
            } while (i < (bytesread << 1));

            return output;
        } finally {
            Marshal.FreeCoTaskMem(data);
        }
    }

    public int GetN(string key, int def) {
        string? s = GetS(key);
        // Decimal is tried first and then a "0x" prefix, so "0x1F" gives 31. Anything else,
        // including a missing key, gives def.
        if (int.TryParse(s, out int result)) {
            return result;
        }

        if (s!.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) {
            if (int.TryParse(s.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out result)) {
                return result;
            }
        }

        return def;
    }

    public int GetN(string key) {
        return GetN(key, 0);
    }

    public double GetD(string key, double def) {
        // This parses with the current culture, unlike DradetorEnvironment.ParseD.
        if (double.TryParse(GetS(key), out double result)) {
            return result;
        }

        return def;
    }

    public double GetD(string key) {
        return GetD(key, 0.0);
    }

    public float GetF(string key, float def) {
        // Like GetD, this parses with the current culture.
        if (float.TryParse(GetS(key), out float result)) {
            return result;
        }

        return def;
    }

    public float GetF(string key) {
        return GetF(key, 0f);
    }

    public INI Set(string key, object? value) {
        string? s = value?.ToString();
        // Passing a null value sends null to WritePrivateProfileString, which removes the key. The
        // same INI is returned so that calls can be chained.
        SafeNativeMethods.WritePrivateProfileString(Section, key, s, Filename);
        return this;
    }
}
