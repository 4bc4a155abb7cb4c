using System;

namespace Archive.Recovery.Core.Http
{
    /// <summary>
    /// Builds a request's URL from the raw request target, so the path keeps the client's own
    /// escaping.
    /// </summary>
    public static class DavUrl
    {
        /// <summary>
        /// An origin-form target ("/a%20b?x") is joined to scheme and host; an absolute-form target
        /// is taken as it is; anything else (empty, "*") stands for the root.
        /// </summary>
        public static Uri FromRawTarget(string? rawTarget, string? host, string? scheme)
        {
            var authority = (string.IsNullOrEmpty(scheme) ? "http" : scheme) + "://" + (string.IsNullOrEmpty(host) ? "localhost" : host);
            if (!string.IsNullOrEmpty(rawTarget))
            {
                if (rawTarget[0] == '/')
                    return new Uri(authority + rawTarget, UriKind.Absolute);
                if (Uri.TryCreate(rawTarget, UriKind.Absolute, out var absolute)
                    && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
                    return absolute;
            }
            return new Uri(authority + "/", UriKind.Absolute);
        }
    }
}
