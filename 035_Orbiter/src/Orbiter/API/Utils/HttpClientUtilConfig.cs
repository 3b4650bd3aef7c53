/*
 * Optional HttpClientUtil settings: unset values are skipped, and Cookie applies only when Uri is
 * also set.
 */
using System;
using System.Net;

namespace Orbiter.API.Utils;

public class HttpClientUtilConfig
{
    public TimeSpan? TimeSpan { get; set; }
    public string? Email { get; set; }
    public string? ApiKey { get; set; }
    public Cookie? Cookie { get; set; }
    public Uri? Uri { get; set; }
}
