/*
 * Supplies the environment fields that every analytics message carries: client version, client id,
 * operating system description and UI language. Each public property computes its value on first
 * read, caches it in a static field and returns the cache afterwards. A failure is logged and the
 * value becomes "unknown", which is cached too, so the lookup is not retried in this process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using log4net;

using Microsoft.Win32;

namespace Valdano.Analytics.MessageModel
{
    public static class TcAnalyticsMessageFactory
    {
        public const string sUnknownIdentifier = "unknown";

        private static readonly ILog mLogger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static string sAnalyticsClientVersion;
        private static string sAnalyticsClientId;
        private static string sOsVersion;
        private static string sOsLanguage;

        public static string AnalyticsClientVersion
        {
            get
            {
                if (sAnalyticsClientVersion == null)
                {
                    try
                    {
                        var v = Assembly.GetExecutingAssembly().GetName().Version;
                        sAnalyticsClientVersion = $"{v.Major}.{v.Minor}.{v.Build}";
                    }
                    catch (Exception x)
                    {
                        mLogger.Error("Could not read assembly version.", x);
                        sAnalyticsClientVersion = sUnknownIdentifier;
                    }
                }

                return sAnalyticsClientVersion;
            }
        }

        public static string AnalyticsClientId
        {
            get
            {
                if (sAnalyticsClientId == null)
                {
                    try
                    {
                        sAnalyticsClientId = TcAnalyticsClientId.ClientId.ToString();
                    }
                    catch (Exception x)
                    {
                        mLogger.Error("Could not retrieve analytics client id.", x);
                        sAnalyticsClientId = sUnknownIdentifier;
                    }
                }

                return sAnalyticsClientId;
            }
        }

        public static string OsVersion
        {
            get
            {
                if (sOsVersion == null)
                {
                    try
                    {
                        // Combines the runtime's OS description with the details text, giving a
                        // form such as "<OSVersion> (release R, build B, 64bit)", with any missing
                        // detail simply left out.
                        sOsVersion = $"{Environment.OSVersion} ({OsVersionDetails})";
                    }
                    catch (Exception x)
                    {
                        mLogger.Error("Could not discover current os version or architecture.", x);
                        sOsVersion = sUnknownIdentifier;
                    }
                }

                return sOsVersion;
            }
        }

        /// <summary>
        /// Not cached itself; it is read only by OsVersion, whose cache keeps it from being queried
        /// again.
        /// </summary>
        private static string OsVersionDetails
        {
            get
            {
                var detailsList = new List<string>();

                try
                {
                    // Registry.GetValue returns the empty-string default when the value is
                    // missing, which is skipped below; when the key itself is missing it returns
                    // null, ToString throws, and the catch also skips the build lookup.
                    var releaseId = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId", string.Empty).ToString();

                    if (!string.IsNullOrEmpty(releaseId))
                    {
                        detailsList.Add($"release {releaseId}");
                    }

                    var currentBuild = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild", string.Empty).ToString();

                    if (!string.IsNullOrEmpty(currentBuild))
                    {
                        detailsList.Add($"build {currentBuild}");
                    }
                }
                catch (Exception x)
                {
                    mLogger.Error("Could not discover architecture.", x);
                }

                // Checked in a separate try so the architecture is still reported when the
                // registry lookups fail.
                try
                {
                    var architectureText = Environment.Is64BitOperatingSystem ? "64bit" : "32bit";
                    detailsList.Add(architectureText);
                }
                catch (Exception x)
                {
                    mLogger.Error("Could not discover architecture.", x);
                }

                // Joined with comma and space; if no part was found the result is empty and
                // OsVersion ends in "()".
                return string.Join(", ", detailsList);
            }
        }

        public static string OsLanguage
        {
            get
            {
                if (sOsLanguage == null)
                {
                    try
                    {
                        // Reads the current thread's UI culture name, for example "en-US"; a
                        // culture change made later is not seen because of the cache.
                        sOsLanguage = CultureInfo.CurrentUICulture.Name;
                    }
                    catch (Exception x)
                    {
                        mLogger.Error("Could not discover UI culture.", x);
                        sOsLanguage = sUnknownIdentifier;
                    }
                }

                return sOsLanguage;
            }
        }
    }
}
