/*
 * Provides a client GUID kept in two places: a file under the common application data folder and a
 * value under the current user's registry key. The first read of ClientId loads both copies. It
 * prefers the registry value, then the file value, and otherwise makes a new GUID. It then writes
 * the chosen id back to any store that is missing it or holds a different one. Later reads return
 * the cached value, and unreadable copies are logged and treated as missing.
 */
using System;
using System.IO;
using Microsoft.Win32;
using log4net;
using System.Reflection;

using Valdano.Analytics.Properties;

namespace Valdano.Analytics
{
    internal static class TcAnalyticsClientId
    {
        private static readonly string sProgramDataPath =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                         Settings.Default.ProgramDataPath);
        private static readonly string sClientIdFilePath = Path.Combine(sProgramDataPath, Settings.Default.ClientIdFileName);
        private static readonly ILog sLogger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Caches the id after the first read, so the stores are touched only once per process.
        /// </summary>
        private static Guid? sClientId = null;
        internal static Guid ClientId
        {
            get
            {
                if (sClientId == null)
                {
                    sClientId = ReadClientIdAndEnsureClientIdStorageIntegrity();
                }

                return (Guid)sClientId;
            }
        }

        private static Guid ReadClientIdAndEnsureClientIdStorageIntegrity()
        {
            var fileClientId = GetClientIdFromFileStorage();
            var registryClientId = GetClientIdFromRegistry();
            // Example: registry A and file B gives A, and the file is rewritten to A. An empty
            // registry and file B gives B, which is then written to the registry. Neither store
            // gives a new GUID written to both.
            var clientId = registryClientId ?? fileClientId ?? Guid.NewGuid();

            if (fileClientId == null || fileClientId != clientId)
            {
                SetClientIdInFileStorage(clientId);
            }

            if (registryClientId == null || registryClientId != clientId)
            {
                SetClientIdInRegistry(clientId);
            }

            return clientId;
        }

        private static Guid? GetClientIdFromFileStorage()
        {
            // A missing file gives null without logging. Only unparsable content is logged.
            if (File.Exists(sClientIdFilePath))
            {
                var fileText = File.ReadAllText(sClientIdFilePath);

                try
                {
                    return new Guid(fileText);
                }
                catch (Exception exception)
                {
                    sLogger.Error($"Could not read client id from {sClientIdFilePath}.", exception);
                }
            }

            return null;
        }

        private static Guid? GetClientIdFromRegistry()
        {
            // Each ?. stops at the first missing subkey and gives null. A value that is not a
            // string also gives null through "as".
            var registryString = Registry.CurrentUser
                                         .OpenSubKey(Settings.Default.RegistryKeyNameSoftware)
                                        ?.OpenSubKey(Settings.Default.RegistryKeyNameCompany)
                                        ?.OpenSubKey(Settings.Default.RegistryKeyNameProduct)
                                        ?.GetValue(Settings.Default.RegistryValueNameClientId) as string;

            if (!string.IsNullOrEmpty(registryString))
            {
                try
                {
                    return new Guid(registryString);
                }
                catch (Exception exception)
                {
                    sLogger.Error("Could not read client id from registry.", exception);
                }
            }

            return null;
        }

        private static void SetClientIdInFileStorage(Guid clientId)
        {
            // CreateDirectory does nothing when the folder already exists, so the write never
            // fails for a missing folder.
            Directory.CreateDirectory(sProgramDataPath);
            File.WriteAllText(sClientIdFilePath, clientId.ToString());
        }

        private static void SetClientIdInRegistry(Guid clientId)
        {
            // CreateSubKey opens each key if it exists and creates it if not, so the whole path is
            // in place before SetValue.
            Registry.CurrentUser.CreateSubKey(Settings.Default.RegistryKeyNameSoftware)
                                 ?.CreateSubKey(Settings.Default.RegistryKeyNameCompany)
                                 ?.CreateSubKey(Settings.Default.RegistryKeyNameProduct)
                                 ?.SetValue(Settings.Default.RegistryValueNameClientId, clientId.ToString());
        }
    }
}
