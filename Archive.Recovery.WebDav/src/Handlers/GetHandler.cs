using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Http;
using Archive.Recovery.Core.Providers;
using Archive.Recovery.Core.Utilities;

namespace Archive.Recovery.WebDav.Handlers
{
    /// <summary>
    /// Handles GET and HEAD requests for files.
    ///
    /// Supports HTTP Range requests:
    ///   Range: bytes=0-1023     → first 1024 bytes
    ///   Range: bytes=1024-      → everything from 1024 to end
    ///   Range: bytes=-512       → last 512 bytes
    /// </summary>
    public static class GetHandler
    {
        /// <summary>Handles both GET and HEAD (method filtered earlier).</summary>
        public static async Task HandleAsync(
            IDavRequest req,
            IDavResponse resp,
            PathInfo pathInfo,
            VirtualFileSystem vfs,
            CancellationToken ct,
            IClientProfile? profile = null)   // optional — null defaults to GenericClientProfile.Instance
        {
            // From here on profile is never null, so profile members are read without null checks.
            profile = profile ?? GenericClientProfile.Instance;
            // Root, repo root or directories: GET returns a short plain-text hint;
            // clients use PROPFIND for directories.
            if (pathInfo.IsRoot || pathInfo.IsRepoRoot || pathInfo.IsDirectory)
            {
                // Directory GETs always return 200 with a fixed hint, even before credential or
                // download checks.
                resp.StatusCode = 200;
                resp.ContentType = "text/plain; charset=utf-8";
                var body = System.Text.Encoding.UTF8.GetBytes("Use PROPFIND to list directory contents.");
                resp.ContentLength64 = body.Length;
                resp.OutputStream.Write(body, 0, body.Length);
                return;
            }

            // Checked after the directory case, so an unresolved directory path still gets 200,
            // not 404.
            if (pathInfo.IsNotFound || pathInfo.Credential is null)
            {
                resp.StatusCode = 404;
                return;
            }

            var cred = pathInfo.Credential;

            // Repo-root desktop.ini synthesis is gated by the client profile.
            // It is served BEFORE the download gate, so the synthesized bytes
            // are returned even when cred.allow_download is false.
            if (profile.EmitDesktopIni && HeadHandler.IsRepoRootDesktopIni(pathInfo))
            {
                // Returns before the allow_download check, so this file is served even to
                // credentials without download permission.
                ServeDesktopIni(resp, cred.repo_type, profile);
                return;
            }

            if (!cred.allow_download)
            {
                resp.StatusCode = 403;
                return;
            }

            if (cred.repo_type == Credential.RepositoryType.SevenZip ||
                cred.repo_type == Credential.RepositoryType.Tar)
            {
                // Serve from a backup archive
                await ServeBackupFileAsync(req, resp, pathInfo, vfs, ct);
            }
            else
            {
                await ServeDirectFileAsync(req, resp, pathInfo, vfs, ct);
            }
        }

        // ---- Synthetic desktop.ini ----
        private static void ServeDesktopIni(IDavResponse resp, Credential.RepositoryType repoType, IClientProfile profile)
        {
            // ASCII encoding keeps the byte count equal to the character count for this content;
            // any non-ASCII icon resource characters would become '?'.
            var bytes = System.Text.Encoding.ASCII.GetBytes(DesktopIni.Build(profile, repoType));
            resp.StatusCode = 200;
            resp.ContentType = "text/plain";
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
        }

        // ---- Serve a direct S3 file ----

        private static async Task ServeDirectFileAsync(
            IDavRequest req,
            IDavResponse resp,
            PathInfo pathInfo,
            VirtualFileSystem vfs,
            CancellationToken ct)
        {
            var provider = vfs.Router.GetDirectProvider(pathInfo.RepoName);
            if (provider is null) { resp.StatusCode = 404; return; }

            var entry = await provider.GetMetadataAsync(pathInfo.S3Key, ct);
            if (entry is null) { resp.StatusCode = 404; return; }

            // HTTP conditional GET (RFC 7232 §6.4): if the client's ETag matches, return 304
            if (!string.IsNullOrEmpty(entry.ETag))
            {
                var ifNoneMatch = req.Headers["If-None-Match"];
                // Comparison is a single trimmed, case-insensitive equality; lists of ETags and
                // the "*" form do not match.
                if (!string.IsNullOrEmpty(ifNoneMatch) &&
                    string.Equals(ifNoneMatch.Trim(), entry.ETag.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    resp.StatusCode = 304;
                    resp.AddHeader("ETag", entry.ETag);
                    resp.AddHeader("Cache-Control", "no-cache");
                    return;
                }
            }

            resp.AddHeader("Accept-Ranges", "bytes");
            resp.AddHeader("Last-Modified", entry.LastModified.ToString("R"));
            if (!string.IsNullOrEmpty(entry.ETag))
                resp.AddHeader("ETag", entry.ETag);

            // No caching — the WebDAV server is a virtual drive over mutable data.
            resp.AddHeader("Cache-Control", "no-cache");
            resp.AddHeader("Pragma", "no-cache");

            resp.ContentType = MimeTypes.GetContentType(pathInfo.S3Key);

            var rangeHeader = req.Headers["Range"];
            // TryParse yields three outcomes: a satisfiable range (206), an unsatisfiable range
            // (416), or no usable range (full 200).
            if (RangeHeader.TryParse(rangeHeader, entry.Size, out var range, out var unsatisfiable))
            {
                resp.StatusCode = 206;
                // Both ends are inclusive: for a 10000-byte object and bytes=-512 this gives
                // "bytes 9488-9999/10000".
                resp.AddHeader("Content-Range", $"bytes {range.From}-{range.To}/{entry.Size}");
                resp.ContentLength64 = range.Length;

                using var rangeStream = await provider.OpenReadRangeAsync(
                    pathInfo.S3Key, range.From, range.To, ct);
                await rangeStream.CopyToAsync(resp.OutputStream, 81920, ct);
            }
            else if (unsatisfiable)
            {
                // RFC 7233 §4.4: client sent a Range header that we can't
                // honour — respond 416 and advertise the full resource length.
                resp.StatusCode = 416;
                resp.AddHeader("Content-Range", "bytes */" + entry.Size);
            }
            else
            {
                resp.StatusCode = 200;
                resp.ContentLength64 = entry.Size;

                using var fullStream = await provider.OpenReadAsync(pathInfo.S3Key, ct);
                await fullStream.CopyToAsync(resp.OutputStream, 81920, ct);
            }
        }

        // ---- Serve a file from a backup archive ----

        private static async Task ServeBackupFileAsync(
            IDavRequest req,
            IDavResponse resp,
            PathInfo pathInfo,
            VirtualFileSystem vfs,
            CancellationToken ct)
        {
            try
            {
                var segs = pathInfo.Segments;
                // At least machine id, archive name and drive folder are needed; shorter paths
                // cannot name a file inside an archive.
                if (segs is null || segs.Length < 3) { resp.StatusCode = 404; return; }

                var machineId = segs[0];
                var archiveName = segs[1];
                // Segments[2] is the drive folder (possibly in "<DriveLetter> Drive"
                // display form); Segments[3..] is the path inside the index.
                var driveKey = DriveDisplayToKey(segs[2]);
                // Example: segments [machine, archive, "C Drive", "Users", "a.txt"] give index path
                // "C:/Users/a.txt".
                var indexPath = segs.Length > 3
                    ? driveKey + "/" + string.Join("/", segs, 3, segs.Length - 3)
                    : driveKey;

                var archiveProvider = vfs.Router.GetArchiveProvider(pathInfo.RepoName);
                if (archiveProvider is null) { resp.StatusCode = 404; return; }

                var index = await archiveProvider.LoadIndexAsync(machineId, archiveName, ct);
                if (index is null) { resp.StatusCode = 404; return; }

                var indexProvider = new IndexProvider(pathInfo.RepoName, machineId, index);
                if (!indexProvider.TryResolve(indexPath, out var indexEntry)) { resp.StatusCode = 404; return; }

                var archivePath = indexEntry!.Value.Value.ContainedInArchive;
                if (string.IsNullOrEmpty(archivePath)) { resp.StatusCode = 404; return; }

                // forceRequery is false, so the machine's cached archive list answers when it has
                // one.
                var archive = await archiveProvider.GetArchive(archivePath, machineId, false);
                if (archive is null) { resp.StatusCode = 404; return; }

                // Opening the stream runs on the thread pool because the archive provider call is
                // synchronous.
                using var stream = await Task.Run(
                    () => archiveProvider.OpenFileStream(archive, null, indexEntry), ct);

                resp.StatusCode = 200;
                // Archive entries are sent whole; ranges are not supported, so Range headers are
                // ignored.
                resp.AddHeader("Accept-Ranges", "none");
                resp.ContentType = MimeTypes.GetContentType(pathInfo.Segments[^1]);
                resp.ContentLength64 = stream.Length;
                await stream.CopyToAsync(resp.OutputStream, 81920, ct);
            }
            catch (Exception ex)
            {
                MessageHelper.WriteMessage($"[GET] Backup file serve failed: {ex.Message}", false);
                // The status is set after writing may already have started; if the body began
                // streaming, the 500 may not reach the client.
                resp.StatusCode = 500;
            }
        }

        // ---- Path helpers ----
        //
        // Translates the drive display segment "<Letter> Drive" back to the
        // index key "<Letter>:"; any other segment is returned unchanged.
        private static string DriveDisplayToKey(string segment)
        {
            // Only the display form itself, a letter and " Drive" (7 characters): "C Drive" becomes
            // "C:", while a longer name such as "Data Drive" stays as it is.
            if (segment.Length == 7
                && segment.EndsWith(" Drive")
                && char.IsLetter(segment[0]))
            {
                return segment[0] + ":";
            }
            return segment;
        }
    }
}
