/*
 * Reads and writes INI-style key/value data through one facade that forwards every call to a
 * backend chosen by the constructor. FileIni works on a file through the Windows private-profile
 * functions, and MemIni parses and edits a list of lines held in memory. The facade keeps a
 * current section inside the backend, and the indexer and SetSection change it and return the same
 * object, so every earlier reference also sees the new section. GetN, GetD and GetF each read the
 * raw string through GetS and fall back to a default when parsing fails. FromResource feeds MemIni
 * with the lines of an embedded resource.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System;

namespace Dradetor.API
{
	public sealed class INI
	{
		private Ini mIni;

		public INI(string filename) : this(filename, "") { }
		public INI(string filename, string section) => mIni = new FileIni(filename, section);
		public INI(IEnumerable<string> text, string section = "") => mIni = new MemIni(text, section);

		public string Filename => mIni.Filename;

		/// <summary>
		/// Assigns the section and yields this same instance, so ini["A"] and ini["B"] are one
		/// object whose section is whichever was set last.
		/// </summary>
		public INI this[string sect] => (mIni.Section = sect, this).Item2;


		public string Section
		{
			get { return mIni.Section; }
			set { mIni.Section = value; }
		}

		public INI SetSection(string section)
		{
			mIni.Section = section;
			return this;
		}

		public string GetS(string key) => mIni.GetS(key, "");
		public string GetS(string key, string def) => mIni.GetS(key, def);

		public Dictionary<string, string> GetSection(string section) => mIni.GetSection(section);

		#region Methods

		public int GetN(string key, int def)
		{
			var value = GetS(key);

			// Decimal is tried first with the current culture, and only if that fails is a 0x
			// prefix read as hex: "0x1F" gives 31, and "0xFFFFFFFF" gives -1 because HexNumber
			// parsing fills all 32 bits. Anything else, including a missing key read as an empty
			// string, yields def.
			if (int.TryParse(value, out var result))
				return result;

			if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
			{
				if (int.TryParse(value.AsSpan(2), NumberStyles.HexNumber, null, out result))
					return result;
			}

			return def;
		}

		public int GetN(string key) => GetN(key, 0);

		public double GetD(string key, double def)
		{
			// Invariant culture with thousands separators, so "1,234.5" reads as 1234.5 whatever
			// the machine locale; unparsable or empty text yields def.
			return double.TryParse(GetS(key), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var result) ? result : def;
		}

		public double GetD(string key) => GetD(key, 0.0);

		public float GetF(string key, float def)
		{
			return float.TryParse(GetS(key), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var result) ? result : def;
		}

		public float GetF(string key) => GetF(key, 0f);

		public INI Set(string key, object value)
		{
			mIni.Set(key, value);
			return this;
		}

#endregion

		#region Resource Loader

		public static INI FromResource(string resourceKey)
		{
			return new INI(Load(resourceKey));
		}

		/// <summary>
		/// Lazy iterator: the stream opens only when enumerated, and MemIni's ToList drains it at
		/// once, so it is disposed before the constructor returns. A missing resource yields no
		/// lines, giving an empty in-memory INI.
		/// </summary>
		static IEnumerable<string> Load(string resKey)
		{
			using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resKey))
			{
				if (stream == null)
					yield break;
				using (var sr = new StreamReader(stream))
				{
					string line;
					while ((line = sr.ReadLine()) != null)
						yield return line;
				}
			}
		}
		#endregion

		private sealed class FileIni : INI.Ini
		{
			/// <summary>
			/// 1,048,576 UTF-16 chars for a whole section.
			/// </summary>
			const uint BufLen = 1048576;

			const string KERNEL32 = "kernel32.dll";

			[DllImport(KERNEL32, CharSet = CharSet.Unicode)]
			public static extern uint GetPrivateProfileSection(string section, IntPtr pstr, uint nSize, string file);

			[DllImport(KERNEL32, CharSet = CharSet.Unicode)]
			public static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string file);

			[DllImport(KERNEL32, CharSet = CharSet.Unicode)]
			public static extern bool WritePrivateProfileString(string section, string key, string val, string file);

			public FileIni(string filename) : this(filename, "") { }

			public FileIni(string filename, string section)
			{
				Filename = filename;
				Section = section;
			}

			StringBuilder mStr = new StringBuilder(256);
			string mSection = "";

			public string Filename { get; private set; }
			public string Section
			{
				get { return mSection; }
				set { mSection = value; }
			}

			public string GetS(string key, string def)
			{
				mStr.Clear();
				// A return of 0 means no characters were copied, so a key present with an empty
				// value also gives def; the size 255 caps the value at 254 characters plus the
				// terminator.
				return GetPrivateProfileString(Section, key, def, mStr, 255, Filename) > 0 ? mStr.ToString() : def;
			}

			public Dictionary<string, string> GetSection(string section)
			{
				//limit the buffer we create
				const uint BufLen = 1048576;

				//ask for a buffer that might be big enough
				IntPtr buffer = Marshal.AllocCoTaskMem((int)BufLen * 2);

				try
				{
					Dictionary<string, string> result = new Dictionary<string, string>();

					//get the results of the API call
					uint uiReturnedCountOrLength = GetPrivateProfileSection(section, buffer, BufLen, Filename);

					//if we got no data, exit here
					if (uiReturnedCountOrLength == 0)
						return result;

					// The API returns a count of characters without the final extra zero, while
					// index counts bytes, hence the factors of 2. Example: "a=1\0b=2\0\0" returns
					// 8, each 3-character entry advances index by 8 bytes, and after the second
					// entry index is 16 = 2 * 8, so the loop ends.
					int index = 0;
					//results are a bunch of zero-terminated strings, the last one ends in two zeros
					//knowing the address of the buffer and the max length of it we know how to deference the memory
					do
					{
						//dref the memory
						string memStr = Marshal.PtrToStringUni(buffer + index) ?? string.Empty;
						string[] args = memStr.Split('=', 2);
						// Splits at the first '=' only, so a value may itself contain '='.
						if (args.Length == 2)
							result[args[0]] = args[1];

						//add in the string length and terminating zero char to the pointer
						index += 2 * (memStr.Length + 1);
					} while (index < (2 * uiReturnedCountOrLength));

					//return results
					return result;
				}
				finally
				{
					//free the buffer
					Marshal.FreeCoTaskMem((IntPtr)buffer);
				}
			}

			public void Set(string key, object value)
			{
				var valStr = value?.ToString();
				WritePrivateProfileString(Section, key, valStr ?? "", Filename);
			}
		}

		/// <summary>
		/// Edits change only this list of lines. mnSecStart is the index of the current section's
		/// header line, or -1 when the header is absent, and every lookup scans from the line after
		/// it up to the next line starting with '['.
		/// </summary>
		private sealed class MemIni : Ini
		{
			public MemIni(IEnumerable<string> text, string section = "")
			{
				mLines = text.ToList();
				Section = section;
			}

			List<string> mLines;

			public string Filename => "";

			int mnSecStart = -1;

			string mSection = "";

			public string Section
			{
				get { return mSection; }
				set
				{
					if (mSection != value)
					{
						var head = "[" + (mSection = value) + "]";
						mnSecStart = mLines.FindIndex(a => a.StartsWith(head, StringComparison.OrdinalIgnoreCase));
					}
				}
			}

			public string GetS(string key, string def)
			{
				if (mnSecStart != -1)
				{
					string Unquote(string str)
					{
						if (str.Length >= 2)
						{
							var a = str[0];
							var b = str[str.Length - 1];
							if (a == b)
							{
								if (a == '"' || a == '\'')
									return str[1..^1];
							}
						}

						return str;
					}

					// The key is matched as a case-insensitive prefix "KEY=", so no space may sit
					// before the '='. Example: the line Name="abc" ; note gives "abc" plus a space
					// after cutting at ';', then abc after trimming and unquoting.
					key = key.ToUpper() + "=";
					for (int i = mnSecStart + 1; i < mLines.Count; i++)
					{
						var ln = mLines[i];
						if (ln.StartsWith('['))
							break;

						if (ln.StartsWith(key, StringComparison.CurrentCultureIgnoreCase))
						{
							var r = ln[key.Length..];
							var cmt = r.IndexOf(';');
							if (cmt != -1)
								r = r[..cmt];

							return Unquote(r.Trim());
						}
					}
				}
				return def;
			}

			public Dictionary<string, string> GetSection(string section)
			{
				var dic = new Dictionary<string, string>();
				// Section is switched to the requested one for the scan, and the finally restores
				// the previous one, so mnSecStart ends as it was even if parsing throws.
				var oldSection = Section;
				try
				{
					Section = section;
					// start at the next line after section start
					for (var i = mnSecStart + 1; i < mLines.Count; ++i)
					{
						var line = mLines[i].Trim();
						if (line.StartsWith("["))
						{
							break;
						}
						else if (line.StartsWith(";"))
						{
							continue;
						}

						// find assignment operator
						var eqPos = line.IndexOf('=');
						if (eqPos == -1)
							continue;

						// get key and value
						var key = line[..eqPos];
						var val = (line.Length >= (eqPos + 1)) ? line[(eqPos + 1)..] : "";

						val = val.Trim();
						// trim quotes
						if (val.StartsWith("\"") && val.EndsWith("\"") && val.Length >= 2)
						{
							val = val[1..^1].Trim();
						}

						dic[key] = val;
					}
				}
				finally
				{
					Section = oldSection;
				}
				return dic;
			}

			public void Set(string key, object value)
			{
				if (value != null)
				{
					// do not write to file if value is same
					var valStr = value?.ToString() ?? "";
					var oldVal = GetS(key, "");
					if (valStr != "" && valStr == oldVal)
						return;
				}

				if (mnSecStart == -1)
				{
					if (mLines.Count > 0)
						mLines.Add("");
					mnSecStart = mLines.Count;
					mLines.Add("[" + mSection + "]");
				}

				var iKey = -1;
				var upperKey = key.ToUpper() + "=";
				var newLine = key + "=" + (value ?? "");
				var ins = mnSecStart;
				for (int i = mnSecStart + 1; i < mLines.Count; i++)
				{
					var ln = mLines[i].ToUpper();
					if (ln.StartsWith("["))
						break;

					if (ln.StartsWith(upperKey))
					{
						mLines[i] = newLine;
						iKey = i;
						break;
					}

					if (!string.IsNullOrWhiteSpace(ln))
						ins = i;
				}

				// A set value with a found key was already overwritten above. A set value with an
				// absent key is inserted after the section's last non-blank line. A null value
				// with a found key removes that line, and a null value with an absent key changes
				// nothing.
				if ((value == null) == (iKey >= 0))
				{
					if (value == null)
					{
						mLines.RemoveAt(iKey);
					}
					else
						mLines.Insert(ins + 1, newLine);
				}
			}
		}
		private interface Ini
		{
			string Filename { get; }
			string Section { get; set; }

			string GetS(string key, string def);

			Dictionary<string, string> GetSection(string section);

			void Set(string key, object value);
		}

	}
}
