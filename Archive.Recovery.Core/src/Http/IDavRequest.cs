/*
 * Declares a read-only view of an incoming HTTP request: method, URL, headers, body stream,
 * content type, optional encoding and a 64-bit length.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net.Http;
using System.Text;

namespace Archive.Recovery.Core.Http
{
    public interface IDavRequest
    {
        string HttpMethod { get; }
        Uri Url { get; }
        NameValueCollection Headers { get; }
        Stream InputStream { get; }
        string ContentType { get; }
        Encoding? ContentEncoding { get; }
        long ContentLength64 { get; }
    }
}
