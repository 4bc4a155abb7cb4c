using Archive.Recovery.Core.Http;

namespace Archive.Recovery.WebDav.Handlers
{
    /// <summary>
    /// Static handler for OPTIONS: announces WebDAV class 1 and 2 (locking) and the methods the
    /// engine routes.
    /// </summary>
    public static class OptionsHandler
    {
        public const string AllowedMethods = "OPTIONS, PROPFIND, PROPPATCH, HEAD, GET, PUT, DELETE, COPY, MOVE, MKCOL, LOCK, UNLOCK";

        public static void Handle(IDavRequest req, IDavResponse resp, PathInfo pathInfo, IClientProfile? profile)
        {
            resp.StatusCode = 200;
            resp.AddHeader("DAV", "1, 2");
            resp.AddHeader("Allow", AllowedMethods);
            // Only profiles that name an authoring protocol (the Windows redirector) get it.
            if (!string.IsNullOrEmpty(profile?.MsAuthorVia))
                resp.AddHeader("MS-Author-Via", profile.MsAuthorVia);
            resp.ContentLength64 = 0;
        }
    }
}
