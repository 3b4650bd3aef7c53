namespace Valdano.Installation.UpdateChecker.Properties
{
    using System.Globalization;
    using System.Resources;

    /// <summary>The texts of the update checker (Resources.resx).</summary>
    internal static class Resources
    {
        private static readonly ResourceManager resourceManager =
            new ResourceManager("Valdano.Installation.UpdateChecker.Properties.Resources", typeof(Resources).Assembly);

        public static CultureInfo Culture { get; set; }

        private static string Get(string name) => resourceManager.GetString(name, Culture);

        public static string MainWindowTitle => Get("MainWindowTitle");
        public static string MainWindowUpdatePackagesTitle => Get("MainWindowUpdatePackagesTitle");
        public static string MainWindowPackage => Get("MainWindowPackage");
        public static string MainWindowNewVersion => Get("MainWindowNewVersion");
        public static string MainWindowExistingVersion => Get("MainWindowExistingVersion");
        public static string MainWindowUpdateFailed => Get("MainWindowUpdateFailed");
        public static string MainWindowUpdateSuccessful => Get("MainWindowUpdateSuccessful");
        public static string MainWindowNoUpdatesAvailable => Get("MainWindowNoUpdatesAvailable");
        public static string MainWindowContinue => Get("MainWindowContinue");
        public static string MainWindowOk => Get("MainWindowOk");
        public static string MainWindowRebootRequired => Get("MainWindowRebootRequired");
        public static string Yes => Get("Yes");
        public static string No => Get("No");
    }
}
