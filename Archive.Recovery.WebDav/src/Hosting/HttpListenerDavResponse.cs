/*
 * Adapts an HttpListenerResponse to the IDavResponse abstraction. Each property and method reads
 * or writes the wrapped response directly, so a value the engine sets lands on the live listener
 * response with no buffering in between.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using Archive.Recovery.Core.Http;

namespace Archive.Recovery.WebDav.Hosting
{
    public sealed class HttpListenerDavResponse : IDavResponse
    {
        private readonly HttpListenerResponse _response;

        public HttpListenerDavResponse(HttpListenerResponse response)
        {
            // Null is rejected at construction, so the members can forward without checks.
            _response = response ?? throw new ArgumentNullException(nameof(response));
        }

        public int StatusCode
        {
            get => _response.StatusCode;
            set => _response.StatusCode = value;
        }

        public string? StatusDescription
        {
            get => _response.StatusDescription;
            // The interface property is nullable while HttpListenerResponse.StatusDescription is
            // not, so the value is handed on with the null-forgiving operator, and a null is left
            // for the listener to handle.
            set => _response.StatusDescription = value!;
        }

        public string? ContentType
        {
            get => _response.ContentType;
            set => _response.ContentType = value;
        }

        public long ContentLength64
        {
            get => _response.ContentLength64;
            set => _response.ContentLength64 = value;
        }

        public NameValueCollection Headers => _response.Headers;

        public Stream OutputStream => _response.OutputStream;

        public void AddHeader(string name, string value) => _response.AddHeader(name, value);

        /// <summary>
        /// Close ends the listener response. Both the engine's finally block and CopyHandler call
        /// it inside try/catch, because it can be reached more than once for one request.
        /// </summary>
        public void Close() => _response.Close();
    }
}
