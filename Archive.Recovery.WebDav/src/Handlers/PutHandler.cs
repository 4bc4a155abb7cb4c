using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Archive.Recovery.Core.Http;
using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Providers;

namespace Archive.Recovery.WebDav.Handlers
{
    /// <summary>
    /// Static handler for PUT. Archive repositories get a create-only direct upload. Other
    /// repositories stage the body in a local backup file first, then either queue a background
    /// upload or push it synchronously.
    /// </summary>
    public static class PutHandler
    {
        public static async Task HandleAsync(IDavRequest req, IDavResponse resp, PathInfo pathInfo, VirtualFileSystem vfs, RepositoryRouter router, LockManager lockManager, PendingUploadStore? pendingUploadStore, CancellationToken ct)
        {
            // Validate
            if (pathInfo.IsNotFound || pathInfo.Credential == null)
            {
                resp.StatusCode = 404;
                return;
            }
            if (pathInfo.IsRoot || pathInfo.IsRepoRoot || pathInfo.IsDirectory)
            {
                // PUT cannot target a directory
                resp.StatusCode = 405;
                return;
            }

            var cred = pathInfo.Credential;

            // Block archive credentials from uploading
            if (cred.repo_type == Core.Models.Credential.RepositoryType.SevenZip ||
                cred.repo_type == Core.Models.Credential.RepositoryType.Tar)
            {
                resp.StatusCode = 403;
                return;
            }

            // Block uploads to credentials without allow_add permission
            if (!cred.allow_add)
            {
                resp.StatusCode = 403;
                return;
            }

            // Archive repositories accept new keys but refuse to overwrite existing ones. They
            // bypass the local backup and the queue, so the request stream goes straight to the
            // provider.
            if (cred.repo_type == Core.Models.Credential.RepositoryType.Archive)
            {
                var archiveProvider = vfs.Router.GetDirectProvider(cred.repo_name);
                if (archiveProvider == null)
                {
                    resp.StatusCode = 500;
                    return;
                }

                if (await archiveProvider.ExistsAsync(pathInfo.S3Key, ct))
                {
                    resp.StatusCode = 403;
                    resp.StatusDescription = "Forbidden - Archive repositories do not permit modification of existing files.";
                    return;
                }

                await archiveProvider.PutAsync(pathInfo.S3Key, req.InputStream, req.ContentType ?? "application/octet-stream", ct);
                resp.StatusCode = 201;
                ShellNotifier.NotifyFileCreated(pathInfo.RepoName, pathInfo.S3Key);
                return;
            }

            // Try to create a local backup copy for write-back caching
            PendingUploadEntry? uploadEntry = null;
            bool uploadedOk = false;

            // Capture content type now, before any async work
            var contentType = req.ContentType ?? "application/octet-stream";
            string? tempPath = null;
            string? contentMd5 = null;
            string? newETag = null;

            // Capture lock token for all paths below (used by queued, synchronous, and fallback)
            var ifHeader = req.Headers["If"];

            // With no pending store, uploadEntry stays null, and every later path streams
            // req.InputStream directly. The body can only be read once, so the file-backed and
            // stream-backed branches must stay exclusive.
            if (pendingUploadStore != null)
            {
                var entryId = Guid.NewGuid().ToString("N");
                tempPath = pendingUploadStore.AllocateTempPath(entryId);

                try
                {
                    // Stream req.InputStream into the temp file in 81920-byte chunks
                    // while computing MD5 incrementally.
                    using (var md5 = System.Security.Cryptography.MD5.Create())
                    using (var fileStream = new FileStream(tempPath!, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                    {
                        var buffer = new byte[81920];
                        int bytesRead;
                        // The hash is fed the same bytes that are written, so ContentMd5 matches
                        // the temp file exactly. An empty body hashes to the MD5 of zero bytes.
                        while ((bytesRead = await req.InputStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            md5.TransformBlock(buffer, 0, bytesRead, null, 0);
                            await fileStream.WriteAsync(buffer, 0, bytesRead);
                        }
                        md5.TransformFinalBlock(new byte[0], 0, 0);
                        var hashBytes = md5.Hash!;

                        // Convert hash bytes to a lowercase hex string (equivalent to ETag format)
                        var sb = new System.Text.StringBuilder(32);
                        foreach (var b in hashBytes)
                            sb.Append(b.ToString("x2"));
                        contentMd5 = sb.ToString();
                    }

                    uploadEntry = new PendingUploadEntry
                    {
                        Id = entryId,
                        RepoName = cred.repo_name,
                        S3Key = pathInfo.S3Key,
                        LocalTempPath = tempPath!,
                        ContentType = contentType,
                        ContentMd5 = contentMd5,
                        CreatedAt = DateTime.UtcNow
                    };

                    // The entry is registered only after the file is complete and hashed, so the
                    // store never points at a half-written file.
                    pendingUploadStore.Add(uploadEntry);
                }
                catch (Exception ex)
                {
                    // Creation of local backup failed — return 500 explicitly, never fall through to direct upload
                    Core.Utilities.MessageHelper.WriteMessage($"[PutHandler] Failed to create local backup copy for '{pathInfo.S3Key}': {ex.Message}");
                    // Clean up the temp file
                    try { if (tempPath != null) System.IO.File.Delete(tempPath); } catch { /* ignore */ }
                    resp.StatusCode = 500;
                    resp.StatusDescription = "Internal Server Error - Could not create local backup copy";
                    return;
                }
            }
            // From here on, every return that leaves uploadEntry non-null keeps the backup in the
            // store. Only the finally block removes it, and only after a successful synchronous
            // upload.
            try
            {
                var provider = vfs.Router.GetDirectProvider(cred.repo_name);
                if (provider == null)
                {
                    resp.StatusCode = 500;
                    return;
                }

                // Queue-based write or fall through to direct upload
                if (provider.WriteBehind != null && uploadEntry != null)
                {
                    // Server-side lock pre-check before queuing.
                    // If a non-empty lock token is provided, verify it matches a server-known lock.
                    // If it doesn't match (e.g. lock was purged or belongs to another session)
                    // return 423 Locked immediately rather than queueing a write that will fail later.
                    if (!string.IsNullOrEmpty(ifHeader) &&
                        !lockManager.ValidateLockToken(cred.repo, pathInfo.S3Key, ifHeader, out var preCheckLock))
                    {
                        // The lock check runs before the delete wait, so a locked key never holds
                        // up the request. Both rejections remove the store entry, because nothing
                        // was queued to clean it up.
                        Core.Providers.RepositoryRouter.WriteLockConflictResponse(resp, preCheckLock);
                        // Remove the pending upload entry we just created since we are rejecting the write
                        pendingUploadStore.Remove(uploadEntry.Id);
                        return;
                    }
                    // Without a token the router's lock rules are met now, as on the synchronous
                    // path, so another session's lock answers 423 instead of failing the upload later.
                    if (string.IsNullOrEmpty(ifHeader))
                    {
                        await router.ExecuteWithLockAsync(cred, pathInfo.S3Key, null, () => Task.CompletedTask, resp, ct);
                        if (resp.StatusCode == 423)
                        {
                            pendingUploadStore.Remove(uploadEntry.Id);
                            return;
                        }
                    }

                    // Wait for pending deletes of this key before queuing the write;
                    // if they don't finish in time, ask the client to retry.
                    if (!await provider.WriteBehind.WaitForDeletesAsync(pathInfo.S3Key, WriteBehindQueue.CreateWaitLimit, ct))
                    {
                        resp.StatusCode = 503;
                        resp.AddHeader("Retry-After", "5");
                        pendingUploadStore.Remove(uploadEntry.Id);
                        return;
                    }

                    // A lock token or a key already known to be missing lets the queued
                    // upload skip its own existence probe.
                    var knownMissing = !string.IsNullOrEmpty(ifHeader) ||
                                        provider.IsKnownMissing(pathInfo.S3Key);
                    // The cached existence state is dropped before queuing, so later existence
                    // probes do not read a stale answer while the write is pending.
                    provider.ForgetExistence(pathInfo.S3Key);
                    var pendingWrite = provider.WriteBehind.QueueWrite(uploadEntry, knownMissing);

                    resp.StatusCode = 201;
                    if (!string.IsNullOrEmpty(pendingWrite.ETag))
                        resp.AddHeader("ETag", pendingWrite.ETag);
                    ShellNotifier.NotifyFileCreated(pathInfo.RepoName, pathInfo.S3Key);

                    // Entry stays in the pending store as crash safety;
                    // the write-behind queue removes it when the background upload succeeds.
                    uploadedOk = false;
                    // Both flags are cleared so the finally block leaves the entry in place. The
                    // ETag sent to the client is the one the queue reports for the pending write.
                    uploadEntry = null; // Prevent finally block from deleting it immediately
                }
                else
                {
                    // Fallback path: upload directly to the store.

                    // Without a lock token, a file that does not exist yet is uploaded directly.
                    if (string.IsNullOrEmpty(ifHeader) && !await provider.ExistsAsync(pathInfo.S3Key, ct))
                    {
                        if (uploadEntry != null)
                        {
                            newETag = await provider.PutFromFileAsync(pathInfo.S3Key, tempPath!, contentMd5, contentType, ct);
                        }
                        else
                        {
                            newETag = await provider.PutAsync(pathInfo.S3Key, req.InputStream, contentType, ct);
                        }
                        resp.StatusCode = 201;
                        ShellNotifier.NotifyFileCreated(pathInfo.RepoName, pathInfo.S3Key);
                        uploadedOk = true;
                        if (newETag != null)
                            lockManager.NotifyFileModified(cred.repo, pathInfo.S3Key, newETag);
                        return;
                    }

                    // Otherwise perform the direct synchronous PUT under the per-resource lock.
                    // If upload fails, we FAIL the PUT rather than silently
                    // acknowledging data we cannot persist remotely.
                    await router.ExecuteWithLockAsync(cred, pathInfo.S3Key, ifHeader, async () => {
                        // The provider is looked up again inside the lock, because the outer
                        // lookup may no longer apply once the lock is held.
                        var lockedProvider = vfs.Router.GetDirectProvider(cred.repo_name);
                        if (lockedProvider == null)
                        {
                            throw new InvalidOperationException("No provider for repo: " + cred.repo_name);
                        }
                        if (uploadEntry != null)
                        {
                            newETag = await lockedProvider.PutFromFileAsync(pathInfo.S3Key, tempPath!, contentMd5, contentType, ct);
                        }
                        else
                        {
                            newETag = await lockedProvider.PutAsync(pathInfo.S3Key, req.InputStream, contentType, ct);
                        }
                        resp.StatusCode = 201;
                        ShellNotifier.NotifyFileCreated(pathInfo.RepoName, pathInfo.S3Key);
                        uploadedOk = true;
                    }, resp, ct);
                    // A 423 set by the lock wrapper does not throw. It is reported here so the
                    // user knows the local backup still holds the data.
                    if (!uploadedOk && resp.StatusCode == 423 && uploadEntry != null)
                    {
                        SaveFailureNotifier.Raise(uploadEntry, "The file could not be saved because it is locked by another session. Your changes are preserved in a local backup.");
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failure path (all cases): map or leave a generic 500
                // If the uploadEntry exists, it represents a write-back cache entry that failed a synchronous push.
                // We leave it in the store and notify UI as a backstop before bubbling the error.
                if (uploadEntry != null)
                {
                    SaveFailureNotifier.Raise(uploadEntry, ex.Message);
                }
                // A 201 already set inside the callback is turned into 500 when a later step
                // throws. Other error codes the wrapper wrote are kept.
                if (resp.StatusCode == 200 || resp.StatusCode == 201)
                {
                    resp.StatusCode = 500;
                }
                return;
            }
            finally
            {
                // If the buffered upload was synchronous and successful, clean up now
                if (uploadedOk && uploadEntry != null)
                {
                    pendingUploadStore.Remove(uploadEntry.Id);
                }
            }

            // Record the locally written version with the lock manager
            if (resp.StatusCode == 201 && newETag != null)
            {
                lockManager.NotifyFileModified(cred.repo, pathInfo.S3Key, newETag);
            }
        }
    }
}
