/*
 * Provides three log sinks behind one interface: a console sink, a dated-file sink, and a
 * composite that forwards each call to its list of sinks in order. The console and file sinks
 * filter by a minimum level, stamp the local time with a format string, and build the line through
 * the inherited PrintMessage. The file sink asks it not to print and appends the returned text
 * instead. The file sink fixes its file name and prepares its folder once, in the constructor.
 */
namespace SimpleLog
{
    public class Loggers : ILogger
    {
        private readonly IEnumerable<ILogger> _loggers;

        /// <summary>
        /// A constant empty value, because the composite formats nothing itself and each inner sink
        /// uses its own format.
        /// </summary>
        public string DateTimeFormat => "";
        
        public Loggers(IEnumerable<ILogger> loggers)
        {
            _loggers = loggers;
        }

        /// <summary>
        /// Each inner sink applies its own level filter, so one call can reach the console but not
        /// the file.
        /// </summary>
        public void Log(string message, LogLevel level)
        {
            foreach (var logger in _loggers)
            {
                logger.Log(message, level);
            }
        }

        public void WriteLine(string message)
        {
            foreach (var logger in _loggers)
            {
                logger.WriteLine(message);
            }
        }
    }

    public class ConsoleLogger : BaseLog, ILogger
    {
        private LogLevel _minLogLevel;

        public string DateTimeFormat { get; private set; }

        public ConsoleLogger(string customDateTimeFormat = "", LogLevel minLogLevel = LogLevel.Debug)
        {
            _minLogLevel = minLogLevel;
            // A null or empty format falls back to year-month-day and 24-hour time in square
            // brackets.
            DateTimeFormat = string.IsNullOrEmpty(customDateTimeFormat) ? "[yyyy-MM-dd HH:mm:ss]" : customDateTimeFormat;
        }

        public void Log(string message, LogLevel level)
        {
            // Compares enum values, so only levels at or above the minimum are printed.
            if (level >= _minLogLevel)
            {
                PrintMessage(level, DateTime.Now.ToString(DateTimeFormat), message);
            }
        }

        public void WriteLine(string message)
        {
            // Writes the raw text with no timestamp, color or level filter.
            Console.WriteLine(message);
        }
    }

    public class FileLogger : BaseLog, ILogger
    {
        private LogLevel _minLogLevel;
        private readonly string _logFilePath;

        public string DateTimeFormat { get; private set; }

        public FileLogger(string logFilePath, string customDateTimeFormat = "", LogLevel minLogLevel = LogLevel.Debug)
        {
            _minLogLevel = minLogLevel;
            DateTimeFormat = string.IsNullOrEmpty(customDateTimeFormat) ? "[yyyy-MM-dd HH:mm:ss]" : customDateTimeFormat;

            // The stamp is taken once, so an instance running past midnight keeps its start day's
            // file; logs/app.txt becomes logs/app_ plus the yyyyMMdd stamp plus .txt, and logs/app
            // gets .log.
            var dailyTxtNaming = $"{DateTime.Now:yyyyMMdd}";
            var extension = Path.GetExtension(logFilePath);

            if (string.IsNullOrEmpty(extension)) // if no extension, assume log
                _logFilePath = logFilePath + "_" + dailyTxtNaming + ".log";
            else // if filepath with extension, add daily txt naming to filename
                _logFilePath = Path.ChangeExtension(logFilePath, null) + "_" + dailyTxtNaming + extension;

            var folderPath = Path.GetDirectoryName(logFilePath);
            try
            {
                if (!string.IsNullOrEmpty(folderPath) && !Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                    // Only on Windows, a newly created folder grants the built-in Users group
                    // write access, inherited by its subfolders and files.
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    {
                        var usersSid = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null);
                        var directoryInfo = new DirectoryInfo(folderPath);
                        var directorySecurity = directoryInfo.GetAccessControl();
                        var rule = new System.Security.AccessControl.FileSystemAccessRule(usersSid,
                            System.Security.AccessControl.FileSystemRights.Write,
                            System.Security.AccessControl.InheritanceFlags.ContainerInherit | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                            System.Security.AccessControl.PropagationFlags.None,
                            System.Security.AccessControl.AccessControlType.Allow);
                        directorySecurity.AddAccessRule(rule);
                        directoryInfo.SetAccessControl(directorySecurity);
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        public void Log(string message, LogLevel level)
        {
            if (level >= _minLogLevel)
            {
                // PrintMessage is told not to print, so only its returned text reaches the file,
                // though it still sets and resets the console color.
                LogToFile(PrintMessage(level, DateTime.Now.ToString(DateTimeFormat), message, true));
            }
        }

        private void LogToFile(string message)
        {
            using (StreamWriter writer = File.AppendText(_logFilePath))
            {
                writer.WriteLine(message);
            }
        }

        public void WriteLine(string message)
        {
            Log(message, LogLevel.Information);
        }
    }
}
