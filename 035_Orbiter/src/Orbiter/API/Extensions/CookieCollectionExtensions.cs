using System.Net;

namespace Orbiter.API.Extensions;

/// <summary>
/// CookieCollection is not generic on .NET Framework, so LINQ's FirstOrDefault does not apply to it.
/// </summary>
public static class CookieCollectionExtensions
{
    public static Cookie FirstOrDefault(this CookieCollection cookies) => cookies.Cast<Cookie>().FirstOrDefault();
}
