/*
 * Handles UNLOCK by matching the Lock-Token header against the lock held on the resource's key.
 * When the token matches and a queued upload is still pending, the write-behind queue releases the
 * lock later. Otherwise a local holder's auto-lock is released, a manual lock only loses its
 * WebDAV token, and a match on the underlying lock token releases it. Answers 204 on success, 404
 * for an unknown path, 409 when no lock is held and 400 on a token mismatch.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Archive.Recovery.Core.Http;
using Archive.Recovery.Core.Providers;

namespace Archive.Recovery.WebDav.Handlers
{
    public static class UnlockHandler
    {
        public static async Task HandleAsync(IDavRequest req, IDavResponse resp, PathInfo pathInfo, LockManager lockManager, CancellationToken ct, VirtualFileSystem? vfs = null)
        {
            if (pathInfo.IsNotFound || pathInfo.Credential == null)
            {
                resp.StatusCode = 404;
                return;
            }
            var lockTokenHeader = req.Headers["Lock-Token"];
            string? tokenToUnlock = ExtractLockToken(lockTokenHeader);
            var heldLock = lockManager.GetHeldLock(pathInfo.Credential.repo, pathInfo.S3Key);

            // Release deferral: UNLOCK arriving while the buffered file is still being uploaded.
            if (heldLock != null && vfs != null && tokenToUnlock != null &&
                (string.Equals(heldLock.WebDavLockToken, tokenToUnlock, StringComparison.Ordinal) ||
                 heldLock.LockToken == tokenToUnlock))
            {
                var unlockProvider = vfs.Router.GetDirectProvider(pathInfo.RepoName);
                // When ReleaseAfterFlush returns false, the request falls through to the immediate
                // checks below.
                if (unlockProvider?.WriteBehind != null && unlockProvider.WriteBehind.ReleaseAfterFlush(pathInfo.S3Key, heldLock))
                {
                    // The write-behind queue releases the lock once the upload completes.
                    // Always 204 here: the editor is discarding its handle either way, and there is no
                    // body to report a failure in.
                    resp.StatusCode = 204;
                    return;
                }
            }

            if (heldLock != null && heldLock.IsLocalHolder &&
                !string.IsNullOrEmpty(heldLock.WebDavLockToken) &&
                string.Equals(heldLock.WebDavLockToken, tokenToUnlock, StringComparison.Ordinal))
            {
                // An auto-lock is released outright; otherwise only the WebDAV token is cleared,
                // so the underlying lock stays held and the shell is told its lock state changed.
                if (heldLock.IsAutoLock)
                {
                    await lockManager.ReleaseLockAsync(heldLock, ct);
                }
                else
                {
                    heldLock.WebDavLockToken = null;
                    Archive.Recovery.WebDav.ShellNotifier.NotifyFileLockChanged(pathInfo.RepoName, pathInfo.S3Key);
                }
                resp.StatusCode = 204;
            }
            else if (heldLock != null && tokenToUnlock != null && heldLock.LockToken == tokenToUnlock)
            {
                // Reached when the token matches the underlying lock token, whether or not the
                // holder is local.
                await lockManager.ReleaseLockAsync(heldLock, ct);
                resp.StatusCode = 204;
            }
            else if (heldLock == null)
            {
                resp.StatusCode = 409; // Lock not found
            }
            else
            {
                resp.StatusCode = 400; // Token mismatch
            }
        }

        /// <summary>
        /// Returns the text between the first '&lt;' and the first '&gt;' when '&gt;' comes later,
        /// else the trimmed header; "&lt;t:1&gt;" gives "t:1", "t:1 " gives "t:1", and null or
        /// empty gives null.
        /// </summary>
        internal static string? ExtractLockToken(string? header)
        {
            if (string.IsNullOrEmpty(header)) return null;
            int start = header.IndexOf('<');
            int end = header.IndexOf('>');
            if (start >= 0 && end > start)
            {
                return header.Substring(start + 1, end - start - 1);
            }
            return header.Trim();
        }
    }
}
