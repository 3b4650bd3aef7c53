/*
 * Stores installer state across a reboot in a Reboot folder under the common application data
 * directory. SaveInstallArgs and SaveLogDirectory write files there, creating the folder first.
 * RestoreInstallArgs reads and deletes the saved arguments, so RebootInformationAvailable turns
 * false after one restore, while the saved log directory file stays in place.
 */
using System;
using System.IO;

namespace Valdano.Installation.Component.Services
{
    public static class TcPersistArgs
    {
        private static string GetCacheDirectory()
        {
            return Path.Combine(Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VALDANO"), "Installation"), "Reboot");
        }

        private static string GetArgumentsFile()
        {
            var cacheDir = GetCacheDirectory();
            return Path.Combine(cacheDir, "args.save");
        }

        public static bool RecoveredRebootInstallation { get; set; }

        public static void SaveInstallArgs(string[] args)
        {
            var cacheDir = GetCacheDirectory();
            if (!Directory.Exists(cacheDir))
            {
                Directory.CreateDirectory(cacheDir);
            }
            
            // This changes the caller's array, and an empty array throws IndexOutOfRangeException;
            // the saved arguments therefore start with resume.
            args[0] = "resume";

            File.WriteAllLines(GetArgumentsFile(), args);
        }

        public static string[] RestoreInstallArgs(string[] oldArgs)
        {
            string[] args = null;
            // Three outcomes: a missing folder returns null even when oldArgs is given, a folder
            // without args.save returns oldArgs, and a saved file is read line by line and then
            // deleted.
            if (Directory.Exists(GetCacheDirectory()))
            {
                var argumentsFile = GetArgumentsFile();
                if (File.Exists(argumentsFile))
                {
                    args = File.ReadAllLines(argumentsFile);
                    File.Delete(argumentsFile);
                }
                else
                {
                    args = oldArgs;
                }
            }
            return args;
        }

        public static void SaveLogDirectory(string currentDirectory)
        {
            var cacheDir = GetCacheDirectory();
            if (!Directory.Exists(cacheDir))
            {
                Directory.CreateDirectory(cacheDir);
            }
            File.WriteAllText(Path.Combine(cacheDir, "log.save"), currentDirectory);
        }

        public static string RestoreLogDirectory()
        {
            var cacheDir = GetCacheDirectory();
            if (Directory.Exists(cacheDir))
            {
                var filePath = Path.Combine(cacheDir, "log.save");
                if (File.Exists(filePath))
                {
                    return File.ReadAllText(filePath);
                }
            }
            // Null when either the folder or log.save is missing.
            return null;
        }

        public static bool RebootInformationAvailable()
        {
            return File.Exists(GetArgumentsFile());
        }
    }
}
