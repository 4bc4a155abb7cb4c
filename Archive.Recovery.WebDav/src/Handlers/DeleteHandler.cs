using System.Net;
using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Http;
using Archive.Recovery.Core.Providers;
using Archive.Recovery.Core.Utilities;

namespace Archive.Recovery.WebDav.Handlers
{
    /// <summary>
    /// Handles DELETE requests.
    /// Deletes a file or folder (and all contents) from the S3 bucket.
    /// Requires: Credential must have allow_delete = 1.
    /// </summary>
    public static class DeleteHandler
    {
        /// <summary>
        /// Deletes a file or folder. Order of checks: existence, root protection, delete
        /// permission, active-move guard, then the write-behind or locked path. Each failing check
        /// ends the request with its status and no body.
        /// </summary>
        public static async Task HandleAsync(
            IDavRequest req,
            IDavResponse resp,
            PathInfo pathInfo,
            VirtualFileSystem vfs,
            RepositoryRouter router,
            LockManager lockManager,
            CancellationToken ct,
            IClientProfile? profile = null)
        {
            // A path without a credential cannot be mapped to a repository, so it is treated like
            // a missing path.
            if (pathInfo.IsNotFound || pathInfo.Credential == null)
            {
                resp.StatusCode = (int)HttpStatusCode.NotFound;
                return;
            }
            // The server root and repository roots are never deletable, whatever the credential
            // allows.
            if (pathInfo.IsRoot || pathInfo.IsRepoRoot)
            {
                resp.StatusCode = (int)HttpStatusCode.Forbidden;
                return;
            }

            var cred = pathInfo.Credential;
            if (!cred.allow_delete)
            {
                resp.StatusCode = (int)HttpStatusCode.Forbidden;
                return;
            }

            // Active-move guard: reject DELETEs on paths that are currently
            // part of an in-flight MOVE. Applied when no profile is given or
            // the profile asks for it.
            if (profile is null || profile.ApplyActiveMoveWorkaround)
            {
                // Returns 423 rather than 409 so the client sees the same status as a held lock.
                if (ActiveMoveRegistry.IsUnderActiveMove(pathInfo.S3Key))
                {
                    resp.StatusCode = 423;  // WebDAV 423 Locked
                    resp.StatusDescription = "Locked";
                    return;
                }
            }

            // Write-behind applies only to Direct repositories whose provider has a write-behind
            // queue; all other repositories fall through to the synchronous locked delete below.
            var direct = vfs.Router.GetDirectProvider(cred.repo_name);
            if (direct is { WriteBehind: not null } && cred.repo_type == Credential.RepositoryType.S3Direct)
            {
                // Validate the If lock token before queueing the delete.
                var absPath = req.Url.AbsolutePath;
                // A trailing slash counts as a folder even when the path info does not mark it as
                // one; this flag is passed to the queue and also chooses which shell notification
                // is sent.
                bool isFolder = pathInfo.IsDirectory || absPath.EndsWith("/");
                var ifToken = req.Headers["If"];
                // A given If token must match the held lock; without one, the router's lock rules
                // are met now, so another session's lock answers 423 before the delete is queued.
                if (!string.IsNullOrEmpty(ifToken))
                {
                    if (!lockManager.ValidateLockToken(cred.repo, pathInfo.S3Key, ifToken, out var expectedLock))
                    {
                        RepositoryRouter.WriteLockConflictResponse(resp, expectedLock);
                        return;
                    }
                }
                else
                {
                    await router.ExecuteWithLockAsync(cred, pathInfo.S3Key, null, () => Task.CompletedTask, resp, ct);
                    if (resp.StatusCode == 423) return;
                }

                // The response is 204 as soon as the delete is queued; failures inside the queue
                // are not reported to this client.
                direct.WriteBehind.QueueDelete(pathInfo.S3Key, isFolder);
                resp.StatusCode = 204;
                if (isFolder)
                    ShellNotifier.NotifyFolderDeleted(pathInfo.RepoName, pathInfo.S3Key);
                else
                    ShellNotifier.NotifyFileDeleted(pathInfo.RepoName, pathInfo.S3Key);
                return;
            }

            // The parent key is locked for the whole callback; a conflict on the If token is
            // answered by the router, not here.
            await router.ExecuteWithLockAsync(
                cred,
                pathInfo.S3Key,
                req.Headers["If"],
                async () =>
                {
                var provider = vfs.Router.GetDirectProvider(cred.repo_name);
                if (provider is null) throw new InvalidOperationException($"No provider for repo: {cred.repo_name}");


                // List all objects under this prefix
                var childKeys = await provider.ListKeysUnderAsync(pathInfo.S3Key, ct);

                // An empty listing means a plain file or an empty folder, so only the parent key
                // is deleted.
                if (childKeys.Count > 0)
                {
                    // Direct repos: enforce object locking — acquire auto locks on all child keys
                    // before deleting. The parent key itself is protected by ExecuteWithLockAsync above.
                    if (cred.repo_type == Credential.RepositoryType.S3Direct)
                    {
                        // Locks taken so far are tracked so that a conflict part way through
                        // releases every one already acquired.
                        var childLocks = new List<AutoLockContext>();
                        try
                        {
                            foreach (var key in childKeys)
                            {
                                // Skip folder placeholder keys (end with /) — they don't have lock entries
                                if (!key.EndsWith("/") && !key.Contains("/.xattr/"))
                                    childLocks.Add(
                                        await lockManager.TryAcquireAutoLockAsync(cred, key, 3, ct));
                            }
                        }
                        catch (LockConflictException ex)
                        {
                            // Releases the partial lock set before answering, so that a conflict
                            // on one child leaves no stray locks on its siblings.
                            foreach (var held in childLocks) held.Dispose();
                            RepositoryRouter.WriteLockConflictResponse(resp, ex.LockEntry);
                            return;
                        }
                        try
                        {
                            // The children are deleted while every child lock is still held; the
                            // finally releases them even if the batch delete throws.
                            await provider.BatchDeleteAsync(childKeys, ct);
                        }
                        finally
                        {
                            foreach (var held in childLocks) held.Dispose();
                        }
                    }
                    else
                    {
                        // Other repository types: delete directly
                        await provider.BatchDeleteAsync(childKeys, ct);
                    }
                }

                // Delete the parent key itself (folder placeholder or file)
                await provider.DeleteAsync(pathInfo.S3Key, ct);

                // Here the notification follows pathInfo.IsDirectory only, unlike the write-behind
                // path, which also checks for a trailing slash.
                resp.StatusCode = (int)HttpStatusCode.NoContent;
                    // Shell notification on delete
                    if (pathInfo.IsDirectory)
                        ShellNotifier.NotifyFolderDeleted(pathInfo.RepoName, pathInfo.S3Key);
                    else
                        ShellNotifier.NotifyFileDeleted(pathInfo.RepoName, pathInfo.S3Key);
                },
                resp,
                ct);
        }
    }
}
