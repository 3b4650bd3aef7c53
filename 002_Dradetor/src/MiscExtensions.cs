/*
 * Gives an enum value its display text: the translation for the value's key, or else the value's
 * name passed through UnCamel. The second overload feeds that text to string.Format with the given
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Security;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using System.Timers;

#pragma warning disable IL2026
#pragma warning disable IL2067
#pragma warning disable IL2072
#pragma warning disable IL2075
#pragma warning disable IL2046
namespace Dradetor
{
    internal static class MiscExtensions
    {
        // ForEach: LinqExtensions.ForEach (the same method) is the one that builds.
        static public string XL(this Enum e)
        {
            return BA.Xlate(e.XLKey()) ?? e.ToString().UnCamel();
        }

        static public string XL(this Enum e, params object[] args)
        {
            return string.Format(e.XL(), args);
        }
    }
}
