using System;

namespace Flux;

public static class DateTimeExtensions
{
    /// <summary>ToString with min value omitted</summary>
    public static string ToS(this DateTime dt) => dt == DateTime.MinValue ? "" : dt.ToString("yyyy.MMM.dd HH:mm");
}
