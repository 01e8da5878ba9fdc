/*
 * Creates HttpClients that all share one pooled socket handler, so connections are reused across
 * every client in the process. The clients ask for HTTP/2 with fallback to lower versions and
 * carry app-version and machine-name headers. For clients made by New, an environment variable can
 * replace the base address.
 */
using System;
using System.Net;
using System.Net.Http;

namespace GalveLix
{
    /// <summary>
    /// HttpClient-ების საერთო შექმნა ერთი გაზიარებული handler-ით.
    /// </summary>
    public static class Net
    {
        // ერთი handler მთელი პროცესისთვის (connection pooling).
        private static readonly SocketsHttpHandler _handler = new()
        {
            UseProxy = false,
            Proxy = null,
            AutomaticDecompression = DecompressionMethods.All,
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(5),
            ConnectTimeout = TimeSpan.FromSeconds(10),
            EnableMultipleHttp2Connections = true,
            MaxConnectionsPerServer = 20,
        };

        /// <summary>კლიენტი BaseAddress-ით.</summary>
        public static HttpClient New(string baseUrl, int timeoutSec)
        {
            var http = NewBare(timeoutSec);
            // VALMEREX_SERVER (მაგ. http://127.0.0.1:5080) ცვლის ყველა კლიენტის მისამართს
            var server = Environment.GetEnvironmentVariable("VALMEREX_SERVER");
            // A blank variable keeps baseUrl. A value that is not an absolute URI makes the Uri
            // constructor throw.
            http.BaseAddress = new Uri(string.IsNullOrWhiteSpace(server) ? baseUrl : server);
            return http;
        }

        /// <summary>კლიენტი BaseAddress-ის გარეშე.</summary>
        public static HttpClient NewBare(int timeoutSec)
        {
            // disposeHandler: false keeps the shared handler alive when a client is disposed.
            var http = new HttpClient(_handler, disposeHandler: false)
            {
                Timeout = TimeSpan.FromSeconds(timeoutSec),
                DefaultRequestVersion = HttpVersion.Version20,
                DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
            };
            // If adding the headers fails, the client is still returned, just without them.
            try
            {
                http.DefaultRequestHeaders.TryAddWithoutValidation("X-App-Version", Updater.CurrentVersion);
                http.DefaultRequestHeaders.TryAddWithoutValidation("X-Device", Environment.MachineName);
            }
            catch { }
            return http;
        }
    }
}
