using System;
using System.Runtime.CompilerServices;
using Archive.Recovery.Core.Http;
using Archive.Recovery.Core.Utilities;

namespace Archive.Recovery.WebDav;

/// <summary>
/// macOS Finder litters every WebDAV mount with metadata traffic: Spotlight
/// index markers, Quick Look caches, AppleDouble companions and the like.
///
/// This policy answers such requests itself instead of passing them on to
/// storage. It operates on the <see cref="IDavResponse"/> abstraction, so it
/// slots in as a single early-return branch.
/// </summary>
public static class FinderMetadataPolicy
{
    /// <summary>
    /// Marker files macOS looks for at the volume root to decide whether to index
    /// the volume or cache thumbnails for it.
    /// </summary>
    public static readonly string[] OptOutMarkers =
    {
        ".metadata_never_index",
        ".metadata_never_index_unless_rootfs",
        ".ql_disablethumbnails",
        ".ql_disablecache",
    };

    /// <summary>True for the clean root path of a macOS Finder opt-out marker.</summary>
    public static bool IsRootOptOutMarker(string urlAbsolutePath)
    {
        // Null, empty and "/" are never markers.
        if (string.IsNullOrEmpty(urlAbsolutePath)) return false;

        var segments = urlAbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        // Only a single segment counts, so "/repo/.metadata_never_index" is not a root marker.
        if (segments.Length != 1) return false;

        // Segments are percent-decoded before comparison, so an escaped marker name still matches.
        var name = Uri.UnescapeDataString(segments[0]);
        foreach (var marker in OptOutMarkers)
        {
            if (string.Equals(name, marker, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// True if any path segment is a known macOS / Windows junk artifact.
    /// </summary>
    public static bool IsJunkPath(string urlAbsolutePath)
    {
        if (string.IsNullOrEmpty(urlAbsolutePath)) return false;
        var segments = urlAbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var segment in segments)
        {
            // Decoded per segment, so an escaped slash inside a segment cannot split it further.
            var decoded = Uri.UnescapeDataString(segment);
            if (IsJunkName(decoded)) return true;
        }
        return false;
    }

    public static bool IsJunkName(string segment) => MacJunkFiles.IsJunkName(segment);

    /// <summary>
    /// Try to short-circuit a request that targets Finder metadata.
    /// Returns true if the request was handled (caller should not dispatch
    /// further); false to continue.
    /// </summary>
    /// <param name="method">HTTP method as received from the listener (case-sensitive).</param>
    /// <param name="req">Incoming request (used for the URL).</param>
    /// <param name="resp">Outgoing response, populated on a hit.</param>
    public static async System.Threading.Tasks.Task<bool> TryHandleAsync(
        string method,
        IDavRequest req,
        IDavResponse resp,
        System.Threading.CancellationToken ct,
        VirtualFileSystem vfs = null)
    {
        // Case-sensitive match on the method: a lower-case verb falls through and returns false.
        switch (method)
        {
            case "PUT":
                // Drain the body so keep-alive streams don't desync, then ack
                // with 201. The bytes are not stored.
                await DrainAsync(req, ct);
                resp.StatusCode = 201;
                return true;

            case "MKCOL":
                // Acknowledged without creating anything.
                resp.StatusCode = 201;
                return true;

            case "PROPFIND":
                // Only root opt-out markers are reported present, so macOS skips indexing; every
                // other metadata path reads as missing.
                if (IsRootOptOutMarker(req.Url.AbsolutePath))
                {
                    // Report the marker as present.
                    WritePresentMarker(req, resp);
                    return true;
                }
                // Still returns true: junk metadata never reaches storage even on a miss.
                resp.StatusCode = 404;
                return true;

            case "GET":
            case "HEAD":
                if (IsRootOptOutMarker(req.Url.AbsolutePath))
                {
                    resp.StatusCode = 200;
                    resp.ContentType = "application/octet-stream";
                    // An empty body keeps the marker consistent with the PROPFIND answer of length
                    // 0.
                    resp.ContentLength64 = 0;
                    return true;
                }
                resp.StatusCode = 404;
                return true;

            case "DELETE":
                // Acknowledged in any case; a junk object that really was stored
                // is removed as well.
                await DeleteStoredJunkAsync(req, vfs, ct);
                resp.StatusCode = 204;
                return true;

            case "UNLOCK":
                resp.StatusCode = 204;
                return true;

            case "LOCK":
                // Answered with a synthetic lock, without contacting the provider.
                await DrainAsync(req, ct);
                WriteSyntheticLock(req, resp);
                return true;

            case "PROPPATCH":
                // Properties are not stored; an empty multistatus reads as success.
                await DrainAsync(req, ct);
                WriteEmptyMultistatus(req, resp);
                return true;

            case "MOVE":
            case "COPY":
                // Acknowledged without touching storage.
                resp.StatusCode = 201;
                // No body is drained here, unlike PUT, LOCK and PROPPATCH.
                return true;
        }
        return false;
    }

    /// <summary>
    /// Removes a junk object that actually exists in storage, provided the credential
    /// allows deletes. Best effort: any failure is swallowed.
    /// </summary>
    private static async System.Threading.Tasks.Task DeleteStoredJunkAsync(
        IDavRequest req,
        VirtualFileSystem vfs,
        System.Threading.CancellationToken ct)
    {
        if (vfs == null) return;
        try
        {
            var pathInfo = vfs.Parse(req.Url.AbsolutePath);
            if (pathInfo.IsNotFound || pathInfo.Credential == null) return;
            if (string.IsNullOrEmpty(pathInfo.S3Key)) return;
            // Without delete rights the stored object stays while the client still sees 204.
            if (!pathInfo.Credential.allow_delete) return;

            var provider = vfs.Router.GetDirectProvider(pathInfo.RepoName);
            if (provider == null) return;

            // Checked first so deleting a missing object costs no delete call.
            if (await provider.ExistsAsync(pathInfo.S3Key, ct))
                await provider.DeleteAsync(pathInfo.S3Key, ct);
        }
        catch
        {
            // Best effort, and the protocol answer is already decided.
        }
    }

    /// <summary>
    /// Drain via the IDavRequest abstraction. Reads in 80 KiB windows; stops
    /// when the input stream signals EOF.
    /// </summary>
    private static async System.Threading.Tasks.Task DrainAsync(IDavRequest req, System.Threading.CancellationToken ct)
    {
        try
        {
            const int chunkSize = 80 * 1024;
            var buf = new byte[chunkSize];
            // Reads until a zero-byte read; an exception stops draining silently and the response
            // is still written.
            while (await req.InputStream.ReadAsync(buf, 0, buf.Length, ct) > 0)
            {
            }
        }
        catch { /* best effort */ }
    }

    private static void WriteSyntheticLock(IDavRequest req, IDavResponse resp)
    {
        // Stateless: a fresh GUID token per response, in the answer LOCK gives.
        var token = "opaquelocktoken:" + System.Guid.NewGuid().ToString();
        Handlers.LockHandler.WriteLockAnswer(resp, token, 600);
    }

    /// <summary>
    /// The opt-out marker as a response that reads as present to a PROPFIND:
    /// an empty file with fixed dates and etag.
    /// </summary>
    private static void WritePresentMarker(IDavRequest req, IDavResponse resp)
    {
        var path = req.Url.AbsolutePath;
        // The decoded name is XML-escaped below, since it comes from the request.
        var name = Uri.UnescapeDataString(path.Trim('/'));
        var xml =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
            "<D:multistatus xmlns:D=\"DAV:\"><D:response>" +
            "<D:href>" + VolumePath.Emit(path) + "</D:href>" +
            "<D:propstat><D:prop>" +
            "<D:resourcetype/>" +
            "<D:displayname>" + System.Security.SecurityElement.Escape(name) + "</D:displayname>" +
            "<D:getcontentlength>0</D:getcontentlength>" +
            "<D:getcontenttype>application/octet-stream</D:getcontenttype>" +
            "<D:getlastmodified>Mon, 01 Jan 2024 00:00:00 GMT</D:getlastmodified>" +
            "<D:creationdate>2024-01-01T00:00:00Z</D:creationdate>" +
            "<D:getetag>\"dve-marker\"</D:getetag>" +
            "<D:supportedlock/>" +
            "</D:prop><D:status>HTTP/1.1 200 OK</D:status></D:propstat>" +
            "</D:response></D:multistatus>";
        // 207 Multi-Status, as PROPFIND expects.
        resp.StatusCode = 207;
        resp.ContentType = "application/xml; charset=utf-8";
        var bytes = System.Text.Encoding.UTF8.GetBytes(xml);
        resp.ContentLength64 = bytes.Length;
        resp.OutputStream.Write(bytes, 0, bytes.Length);
    }

    private static void WriteEmptyMultistatus(IDavRequest req, IDavResponse resp)
    {
        var xml =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
            "<D:multistatus xmlns:D=\"DAV:\"><D:response>" +
            "<D:href>" + VolumePath.Emit(req.Url.AbsolutePath) + "</D:href>" +
            "<D:propstat><D:prop/>" +
            "<D:status>HTTP/1.1 200 OK</D:status>" +
            "</D:propstat></D:response></D:multistatus>";
        resp.StatusCode = 207;
        resp.ContentType = "application/xml; charset=utf-8";
        var bytes = System.Text.Encoding.UTF8.GetBytes(xml);
        resp.ContentLength64 = bytes.Length;
        resp.OutputStream.Write(bytes, 0, bytes.Length);
    }
}
