/*
 * Calls a small JSON API in two ways: a GET that sends a key pair in request headers, or a POST
 * with a URL-encoded form that carries a challenge. Each public call builds its URL with
 * CreateUri, adds an empty Cookie header through AddLegacyHeaders, and passes the request to
 * SendAsync, which turns the reply into an ApiCallResult. The only shared state is one HttpClient
 * and the trimmed base URL, both fixed at construction. The challenge is rebuilt from the username
 * and secret on every call, so nothing is kept between requests.
 */
using Archive.Recovery.Core.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Archive.Recovery.Core.Api
{
    /// <summary>
    /// Thin client over the TorreVik JSON API.
    /// 
    /// Calls the <c>https://www.torrevik.com/api/&lt;function&gt;</c>
    /// endpoints, sends an empty <c>Cookie</c> request header, and
    /// disables proxy use on its own HttpClientHandler.
    /// </summary>
    public class TorreVikApiClient
    {
        private readonly HttpClient _httpClient;
        private readonly string _apiBase;

        /// <summary>Production API entry point.</summary>
        public const string DefaultApiBase = "https://www.torrevik.com/api";

        /// <summary>
        /// Creates a client against the production API using a plain
        /// HttpClientHandler with proxy use disabled.
        /// </summary>
        public TorreVikApiClient()
            : this(null, DefaultApiBase)
        {
        }

        /// <summary>Creates a client over an explicit handler, or a default one when none is given.</summary>
        public TorreVikApiClient(HttpMessageHandler? handler, string apiBase = DefaultApiBase)
        {
            // A null base falls back to the default, and trailing slashes are trimmed so that
            // later URLs have exactly one separator; a base ending in "/api//" becomes "/api", and
            // CreateUri then adds "/getApiKey".
            _apiBase = (apiBase ?? DefaultApiBase).TrimEnd('/');

            if (handler == null)
            {
                // Only a missing handler gets proxy use turned off; a handler the caller supplies
                // is used with its own settings.
                handler = new HttpClientHandler { UseProxy = false };
            }

            // The 30-second timeout applies to each whole send; when it runs out, SendAsync throws
            // instead of returning an ApiCallResult.
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
        }

        /// <summary>The base URL this client talks to.</summary>
        public string ApiBase { get { return _apiBase; } }

        /// <summary>
        /// The challenge for challenge/response API calls:
        /// md5(md5(username.toLower()).toUpper() + ":" + apiSecret.toUpper()).toLower().
        /// </summary>
        public static string ComputeChallenge(string username, string apiSecret)
        {
            // Lower-cases the username and hashes it to 32 upper-case hex digits, appends ":" and
            // the upper-cased secret, hashes that, then lower-cases the result; a null username or
            // secret counts as empty.
            return Md5HexUpper(Md5HexUpper((username ?? string.Empty).ToLower())
                + ":" + (apiSecret ?? string.Empty).ToUpper()).ToLower();
        }

        /// <summary>Upper-case hex MD5 of an ASCII string.</summary>
        public static string Md5HexUpper(string input)
        {
            using (var md5 = MD5.Create())
            {
                // Encoding.ASCII turns each non-ASCII character into "?", so such inputs hash as
                // if they held "?" there; null hashes as the empty string.
                var hash = md5.ComputeHash(Encoding.ASCII.GetBytes(input ?? string.Empty));
                var sb = new StringBuilder(hash.Length * 2);
                for (var i = 0; i < hash.Length; i++)
                {
                    // "X2" writes two upper-case hex digits per byte, so the 16-byte digest
                    // becomes a 32-character string.
                    sb.Append(hash[i].ToString("X2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>Builds a URL from this client's base.</summary>
        public string CreateUri(string function, IDictionary<string, object?>? parameters = null)
        {
            return CreateUri(_apiBase, function, parameters);
        }

        /// <summary>Static builder so other types can build URLs without a client instance.</summary>
        public static string CreateUri(string apiBase, string function, IDictionary<string, object?>? parameters = null)
        {
            // Pairs are appended in dictionary order as key=value& with each value written through
            // ToString. For example, function "f" with {a=1, b=null} gives base/f?a=1&b=&, and
            // with no parameters the URL still ends in "?".
            var query = string.Empty;
            if (parameters != null)
            {
                foreach (var kvp in parameters)
                {
                    query += kvp.Key + "=" + kvp.Value?.ToString() + "&";
                }
            }

            return (apiBase ?? DefaultApiBase).TrimEnd('/') + "/" + function + "?" + query;
        }

        /// <summary>getApiKey: X-SellerID/X-APIKey key exchange.</summary>
        public async Task<ApiCallResult<ApplicationApiResponse>> GetApiKeyAsync(string sellerId, string apiKey, CancellationToken ct = default)
        {
            // This call has no query string or body; the seller id and key travel only in headers,
            // and a null value is sent as empty.
            using var request = new HttpRequestMessage(HttpMethod.Get, CreateUri("getApiKey", null));
            AddLegacyHeaders(request);
            request.Headers.TryAddWithoutValidation("X-SellerID", sellerId ?? string.Empty);
            request.Headers.TryAddWithoutValidation("X-APIKey", apiKey ?? string.Empty);
            return await SendAsync<ApplicationApiResponse>(request, ct).ConfigureAwait(false);
        }

        /// <summary>getArchiveAccount: challenge-signed account query.</summary>
        public Task<ApiCallResult<ApiResponse>> GetArchiveAccountAsync(string apiKey, string username, string apiSecret, CancellationToken ct = default)
        {
            // Only the API key and the derived challenge go on the wire; the secret itself is
            // never sent.
            var form = new[]
            {
                new KeyValuePair<string, string>("api_key", apiKey),
                new KeyValuePair<string, string>("challenge", ComputeChallenge(username, apiSecret))
            };
            return PostFormAsync<ApiResponse>("getArchiveAccount", form, ct);
        }

        /// <summary>submitArchiveRequest: announces an archive request for a repository path.</summary>
        public Task<ApiCallResult<ApiResponse>> SubmitArchiveRequestAsync(
            string apiKey,
            string username,
            string apiSecret,
            string repo,
            string path,
            long bytes,
            int items,
            CancellationToken ct = default)
        {
            var form = new[]
            {
                new KeyValuePair<string, string>("api_key", apiKey),
                new KeyValuePair<string, string>("challenge", ComputeChallenge(username, apiSecret)),
                new KeyValuePair<string, string>("repo", repo),
                new KeyValuePair<string, string>("path", path),
                new KeyValuePair<string, string>("bytes", bytes.ToString()),
                new KeyValuePair<string, string>("items", items.ToString())
            };
            return PostFormAsync<ApiResponse>("submitArchiveRequest", form, ct);
        }

        /// <summary>completeArchiveRequest: reports the result of an archive request, identified by its token.</summary>
        public Task<ApiCallResult<ApiResponse>> CompleteArchiveRequestAsync(
            string apiKey,
            string username,
            string apiSecret,
            string repo,
            string path,
            long bytes,
            bool result,
            string token,
            int items,
            CancellationToken ct = default)
        {
            // result is sent through bool.ToString as "True" or "False", and the token marks which
            // request is being completed.
            var form = new[]
            {
                new KeyValuePair<string, string>("api_key", apiKey),
                new KeyValuePair<string, string>("challenge", ComputeChallenge(username, apiSecret)),
                new KeyValuePair<string, string>("repo", repo),
                new KeyValuePair<string, string>("path", path),
                new KeyValuePair<string, string>("bytes", bytes.ToString()),
                new KeyValuePair<string, string>("result", result.ToString()),
                new KeyValuePair<string, string>("token", token),
                new KeyValuePair<string, string>("items", items.ToString())
            };
            return PostFormAsync<ApiResponse>("completeArchiveRequest", form, ct);
        }

        private async Task<ApiCallResult<T>> PostFormAsync<T>(string function, KeyValuePair<string, string>[] form, CancellationToken ct)
        {
            // The using declaration disposes the request, and its form content with it, only after
            // the awaited SendAsync returns.
            using var request = new HttpRequestMessage(HttpMethod.Post, CreateUri(function, null));
            AddLegacyHeaders(request);
            request.Content = new FormUrlEncodedContent(form);
            return await SendAsync<T>(request, ct).ConfigureAwait(false);
        }

        private async Task<ApiCallResult<T>> SendAsync<T>(HttpRequestMessage request, CancellationToken ct)
        {
            using var response = await _httpClient.SendAsync(request, ct).ConfigureAwait(false);
            // On a non-success status the body is never read, so callers must check
            // IsSuccessStatusCode before they use Content or Response.
            if (!response.IsSuccessStatusCode)
            {
                return new ApiCallResult<T>(response.StatusCode, false, null, default);
            }

            var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            // Malformed JSON makes DeserializeObject throw, so a success status can still end in
            // an exception.
            var parsed = JsonConvert.DeserializeObject<T>(content);
            return new ApiCallResult<T>(response.StatusCode, true, content, parsed);
        }

        private static void AddLegacyHeaders(HttpRequestMessage request)
        {
            // Every request gets this empty Cookie header before any call-specific headers are
            // added.
            request.Headers.TryAddWithoutValidation("Cookie", string.Empty);
        }
    }
}
