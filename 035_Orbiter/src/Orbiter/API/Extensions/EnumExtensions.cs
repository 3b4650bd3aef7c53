using System;

namespace Orbiter.API.Extensions;

public static class EnumExtensions
{
    /// <summary>
    /// Returns the lower-cased name, so a value of FENNOZA gives "fennoza".
    /// </summary>
    public static string GetEnumStr<TEnum>(this Enum value)
    {
        return Enum.GetName(typeof(TEnum), value)!.ToLower();
    }

    public static TEnum? ToEnumType<TEnum>(this string value, bool ignoreCase = true) 
        where TEnum : struct, Enum
    {
        // Returns null instead of throwing when the text matches no member.
        return !Enum.TryParse(value, ignoreCase, out TEnum result) ? null : result;
    }

    public static bool IsEnumValue<TEnum>(this string value)
    {
        // Matching here is case-sensitive, unlike ToEnumType.
        return Enum.IsDefined(typeof(TEnum), value);
    }
}
