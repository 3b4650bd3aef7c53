/*
 * Formats a span over one day with the general format, and a shorter span as hours, minutes and
 * seconds.
 */
namespace Flux;

public static class TimeSpanExtensions
{
    public static string ToS(this TimeSpan ts)
    {
        if (ts.TotalDays > 1)
            return ts.ToString("g");
        // For example, 90 seconds gives "1min 30s".
        return (ts.TotalHours > 1 ? ts.Hours.ToString() + "hr " : "") + (ts.TotalMinutes > 1 ? ts.Minutes.ToString() + "min " : "") + ts.Seconds.ToString() + "s";
    }
}
