/*
 * Holds one HTTP reply as a status code, a success flag, the raw body text and the parsed body.
 */
using System.Net;

namespace Archive.Recovery.Core.Api
{
    /// <summary>
    /// One-shot response wrapper for the TorreVik JSON API.
    /// </summary>
    public sealed class ApiCallResult<T>
    {
        /// <summary>
        /// On failed calls SendAsync passes a null Content and a default Response; all setters are
        /// private, so the values are fixed once constructed.
        /// </summary>
        public ApiCallResult(HttpStatusCode statusCode, bool isSuccessStatusCode, string? content, T? response)
        {
            StatusCode = statusCode;
            IsSuccessStatusCode = isSuccessStatusCode;
            Content = content;
            Response = response;
        }

        public HttpStatusCode StatusCode { get; private set; }
        public bool IsSuccessStatusCode { get; private set; }
        public string? Content { get; private set; }
        public T? Response { get; private set; }
    }
}
