using System;

namespace Dradetor;

public static class BConverters
{
	/// <summary>
	/// The timestamp is seconds since BA.Epoch, read as UTC and shown in local time.
	/// </summary>
	public static DateTime TSToDT(this int ts)
	=>
	BA.Epoch.AddSeconds(ts).ToLocalTime();

	public static int DTToTS(this DateTime dt)
	=>
	(int)(dt.ToUniversalTime() - BA.Epoch).TotalSeconds;

	///<summary> Convert DateTime to our date format</summary>
	public static int DTToDue(this DateTime dt)
	=>
	dt.Year * 10000 + dt.Month * 100 + dt.Day;

	///<summary> Inverse of of DTToDue</summary>
	public static DateTime DueToDT(this int date)
	{
		// The MSSQL date in Server Explorer is decimal.
		if (date <= 0) { return DateTime.MinValue; }

		int year = date / 10000;
		int month = (date / 100) % 100;
		int day = date % 100;
		// Two-digit years are taken as 20xx, so 240305 gives 2024-03-05.
		if (year < 100) { year += 2000; }
		// An invalid month or day, such as 20241340, gives MinValue.
		try { return new DateTime(year, month, day); }
		catch { return DateTime.MinValue; }
	}
}
