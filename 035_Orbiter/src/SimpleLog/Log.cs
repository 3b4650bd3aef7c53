using Microsoft.Extensions.DependencyInjection;

namespace SimpleLog
{
    /// <summary>
    /// The logging interface.
    /// </summary>
    public static class Log
    {
        /// <summary>
        /// An instance of <see cref="ILogger"/> that can be used to
        /// send log messages to all implementations added to the logger.
        /// To enable using any of the provided loggers, first run
        /// <see cref="Initialize(string, LogLevel, LogLevel)"/>.
        /// </summary>
        private static ILogger _instance;

        /// <summary>
        /// Exposes the instance of <see cref="_instance"/>.
        /// </summary>
        public static ILogger Logger => _instance ??= default!;

        /// <summary>
        /// Initializes one or more implementations of the logging interface
        /// after running this, you can use the <see cref="Logger"/> property
        /// to write to the enabled loggers.
        /// </summary>
        /// <param name="filePath">The name of the file to write logs to.</param>
        /// <param name="consoleLogLevel">The minimum status of a log to write
        /// to the console.</param>
        /// <param name="fileLogLevel">The minimum status of a log to write
        /// to the file.</param>
        /// <returns>The initialized instance of <see cref="ILogger"/>, the
        /// same object that gets set to <see cref="_instance"/> and exposed
        /// by the <see cref="Logger"/> property.</returns>
        public static ILogger Initialize(
            string filePath = "",
            LogLevel consoleLogLevel = LogLevel.Debug,
            LogLevel fileLogLevel = LogLevel.Debug)
        {
            // The logger is built inside a transient factory, so nothing is created until it is
            // resolved at the end of this method.
            var serviceProvider = new ServiceCollection()
                .AddTransient<ILogger>(provider =>
                {
                    try
                    {
                        var loggers = new List<ILogger>
                        {
                            new ConsoleLogger(null, consoleLogLevel)
                        };
                        // A null or empty path means console only, with no file logger and no
                        // folder creation.
                        if (!string.IsNullOrEmpty(filePath))
                        {
                            loggers.Add(new FileLogger(filePath, null, fileLogLevel));
                        }
                        // Resolving the logger also stores it in _instance as a side effect; the
                        // Logger property depends on this assignment.
                        return _instance = new Loggers(loggers);
                    }
                    catch
                    {
                        throw;
                    }
                })
                .BuildServiceProvider();
            // This resolution runs the factory once, so the returned object and Logger are the
            // same instance. Calling Initialize again replaces it with a new set of loggers.
            return serviceProvider.GetService<ILogger>();
        }
    }
}
