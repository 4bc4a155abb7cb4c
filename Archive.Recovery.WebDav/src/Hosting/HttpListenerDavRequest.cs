/*
 * Adapts an HttpListenerRequest to the IDavRequest abstraction the engine consumes. Every member
 * except Url forwards straight to the wrapped request. Url is built on first read from the raw
 * request target and a host value, then cached for later reads.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using Archive.Recovery.Core.Http;

namespace Archive.Recovery.WebDav.Hosting
{
    public sealed class HttpListenerDavRequest : IDavRequest
    {
        private readonly HttpListenerRequest _request;
        private Uri? _url;

        public HttpListenerDavRequest(HttpListenerRequest request)
        {
            // A null request is rejected at construction, so every forwarding member can use
            // _request without a null check.
            _request = request ?? throw new ArgumentNullException(nameof(request));
        }

        public string HttpMethod => _request.HttpMethod;

        public Uri Url
        {
            get
            {
                // Built lazily and kept in _url, so later reads return the same Uri instance.
                if (_url == null)
                {
                    var host = _request.UserHostName;
                    // The Host header value is used first. When it is null or empty, the authority
                    // of the listener's parsed Url is used, and host stays empty only if that Url
                    // is null too.
                    if (string.IsNullOrEmpty(host) && _request.Url != null)
                    {
                        host = _request.Url.Authority;
                    }
                    // The scheme passed here is the literal "http", whatever prefix the listener
                    // was opened on.
                    _url = DavUrl.FromRawTarget(_request.RawUrl, host, "http");
                }
                return _url;
            }
        }

        public NameValueCollection Headers => _request.Headers;

        public Stream InputStream => _request.InputStream;

        public string? ContentType => _request.ContentType;

        public Encoding? ContentEncoding => _request.ContentEncoding;

        public long ContentLength64 => _request.ContentLength64;
    }
}
