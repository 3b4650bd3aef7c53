using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Reflection;
using System.IO;
using System.Globalization;
using System.Linq;
#nullable disable
namespace Dradetor.API;
/// <summary>
/// Generic INI-file access
/// </summary>	
public sealed class INI
{
	/// <summary>
	/// Handler for memory-resident "INI"
	/// </summary>
	sealed class MemIni: Ini
	{
		/// <summary>
		/// Construct INI handler for memory-resident "INI", i.e. plain text
		/// </summary>
		/// <param name="text">INI "file" in form of k=v lines</param>
		/// <param name="section">Default section, "[..]" for none</param>
		public MemIni(IEnumerable<string> text, string section = "")
		{
			// Lines are copied, so later Set calls do not touch the caller's sequence.
			mLines = [.. text];
			Section = section;
		}

		/// <summary>
		/// Retrieves name of processed file
		/// </summary>
		public string Filename => "";

		List<string> mLines;
		/// <summary>
		/// -1 means the current section header is not in the list.
		/// </summary>
		int mnSecStart = -1;
		string mSection = "";
		/// <summary>
		/// Section name
		/// </summary>
		public string Section {
			get => mSection;
			set {
				if (mSection != value) {
					var head = "[" +
						(mSection = value) + "]";
					// Matching is a prefix test, so "[Ab" also matches a "[AbC]" line that comes
					// first.
					mnSecStart = mLines.FindIndex(
						a => a.StartsWith(head
							, StringComparison.OrdinalIgnoreCase));
				}
			}
		}

		/// <summary>
		/// Fetch setting
		/// </summary>
		/// <param name="key">Key</param>
		/// <param name="def">Default value</param>
		/// <returns>Value associated with key, def if key absent</returns>
		public string GetS(string key, string def)
		{
			/// <summary>Remove leading and trailing quote chars</summary>
			string Unquote(string u)
			{
				if (u.Length >= 2) {
					var ch0 = u[0];
					var ch1 = u[^1];
					if (ch0 == ch1)
						if (ch0 == '"' || ch0 == '\'')
							return u[1..^1];
				}
				return u;
			}

			if (mnSecStart != -1) {
				// Keys are matched case-insensitively as "KEY=" with no space before the equals
				// sign.
				key = key.ToUpper() + "=";
				for (var i = mnSecStart + 1; i < mLines.Count; i++) {
					string sLine = mLines[i];
					if (sLine.StartsWith('['))
						break;
					if (sLine.StartsWith(key
							, StringComparison.CurrentCultureIgnoreCase)) {
						var value = sLine[key.Length..];
						// Everything after the first ';' is a comment, even inside quotes.
						var ndx = value.IndexOf(';');
						if (ndx != -1)
							value = value[..ndx];
						return Unquote(value.Trim());
					}
				}
			}
			return def;
		}
		/// <summary>
		/// Fetch a whole section
		/// </summary>
		/// <param name="section">Section name</param>
		/// <returns>Dictionary of all entries in section</returns>
		public Dictionary<string, string> GetSection(string section)
		{
			var oReturn = new Dictionary<string, string>();
			var sSavedSec = Section;
			try {
				Section = section;
				for (var i = mnSecStart + 1; i < mLines.Count; ++i) {
					var s = mLines[i].Trim();
					if (s.StartsWith('['))
						break;          // Stop at next new section
					if (!s.StartsWith(';')) {
						var j = s.IndexOf('=');
						if (j != -1) {
							var sValue = s[(j + 1)..];
							sValue = sValue.Trim();
							if (sValue.StartsWith("\"")
									&& sValue.EndsWith("\"")
									&& sValue.Length >= 2)
								sValue = sValue[1..(sValue.Length - 1)].Trim();
							oReturn[s[..j]] = sValue;
						}
					}
				}
			} finally {
				// The previous section is restored even when the read throws.
				Section = sSavedSec;
			}
			return oReturn;
		}
		/// <summary>
		/// Store item in INI file
		/// </summary>
		/// <param name="key">Key</param>
		/// <param name="value">Value</param>
		public void Set(string key, object value)
		{
			// Unchanged? skip
			if (value != null) {
				string sValue = value?.ToString() ?? "";
				// Writing an identical non-empty value is a no-op; a null value deletes the key.
				if (sValue != "" && sValue == GetS(key, ""))
					return;
			}
			// Need to make file section if not there yet
			if (mnSecStart == -1) {
				// A blank line separates a new section from existing text.
				if (mLines.Count > 0)
					mLines.Add("");
				mnSecStart = mLines.Count;
				mLines.Add("[" + mSection + "]");
			}
			// Search section for key
			int nKeyIdx = -1;
			string sKeyEq = key.ToUpper() + "=";
			string sNew = $"{key}={value ?? ""}";
			// New keys go after the last non-blank line of the section, ahead of any trailing
			// blank lines.
			int nLastNonblank = mnSecStart;
			for (int i = mnSecStart + 1; i < mLines.Count; ++i) {
				var sLineUpper = mLines[i].ToUpper();
				if (sLineUpper.StartsWith("["))
					break;        // New section
				else if (sLineUpper.StartsWith(sKeyEq)) {
					mLines[i] = sNew;
					nKeyIdx = i;
					break;
				} else if (!string.IsNullOrWhiteSpace(sLineUpper))
					nLastNonblank = i;
			}
			//Act appropriately... replace, insert or remove
			var bDelete = (value == null);
			// Delete only when the key exists; insert only when it is absent; otherwise it was
			// replaced in the loop.
			if (bDelete == (nKeyIdx >= 0)) {
				if (bDelete) // Delete
					mLines.RemoveAt(nKeyIdx);
				else        // Insert
					mLines.Insert(nLastNonblank + 1, sNew);
			}
		}
	}

	/// <summary>
	/// Handler to access INI file
	/// </summary>
	sealed class FileIni: Ini
	{
		/// <summary>
		/// 1,048,576 UTF-16 chars for a whole section.
		/// </summary>
		private const uint BufLen = 1048576;
		private const string KERNEL32 = "kernel32.dll";
		[DllImport(KERNEL32, CharSet = CharSet.Unicode)]
		public static extern uint GetPrivateProfileSection(
				string section,
				nint pstr,
				uint nSize,
				string file);
		/// <summary>
		/// Get .ini file string
		/// <para>Ref: msdn.microsoft.com/en-us/library/ms724353(VS.85).aspx</para>
		/// <para>www.pinvoke.net/default.aspx/kernel32/GetPrivateProfileString.html</para>
		/// </summary>
		/// <param name="section">Section name</param>
		/// <param name="key">Key name</param>
		/// <param name="def">Default value</param>
		/// <param name="retVal">StringBuilder to receive result</param>
		/// <param name="size">StringBuilder buffer size</param>
		/// <param name="file">INI file name</param>
		/// <returns>Characters copied to retVal, 0 on failure</returns>
		[DllImport(KERNEL32, CharSet = CharSet.Unicode)]
		public static extern int GetPrivateProfileString(
				string section,
				string key,
				string def,
				StringBuilder retVal,
				int size,
				string file);
		/// <summary>
		/// Store .ini file string
		/// <para>Ref: msdn.microsoft.com/en-us/library/ms724348(VS.85).aspx</para>
		/// <para>www.pinvoke.net/default.aspx/kernel32/WritePrivateProfileString.html</para>
		/// </summary>
		/// <param name="section">Section name</param>
		/// <param name="key">Key name</param>
		/// <param name="val">String value</param>
		/// <param name="file">INI file name</param>
		/// <returns>True if success, false if not</returns>
		[DllImport(KERNEL32, CharSet = CharSet.Unicode)]
		public static extern bool WritePrivateProfileString(
				string section,
				string key,
				string val,
				string file);
		/// <summary>
		/// Construct INI handler with no section
		/// </summary>
		/// <param name="filename">File path</param>
		public FileIni(string filename) : this(filename, "")
		{
		}
		/// <summary>
		/// Construct INI handler
		/// </summary>
		/// <param name="filename">File path</param>
		/// <param name="section">Section to use</param>
		public FileIni(string filename, string section)
		{
			Filename = filename;
			Section = section;
		}

		/// <summary>
		/// Retrieves name of processed file
		/// </summary>
		public string Filename { get; }

		StringBuilder mStr = new StringBuilder(256);
		string mSection = "";
		/// <summary>
		/// Section name
		/// </summary>
		public string Section {
			get => mSection;
			set => mSection = value;
		}

		/// <summary>
		/// Fetch setting
		/// </summary>
		/// <param name="key">Key</param>
		/// <param name="def">Default value</param>
		/// <returns>Value associated with key, def if key absent</returns>
		public string GetS(string key, string def)
		{
			mStr.Clear();
			// Values are limited to 254 characters plus the terminator; an empty stored value
			// gives def.
			if (0 < GetPrivateProfileString(Section, key, def, mStr, 255, Filename))
				return mStr.ToString();
			else
				return def;
		}

		/// <summary>
		/// Fetch a whole section
		/// </summary>
		/// <param name="section">Section name</param>
		/// <returns>Dictionary of all entries in section</returns>
		public Dictionary<string, string> GetSection(string section)
		{
			nint pStr = Marshal.AllocCoTaskMem((int)BufLen * 2);
			try {
				Dictionary<string, string> oReturn = [];
				// The section comes back as null-terminated "key=value" strings; nLen counts
				// characters.
				uint nLen = GetPrivateProfileSection(section, pStr, BufLen, Filename);
				if (nLen > 0) {
					int pos = 0;
					do {
						var s = Marshal.PtrToStringUni(pStr + pos) ?? string.Empty;
						// Splits at the first '=' only, so a value may itself contain '='.
						var pair = s.Split('=', 2);
						if (pair.Length == 2)
							oReturn[pair[0]] = pair[1];
						// 2 bytes per UTF-16 char, hence multiply by 2
						pos += 2 * (s.Length + 1);
					} while (pos < 2 * nLen);
				}
				return oReturn;
			} finally {
				Marshal.FreeCoTaskMem(pStr);
			}
		}

		/// <summary>
		/// Store item in INI file
		/// </summary>
		/// <param name="key">Key</param>
		/// <param name="value">Value</param>
		public void Set(string key, object value)
		{
			string sValue = value != null ? value.ToString() : null;
			// A null value is written as an empty string, not removed.
			WritePrivateProfileString(Section, key,
				sValue ?? "", Filename);
		}
	}
	/// <summary>
	/// Interface for INI-access
	/// </summary>
	private interface Ini
	{
		/// <summary>
		/// Retrieves name of processed file
		/// </summary>
		string Filename { get; }
		/// <summary>
		/// Section name
		/// </summary>
		string Section { get; set; }
		/// <summary>
		/// Fetch setting
		/// </summary>
		/// <param name="key">Key</param>
		/// <param name="def">Default value</param>
		/// <returns>Value associated with key, def if key absent</returns>
		string GetS(string key, string def);
		/// <summary>
		/// Fetch a whole section
		/// </summary>
		/// <param name="section">Section name</param>
		/// <returns>Dictionary of all entries in section</returns>
		Dictionary<string, string> GetSection(string section);
		/// <summary>
		/// Store item in INI file
		/// </summary>
		/// <param name="key">Key</param>
		/// <param name="value">Value</param>
		void Set(string key, object value);
	}
	/// <summary>
	/// Either file-backed or in-memory, picked by the constructor.
	/// </summary>
	Ini mIni;

	public INI(string filename)
		: this(filename, "")
	{
	}
	/// <summary>
	/// Construct handler for .ini file
	/// </summary>
	/// <param name="filename">File to access</param>
	/// <param name="section">Section</param>
	public INI(string filename, string section)
	{
		mIni = new FileIni(filename, section);
	}
	/// <summary>
	/// Construct handler for memory-resident "INI"
	/// </summary>
	/// <param name="text">List of strings comprising INI "file"</param>
	/// <param name="section">initial section</param>
	public INI(IEnumerable<string> text, string section="")
	{
		mIni = new MemIni(text, section);
	}

	/// <summary>
	/// Retrieves name of processed file
	/// </summary>
	public string Filename => mIni.Filename;

	/// <summary>
	/// Set INI section, "[..]" for none
	/// </summary>
	/// <param name="sect">Section to use going forward</param>
	/// <returns>Self</returns>
	public INI this[string sect] { get { mIni.Section = sect; return this; } }

	/// <summary>
	/// Section name
	/// </summary>
	public string Section { get => mIni.Section; set => mIni.Section = value; }
	/// <summary>
	/// Set INI section
	/// </summary>
	/// <param name="section">Section to use going forward</param>
	/// <returns>Self</returns>
	public INI SetSection(string section)
	{
		mIni.Section = section;
		return this;
	}

	/// <summary>
	/// Fetch setting, string values
	/// </summary>
	/// <param name="key">Key</param>
	/// <returns>Value associated with key, empty string if key absent</returns>
	public string GetS(string key) => mIni.GetS(key, "");
	/// <summary>
	/// Fetch setting, string values
	/// </summary>
	/// <param name="key">Key</param>
	/// <param name="def">Default value</param>
	/// <returns>Value associated with key, def if key absent</returns>
	public string GetS(string key, string def) => mIni.GetS(key, def);
	/// <summary>
	/// Fetch a whole section
	/// </summary>
	/// <param name="section">Section name</param>
	/// <returns>Dictionary of all entries in section</returns>
	public Dictionary<string, string> GetSection(string section) => mIni.GetSection(section);
	/// <summary>
	/// Fetch setting, int values
	/// </summary>
	/// <param name="key">Key</param>
	/// <param name="def">Default value</param>
	/// <returns>Value associated with key, def if key absent</returns>
	public int GetN(string key, int def)
	{
		string s = GetS(key);
		// Decimal is tried first, then a "0x" hex form, for example "0x1F" gives 31.
		if (int.TryParse(s, out int nVal))
			return nVal;
		else if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
				&& int.TryParse(s.AsSpan(2), NumberStyles.HexNumber
						, NumberFormatInfo.CurrentInfo, out nVal))
			return nVal;
		else
			return def;
	}
	/// <summary>
	/// Fetch setting, int values
	/// </summary>
	/// <param name="key">Key</param>
	/// <returns>Value associated with key, 0 if key absent</returns>
	public int GetN(string key) => GetN(key, 0);
	/// <summary>
	/// Fetch setting, double values
	/// </summary>
	/// <param name="key">Key</param>
	/// <param name="def">Default value</param>
	/// <returns>Value associated with key, def if key absent</returns>
	public double GetD(string key, double def)
		=> double.TryParse(GetS(key), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double dVal) ? dVal : def;
	/// <summary>
	/// Fetch setting, double values
	/// </summary>
	/// <param name="key">Key</param>
	/// <returns>Value associated with key, 0 if key absent</returns>
	public double GetD(string key) => GetD(key, 0.0);
	/// <summary>
	/// Fetch setting, single values
	/// </summary>
	/// <param name="key">Key</param>
	/// <param name="def">Default value</param>
	/// <returns>Value associated with key, def if key absent</returns>
	public float GetF(string key, float def)
		=> float.TryParse(GetS(key), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out float fVal) ? fVal : def;
	/// <summary>
	/// Fetch setting, float values
	/// </summary>
	/// <param name="key">Key</param>
	/// <returns>Value associated with key, 0 if key absent</returns>
	public float GetF(string key) => GetF(key, 0.0f);

	/// <summary>
	/// Store item in INI file
	/// </summary>
	/// <param name="key">Key</param>
	/// <param name="value">Value</param>
	public INI Set(string key, object value)
	{
		mIni.Set(key, value);
		return this;
	}

	/// <summary>
	/// Loads INI from embedded resource
	/// </summary>
	/// <param name="resourceKey">Resource key as in e.g. "MyApp.Res.MyApp.ini"</param>
	/// <returns>Initialized INI object</returns>
	public static INI FromResource(string resourceKey) {
		// A missing resource gives an empty INI in which every lookup returns its default.
		return new INI(Load(resourceKey));

		static IEnumerable<string> Load(string resKey) {
			var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resKey);
			if (stream != null)
				using (var reader = new StreamReader(stream))
					while (reader.ReadLine() is string line)
						yield return line;
		}
	}
}
