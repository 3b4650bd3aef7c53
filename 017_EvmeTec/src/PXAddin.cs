// Solidworks Addin Code
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

using Microsoft.Win32;

using Dradetor.API.WPF;

namespace EvmeTec
{
	public class PXAddin : IDradetorInterface {
		#region Static

		public static void PXDisconnect() {
		}

		/// <summary>
		/// Removes this add-in's CommandManager and toolbar entries from HKEY_CURRENT_USER for each
		/// SolidWorks version listed under HKEY_LOCAL_MACHINE; any exception ends the whole scan
		/// silently.
		/// </summary>
		public static void UnRegisterStuff(string guid) {
			try {
				// Puts the GUID in braced form before the case-insensitive comparison with each
				// ModuleName value.
				if (!guid.StartsWith("{")) {
					guid = "{" + guid + "}";
				}
				var hKLM = Registry.CurrentUser;
				string[] versions = GetInstalledVersions();
				foreach (string ver in versions) {
					if (string.IsNullOrEmpty(ver)) {
						continue;
					}

					var paths = new List<string>();
					using (var key = hKLM.OpenSubKey($"Software\\SolidWorks\\{ver}\\User Interface")) {
						if (key == null) {
							continue;
						}

						var candidates = "CommandManager|Custom API Toolbars".Split('|').Select(x => key.OpenSubKey(x)).Where(x => x != null).ToList();
						// Depth-first walk that uses the list as a stack; a matching key is
						// recorded and its children are not searched.
						while (candidates.Count > 0) {
							var subkey = candidates.Last();
							candidates.RemoveAt(candidates.Count - 1);
							if (subkey.GetValueNames().Count(x => x.Equals("ModuleName", StringComparison.OrdinalIgnoreCase)) > 0 &&
								subkey.GetValue("ModuleName").ToString().Equals(guid, StringComparison.OrdinalIgnoreCase)) {
								// ToString returns the full name starting with HKEY_CURRENT_USER,
								// and that root is stripped below because DeleteSubKeyTree takes a
								// path relative to the opened root key.
								paths.Add(subkey.ToString());
								continue;
							}

							var subkeys = subkey.GetSubKeyNames();
							if (subkeys.Length > 0) {
								candidates.AddRange(subkeys.Select(x => subkey.OpenSubKey(x)).Where(x => x != null));
							}
							subkey.Close();
						}
					}

					// Keys are deleted only after the walk has finished, and a failed delete is
					// skipped so the remaining paths are still tried.
					foreach (string path in paths) {
						int ndx = path.IndexOf('\\');
						if (ndx < 0) {
							continue;
						}

						try {
							hKLM.DeleteSubKeyTree(path.Substring(ndx + 1));
						} catch { }
					}
				}
			} catch {
			}
		}

		public static string[] GetInstalledVersions() {
			using (var swKey = Registry.LocalMachine.OpenSubKey("Software\\SolidWorks", false)) {
				// Keeps only subkey names that start with "solidworks" in any case; these names
				// build the per-user paths searched above.
				return swKey.GetSubKeyNames().Where(x => x.StartsWith("solidworks", StringComparison.OrdinalIgnoreCase)).ToArray();
			}
		}
		#endregion // Static
	}
}
