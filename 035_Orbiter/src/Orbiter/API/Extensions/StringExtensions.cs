/*
 * Provides case-insensitive string comparisons that return false when the left string is null,
 * plus a console reader for masked secret entry.
 */
using System;
using System.Linq;

namespace Orbiter.API.Extensions;

public static class StringExtensions
{
    public static bool EqualsCI(this string? str1, string? str2)
    {
        return str1?.Equals(str2, StringComparison.OrdinalIgnoreCase) ?? false;
    }

    public static bool EqualsLCI(this string? str1, string? str2)
    {
        return str1?.ToLower().Equals(str2?.ToLower(), StringComparison.OrdinalIgnoreCase) ?? false;
    }

    public static bool EndsWithCI(this string str1, string? str2)
    {
        return str1.EndsWith(str2!, StringComparison.OrdinalIgnoreCase);
    }

    public static string ReadPassword()
    {
        // Only letters, digits and these three characters are recorded, so Base64-style keys can
        // be typed, and every other key is ignored.
        var allowed = new char[] { '=', '+', '/' };
        var str = "";

        ConsoleKeyInfo key;

        do
        {
            // Intercepting the key keeps it off the screen, so only asterisks appear.
            key = Console.ReadKey(intercept: true);

            if (char.IsLetterOrDigit(key.KeyChar) ||
                allowed.Contains(key.KeyChar))
            {
                str += key.KeyChar;
                Console.Write("*");
            }
            else if (key.Key == ConsoleKey.Backspace && str.Length > 0)
            {
                str = str[..^1];
                // Backspace, space, backspace erases the last asterisk on the console.
                Console.Write("\b \b");
            }

        } while (key.Key != ConsoleKey.Enter);

        Console.WriteLine();

        return str;
    }
}
