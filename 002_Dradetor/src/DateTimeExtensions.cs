/*
 * Turns DateTime and TimeSpan values into display strings, with DateTime.MinValue standing for "no
 * date" and shown as an empty string.
 */
using System;

namespace Dradetor;

public static class DateTimeExtensions
{
	public static string ToS(this DateTime dt)
	{
		// The compact form is a two-digit year, month and day, a colon, then the time in 24-hour
		// form.
		return dt == DateTime.MinValue ? "" : dt.ToString("yyMMdd:HHmmss");
	}

	public static string XL(this DateTime dt)
	=>
	dt.XL(true);

	public static string XL(this DateTime dt, bool timealso)
	{
		return dt == DateTime.MinValue ? "" : !timealso ? dt.ToShortDateString() :
			dt.ToShortDateString() + " " + dt.ToShortTimeString();
	}

	public static string XLDue(this DateTime dt, bool friendly = true)
	{
		if (dt == DateTime.MinValue) { return ""; }

		if (!friendly) { return dt.ToShortDateString(); }

		DateTime dtToday = DateTime.Today;
		// Comparisons are exact, so a value carrying a time of day never matches today, tomorrow
		// or yesterday and falls through to the date forms.
		if (dt == dtToday) { return BA.Xlate("Str.Today"); }
		if (dt == dtToday.AddDays(1)) { return BA.Xlate("Str.Tomorrow"); }
		if (dt == dtToday.AddDays(-1)) { return BA.Xlate("Str.Yesterday"); }
		if (dtToday.Year == dt.Year) { return dt.ToString("MMM dd"); }
		return dt.ToShortDateString();
	}

	/// <summary>Friendly time representation</summary>
	public static string XL(this TimeSpan ts)
	{
		int seconds = (int)ts.TotalSeconds;
		// Under one second the value is shown in milliseconds; 90 seconds gives "90s" and 400
		// seconds gives "6m 40s".
		if (seconds <= 0) { return ((int)ts.TotalMilliseconds).ToString() + "ms"; }
		if (seconds < 300) { return seconds.ToString() + "s"; }
		if (seconds < 3600) { return $"{ts.Minutes}m {ts.Seconds}s"; }
		return $"{ts.Hours}h {ts.Minutes}m";
	}
}
