/*
 * Builds a log line from the timestamp text, the level name in brackets and the message. It
 * optionally writes the line to the console in a color chosen by level, then returns it so derived
 * loggers can reuse the formatting.
 */
namespace SimpleLog
{
    public abstract class BaseLog
    {
        public virtual string PrintMessage(LogLevel level,
            string dateTimeFormat, string message, bool NoPrint = false)
        {
            // Levels not listed here leave the current console color in place.
            switch (level)
            {
                case LogLevel.Debug:
                case LogLevel.Information:
                    Console.ForegroundColor = ConsoleColor.White;
                    break;
                case LogLevel.Warning:
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    break;
                case LogLevel.Error:
                case LogLevel.Fatal:
                    Console.ForegroundColor = ConsoleColor.Red;
                    break;
            }

            message = $"{dateTimeFormat} [{level}] {message}";

            if (!NoPrint)
            {
                Console.WriteLine(message);
            }

            Console.ResetColor();
            return message;
        }
    }
}
