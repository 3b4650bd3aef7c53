/*
 * Supplies the add-in's English UI texts and some small helpers. The static constructor hands the
 * key-to-text dictionary to XLExtensions.SetXL, and that constructor runs on first use of any
 * member, such as the empty Init. The other members stand alone: int unboxing, case-insensitive
 * string tests, splitting PascalCase into words, and recursive directory deletion that ignores
 * failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using Dradetor.API.WPF;
using Dradetor.API;

namespace EvmeTec
{
	internal static class FenmeFenExtensions {
		private static readonly Dictionary<string, string> sLanguageKVPairs = new Dictionary<string, string> {
			["MakeAssemblyJob"] = "Make Assembly job",
			["SavePart"] = "Save to Fennoza",
			["SaveAssembly"] = "Save Assembly to Fennoza",
			["ConnectionError"] = "Could not load Fennoza SolidWorks Addin. Please check the application configuration and retry.",
			["SWFennozaMatlMap"] = "SW-Fennoza mapped materials",
			["SaveAllConfig"] = "Save all configs.",
			["FennozaMaterial"] = "Fennoza Material",
			["Partname"] = "Part name",
			["Configuration"] = "Configuration",
			["SWMaterial"] = "SolidWorks Material",
			["SWFennozaFieldMap"] = "SW-Fennoza mapped fields",
			["TotalParts"] = "Total Parts",
			["SheetMetalParts"] = "Sheetmetal Parts",
			["NonSheetMetalParts"] = "Non-sheetmetal Parts",
			["ProduceUnits"] = "Units to produce",
			["FactorySettings"] = "Factory Settings",
			["NoFennozaAPILicense"] = "Unable to acquire Fennoza license."
		};

		/// <summary>
		/// Calling it does nothing except trigger the static constructor, so the texts are
		/// registered before any later lookup.
		/// </summary>
		internal static void Init() {
		}

		static FenmeFenExtensions() {
			XLExtensions.SetXL(sLanguageKVPairs);
		}

		#region Enum
		/// <summary>
		/// This is an unbox, so only boxed ints and enums whose underlying type is int convert;
		/// other types throw InvalidCastException.
		/// </summary>
		public static int ToInt(this object e) => (int)e;
		#endregion // Enum

		#region String Extensions
		public static bool EqualsIC(this string s1, string s2) {
			if (s1 == null) {
				return s2 == null;
			}
			if (s2 == null) {
				return false;
			}
			return string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase);
		}

		public static bool ContainsIC(this string s1, string s2) => s1.Contains(s2, StringComparison.OrdinalIgnoreCase);

		private static string NiceName(string s) {
			var result = new StringBuilder();

			for (int i = 0; i < s.Length; ++i) {
				char c = s[i];
				if (i == 0) {
					result.Append(c);
					continue;
				}

				if (char.IsUpper(c)) {
					// In "SheetMetalParts" each capital follows a lowercase letter, giving "Sheet
					// Metal Parts"; in "XMLFile" only F comes before a lowercase letter, so the
					// acronym stays whole as "XML File".
					bool needSpace = !char.IsUpper(s[i - 1]);
					if (i < s.Length - 1 && !char.IsUpper(s[i + 1])) {
						needSpace = true;
					}
					if (needSpace) {
						result.Append(' ');
					}
				}
				result.Append(c);
			}

			return result.ToString();
		}
		#endregion // String

		#region DirectoryInfo
		public static void DeleteDir(this string dir) {
			try {
				// The true flag removes all contents as well; any failure, including a missing
				// directory, is ignored.
				System.IO.Directory.Delete(dir, true);
			} catch {}
		}
		#endregion
	}
}
