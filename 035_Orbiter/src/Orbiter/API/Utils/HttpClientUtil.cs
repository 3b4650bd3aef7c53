using System;
using System.Net;
using System.Net.Http;

namespace Orbiter.API.Utils;

/// <summary>
/// Utility class for managing HTTP client configurations.
/// </summary>
public class HttpClientUtil
{
    /// <summary>
    /// Creates a configured HTTP client based on the provided configuration.
    /// </summary>
    /// <param name="httpParams">The HTTP client configuration parameters.</param>
    /// <returns>A configured instance of HttpClient.</returns>
    public static (HttpClient client, HttpClientHandler handler) CreateConfiguredHttpClient(HttpClientUtilConfig? httpParams = null)
    {
        // The handler is returned with the client because the caller owns both and may need its
        // cookie container after setup.
        var handler = new HttpClientHandler
        {
            UseProxy = true,
            UseDefaultCredentials = true,
            DefaultProxyCredentials = CredentialCache.DefaultCredentials
        };

        var httpClient = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromHours(1), // Required for large file download or upload
            DefaultRequestHeaders =
            {
                ExpectContinue = false
            }
        };

        // With no config the client keeps the one-hour timeout and sends no email or apiKey
        // headers.
        if (httpParams != null)
        {
            if (!string.IsNullOrEmpty(httpParams.Email)) 
            { 
                httpClient.DefaultRequestHeaders.Add("email", httpParams.Email);
            }
 
            if (!string.IsNullOrEmpty(httpParams.ApiKey)) 
            { 
                httpClient.DefaultRequestHeaders.Add("apiKey", httpParams.ApiKey);
            }
            
            // A cookie is only added when a Uri is also given, since the container scopes cookies
            // by address.
            if (httpParams.Cookie is not null && httpParams.Uri is not null)
            {
                handler.CookieContainer.Add(httpParams.Uri, httpParams.Cookie);
            }

            // A caller-supplied timeout replaces the one-hour default set above.
            if (httpParams.TimeSpan.HasValue) 
            { 
                httpClient.Timeout = httpParams.TimeSpan.Value;
            }
        }

        return (httpClient, handler);
    }
}
