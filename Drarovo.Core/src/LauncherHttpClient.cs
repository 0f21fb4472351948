/*
 * Builds an HttpClient with a fixed User-Agent and no overall timeout. Without a supplied handler
 * it uses one that neither follows redirects nor decompresses, so callers receive 3xx responses
 * and raw encoded bodies. A supplied handler is used as given.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;

namespace Drarovo.Core;

/// <summary>
/// Shared HTTP client: no automatic redirects, no automatic decompression
/// and an infinite timeout.
/// </summary>
public static class LauncherHttpClient
{
    public const string UserAgent = "DrarovoLauncher/1.0 (+https://launcher.example)";

    public static HttpClient Create(HttpMessageHandler? handler = null)
    {
        handler ??= new HttpClientHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
        };

        var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
        return client;
    }
}
