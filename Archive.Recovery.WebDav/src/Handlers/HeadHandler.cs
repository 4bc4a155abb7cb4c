using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Http;
using Archive.Recovery.Core.Providers;
using Archive.Recovery.Core.Utilities;

namespace Archive.Recovery.WebDav.Handlers
{
    /// <summary>
    /// Handles HEAD requests — same as GET but returns headers only, no body.
    /// Windows uses HEAD to check if a file exists and get its size metadata.
    /// </summary>
    public static class HeadHandler
    {
        /// <summary>
        /// Mirrors GET's status decisions without a body; the checks run in the same order, so HEAD
        /// and GET agree on 200, 403-free probes and 404.
        /// </summary>
        public static async Task HandleAsync(
            IDavRequest req,
            IDavResponse resp,
            PathInfo pathInfo,
            VirtualFileSystem vfs,
            CancellationToken ct,
            IClientProfile? profile = null)   // optional — null defaults to GenericClientProfile.Instance
        {
            profile = profile ?? GenericClientProfile.Instance;
            // Directories answer 200 with no headers, before any credential check.
            if (pathInfo.IsRoot || pathInfo.IsRepoRoot || pathInfo.IsDirectory)
            {
                resp.StatusCode = 200;
                return;
            }

            if (pathInfo.IsNotFound || pathInfo.Credential is null)
            {
                resp.StatusCode = 404;
                return;
            }

            var cred = pathInfo.Credential;

            // Profile-gated synthetic desktop.ini: answer the probe with a bare 200.
            if (profile.EmitDesktopIni && IsRepoRootDesktopIni(pathInfo))
            {
                // No Content-Length is sent for the synthetic file, although GET serves a
                // non-empty body.
                resp.StatusCode = 200;
                return;
            }

            // Archive files are not resolved in the index here, so any path under an archive
            // repository with a provider answers 200, even if GET would return 404.
            if (cred.repo_type == Credential.RepositoryType.SevenZip ||
                cred.repo_type == Credential.RepositoryType.Tar)
            {
                var provider = vfs.Router.GetArchiveProvider(cred.repo_name);
                if (provider is null) { resp.StatusCode = 404; return; }
                resp.StatusCode = 200;
                return; // We don't know size without decompressing — return 200 with no Content-Length
            }

            {
                // Unlike GET, HEAD does not check allow_download, so size and existence are
                // reported to credentials that cannot download.
                var provider = vfs.Router.GetDirectProvider(cred.repo_name);
                if (provider is null) { resp.StatusCode = 404; return; }

                var entry = await provider.GetMetadataAsync(pathInfo.S3Key, ct);
                if (entry is null) { resp.StatusCode = 404; return; }

                resp.StatusCode = 200;
                resp.ContentLength64 = entry.Size;
                resp.ContentType = MimeTypes.GetContentType(pathInfo.S3Key);
                resp.AddHeader("Accept-Ranges", "bytes");
                resp.AddHeader("Last-Modified", entry.LastModified.ToString("R"));
                if (!string.IsNullOrEmpty(entry.ETag))
                    resp.AddHeader("ETag", entry.ETag);
            }
        }

        // True when the path is the repo-root desktop.ini (single segment,
        // case-insensitive). Shared by HEAD and GET.
        internal static bool IsRepoRootDesktopIni(PathInfo pathInfo) =>
            pathInfo.Segments is { Length: 1 } segs
          && string.Equals(segs[0], "desktop.ini", StringComparison.OrdinalIgnoreCase);
    }
}
