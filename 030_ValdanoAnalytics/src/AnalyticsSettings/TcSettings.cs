/*
 * Keeps one process-wide settings object backed by a JSON file under the common application data
 * folder. The Settings getter loads it on first use through Initialize, which falls back to
 * InitializeNew when the file is absent or cannot be deserialized. InitializeNew writes a default
 * with Enabled set to true and caches it. Assigning Settings persists the new value and sends a
 * self diagnosis message; apart from InitializeNew, only that setter writes the file.
 */
using Newtonsoft.Json;

using System;
using System.IO;
using System.Reflection;

using log4net;

using Valdano.Analytics.AnalyticsSettings.Model;
using Valdano.Analytics.SelfDiagnosis;

namespace Valdano.Analytics.AnalyticsSettings
{
    public static class TcSettings
    {
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Built once at type initialization from two application settings; it is internal and
        /// writable, so other code in the assembly can point reads and writes at another file.
        /// </summary>
        internal static string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Properties.Settings.Default.ProgramDataPath,
            Properties.Settings.Default.SettingsFileName);

        private static TcSettingsModel _settings;

        public static void Initialize()
        {
            if (File.Exists(SettingsPath))
            {
                try
                {
                    // Any exception while reading or parsing, including a failed file read,
                    // replaces the file with the default.
                    _settings = JsonConvert.DeserializeObject<TcSettingsModel>(File.ReadAllText(SettingsPath));
                }
                catch (Exception)
                {
                    Logger.Error($"Could not deserialize settings file at {SettingsPath}. Initializing new file.");
                    InitializeNew();
                }
            }
            else
            {
                Logger.Warn($"Could not find settings file at {SettingsPath}. Initializing new file.");
                InitializeNew();
            }
        }

        internal static void InitializeNew()
        {
            var defaultModel = new TcSettingsModel { Enabled = true };
            File.WriteAllText(SettingsPath, defaultModel.ToString());

            _settings = defaultModel;
        }

        public static TcSettingsModel Settings
        {
            get
            {
                if (_settings == null)
                {
                    Initialize();
                }

                return _settings;
            }
            // The setter loads _settings through the getter first, since the value is compared
            // with it. A value is written and reported only when Enabled actually changes, and the
            // setter blocks until the self diagnosis send finishes.
            set
            {
                if (!Settings.Equals(value))
                {
                    _settings = value;
                    File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(value, Formatting.Indented));
                    TcSelfDiagnosis.SendMessage(new TcAnalyticsSettingsChangedSelfDiagnosisMessage(value)).Wait();
                }
            }
        }
    }
}
