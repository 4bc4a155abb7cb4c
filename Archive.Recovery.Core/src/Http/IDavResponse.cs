/*
 * Declares a settable HTTP response: status code, optional description and content type, length,
 * headers and a body stream, plus adding a header and closing.
 */
using System.Collections.Specialized;
using System.IO;

namespace Archive.Recovery.Core.Http
{
    public interface IDavResponse
    {
        int StatusCode { get; set; }
        string? StatusDescription { get; set; }
        string? ContentType { get; set; }
        long ContentLength64 { get; set; }
        NameValueCollection Headers { get; }
        Stream OutputStream { get; }
        void AddHeader(string name, string value);
        void Close();
    }
}
