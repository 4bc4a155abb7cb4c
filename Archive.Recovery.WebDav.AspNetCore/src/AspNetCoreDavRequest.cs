/*
 * Wraps an ASP.NET Core request so the WebDAV engine can read the method, URL, headers, body and
 * length through IDavRequest. The URL and the header collection are built on first access and
 * cached in fields, so later changes to the underlying request are not reflected in them. The
 * other members read the request live on every call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using Microsoft.AspNetCore.Http;
using Archive.Recovery.Core.Http;
namespace Archive.Recovery.WebDav.AspNetCore
{
    /// <summary>
    /// Adapts an ASP.NET Core <see cref="HttpRequest"/> to the engine's
    /// minimal WebDAV request abstraction.
    /// </summary>
    public sealed class AspNetCoreDavRequest : IDavRequest
    {
        private readonly HttpRequest _request;
        /// <summary>
        /// Lazily built caches for Headers and Url; null means not yet computed.
        /// </summary>
        private NameValueCollection _headers;
        private Uri _url;
        public AspNetCoreDavRequest(HttpRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            _request = request;
        }

        public string HttpMethod
        {
            get
            {
                return _request.Method;
            }
        }

        public Uri Url
        {
            get
            {
                if (_url == null)
                {
                    // Falls back to "localhost" when the request carried no Host header.
                    string host = _request.Host.HasValue ? _request.Host.Value : "localhost";
                    // RawTarget holds the request target as the client sent it, before path
                    // decoding, so percent-escapes such as %20 survive into the URL.
                    var rawFeature = _request.HttpContext.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpRequestFeature>();
                    string raw = rawFeature != null ? rawFeature.RawTarget : null;
                    // Without a raw target the URL is rebuilt from base path, path and query, e.g.
                    // "/app" + "/dav/x" + "?a=1"; the path parts are already decoded by ASP.NET
                    // Core, so escapes may differ from the wire form.
                    if (string.IsNullOrEmpty(raw))
                    {
                        raw = _request.PathBase.Value + _request.Path.Value + _request.QueryString.Value;
                    }

                    // The scheme defaults to http when the request reports none.
                    _url = DavUrl.FromRawTarget(raw, host, _request.Scheme ?? "http");
                }

                return _url;
            }
        }

        public NameValueCollection Headers
        {
            get
            {
                if (_headers == null)
                {
                    // Case-insensitive keys follow HTTP header name rules, so "depth" and "Depth"
                    // find the same entry.
                    _headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
                    foreach (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> header in _request.Headers)
                    {
                        // A header sent several times collapses into one string, because
                        // StringValues.ToString joins multiple values with commas.
                        _headers[header.Key] = header.Value.ToString();
                    }
                }

                return _headers;
            }
        }

        public Stream InputStream
        {
            get
            {
                return _request.Body;
            }
        }

        public string ContentType
        {
            get
            {
                return _request.ContentType;
            }
        }

        public Encoding ContentEncoding
        {
            get
            {
                // Reports UTF-8 whatever charset the Content-Type names.
                return Encoding.UTF8;
            }
        }

        public long ContentLength64
        {
            get
            {
                // Yields -1 when no Content-Length header is present, for example with chunked
                // bodies, so callers can tell an unknown length from zero.
                long? length = _request.ContentLength;
                return length.HasValue ? length.Value : -1L;
            }
        }
    }
}
