/*
 * Builds HttpClient instances for the app, all pinned to HTTP/1.1 and sharing one handler
 * configuration, and exposes the API base URL from the environment.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;

namespace WorkSkin.Windows;

static class NetworkHttp
{
    public static HttpClient Create(TimeSpan timeout, Uri? baseAddress = null)
    {
        // RequestVersionExact with version 1.1 means requests are never upgraded to HTTP/2 or
        // later.
        var http = new HttpClient(CreateHandler())
        {
            Timeout = timeout,
            BaseAddress = baseAddress,
            DefaultRequestVersion = HttpVersion.Version11,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact
        };
        http.DefaultRequestHeaders.TryAddWithoutValidation(
            "User-Agent", "workSkin/1.3.9 (Windows; +https://desktop-app.example)");
        return http;
    }

    /// <summary>
    /// The material and report API's base from WORKSKIN_API_BASE_URL. Any trailing slash is
    /// trimmed, so both "…/workskin" and "…/workskin/" produce the same routes.
    /// </summary>
    public static string ApiBaseUrl =>
        (Environment.GetEnvironmentVariable("WORKSKIN_API_BASE_URL") ?? "https://reports.example/api/workskin/").TrimEnd('/');

    /// <summary>
    /// Each call returns a new handler; pooled connections are recycled after ten minutes, and
    /// SslProtocols.None lets the operating system choose the TLS version.
    /// </summary>
    internal static SocketsHttpHandler CreateHandler() =>
        new()
        {
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            SslOptions = new SslClientAuthenticationOptions
            {
                EnabledSslProtocols = SslProtocols.None
            }
        };
}
