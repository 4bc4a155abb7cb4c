using System.Collections.Concurrent;
using System.Net;
using System.Runtime.ExceptionServices;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Streaming;
using Archive.Recovery.Core.Utilities;

namespace Archive.Recovery.Core.Providers;

/// <summary>
/// Provides direct S3 operations for a given repository.
/// </summary>
public class S3DirectProvider
{
    private readonly Credential _credential;
    /// <summary>
    /// Positive or negative existence is remembered for this long. Only IsKnownMissing reads
    /// negative entries at this length; lookups inside this class use the shorter NegativeStatTtl.
    /// </summary>
    private static readonly TimeSpan ExistenceTtl = TimeSpan.FromSeconds(120);

    /// <summary>
    /// Shorter TTL for NON-existence entries only. A key created elsewhere is seen again after
    /// at most 3s, while genuinely missing keys are not probed over and over during a listing burst.
    /// </summary>
    public static TimeSpan NegativeStatTtl = TimeSpan.FromSeconds(3);

    public WriteBehindQueue? WriteBehind { get; private set; }

    /// <summary>
    /// Each entry holds whether the key existed and the UTC time it was recorded. Keys are compared
    /// ordinally, because S3 keys are case-sensitive.
    /// </summary>
    private readonly ConcurrentDictionary<string, KeyValuePair<bool, DateTime>> _existence =
        new ConcurrentDictionary<string, KeyValuePair<bool, DateTime>>(StringComparer.Ordinal);

    public S3DirectProvider(Credential credential)
    {
        _credential = credential;
    }

    public Credential Credential => _credential;

    /// <summary>
    /// Enable write-behind: local writes are stored locally and uploaded in the background.
    /// Call once after construction.
    /// </summary>
    public void EnableWriteBehind(PendingUploadStore store, LockManager? lockManager, Action<string>? log = null, int parallelism = 4)
        => EnableWriteBehind(new S3WriteBehindBackend(this), store, lockManager, log, parallelism);

    /// <summary>
    /// Enable write-behind against a specific backend.
    /// </summary>
    public void EnableWriteBehind(
        IWriteBehindBackend backend,
        PendingUploadStore store,
        LockManager? lockManager,
        Action<string>? log = null,
        int parallelism = 4)
    {
        // A second call is ignored, so whichever backend, store and lock manager were set first
        // stay in effect.
        if (WriteBehind != null) return;

        Func<string, CancellationToken, Task<IDisposable?>>? acquireLock = null;
        Func<LockEntry, Task>? releaseLock = null;
        Func<string, CancellationToken, Task<LockEntry?>>? getLockSnapshot = null;
        // Without a lock manager the queue receives null lock delegates.
        if (lockManager != null)
        {
            acquireLock = async (key, ct) => await lockManager.TryAcquireAutoLockAsync(_credential, key, ct: ct);
            releaseLock = entry => lockManager.ReleaseLockAsync(entry);
            getLockSnapshot = (key, ct) => lockManager.GetLockStatusAsync(_credential, key, ct);
        }

        WriteBehind = new WriteBehindQueue(
            repoName: _credential.repo_name,
            backend: backend,
            store: store,
            acquireLock: acquireLock,
            releaseLock: releaseLock,
            log: log,
            parallelism: parallelism,
            getLockSnapshot: getLockSnapshot);

        // Background-upload failures are reported so the editor can tell "saved on S3" apart
        // from "local edit never uploaded".
        WriteBehind.WriteFailed += (w, error) => SaveFailureNotifier.Raise(w.Entry, error);
    }

    private void RememberExists(string key, bool exists)
        => _existence[key] = new KeyValuePair<bool, DateTime>(exists, DateTime.UtcNow);

    /// <summary>
    /// Only "missing" entries younger than NegativeStatTtl count. Positive entries never
    /// short-circuit a lookup.
    /// </summary>
    private bool RecentlyMissing(string key)
        => _existence.TryGetValue(key, out var e) && !e.Key && DateTime.UtcNow - e.Value < NegativeStatTtl;

    /// <summary>
    /// Forget any cached existence for this key, so a just-written or just-deleted file is not
    /// reported from a stale cache entry.
    /// </summary>
    public void ForgetExistence(string key)
    {
        if (string.IsNullOrEmpty(key)) return;
        _existence.TryRemove(key, out _);
        // A folder key and its bare form are cached separately, so both are dropped. "a/b/" also
        // removes "a/b", but "a/b" does not remove "a/b/".
        var bare = key.TrimEnd('/');
        if (bare != key) _existence.TryRemove(bare, out _);
    }

    /// <summary>True when this key is remembered as NOT existing, within the TTL window.</summary>
    public bool IsKnownMissing(string key)
        => _existence.TryGetValue(key, out var e) && !e.Key && DateTime.UtcNow - e.Value < ExistenceTtl;

    private AmazonS3Client CreateClient()
    {
        return new AmazonS3Client(_credential.ui, _credential.getSecret, _credential.AWSRegion);
    }

    /// <summary>
    /// List objects and common prefixes under a prefix, returning entries with sizes.
    /// </summary>
    public async Task<List<VirtualEntry>> GetListingAsync(string prefix, CancellationToken ct = default)
    {
        var entries = new List<VirtualEntry>();
        // Leading and trailing slashes are stripped, then exactly one slash is added back. "/a/b/"
        // becomes "a/b/", and an empty prefix stays empty so the bucket root is listed.
        var prefixNormalized = prefix.TrimStart('/').TrimEnd('/');
        if (prefixNormalized.Length > 0)
            prefixNormalized += "/";

        using var s3 = CreateClient();
        var req = new ListObjectsV2Request
        {
            BucketName = _credential.repo,
            Prefix = prefixNormalized,
            Delimiter = "/"
        };

        bool truncated;
        do
        {
            var resp = await s3.ListObjectsV2Async(req, ct);

            if (resp.CommonPrefixes != null)
            {
                foreach (var cp in resp.CommonPrefixes)
                {
                    if (cp == null) continue;
                    var name = cp.TrimEnd('/');
                    var dirName = name.Substring(name.LastIndexOf('/') + 1);

                    // Hide the sidecar directories used for xattr persistence.
                    if (string.IsNullOrEmpty(dirName) || dirName == ".xattr") continue;

                    // The Path is built from the full prefix, not just dirName, so nested folders
                    // keep their full path.
                    entries.Add(VirtualEntry.Directory(dirName, "/" + name));
                }
            }

            if (resp.S3Objects != null)
            {
                foreach (var obj in resp.S3Objects)
                {
                    // This skips the folder's own marker object, which would otherwise show up as
                    // a file named after its parent.
                    if (obj == null || obj.Key == null || obj.Key == prefixNormalized) continue;
                    var fileName = obj.Key.Substring(obj.Key.LastIndexOf('/') + 1);
                    if (string.IsNullOrEmpty(fileName)) continue;

                    entries.Add(VirtualEntry.File(
                        fileName,
                        "/" + obj.Key,
                        obj.Key,
                        obj.Size ?? 0,
                        obj.LastModified ?? DateTime.MinValue,
                        obj.ETag));
                }
            }

            req.ContinuationToken = resp.NextContinuationToken;
            truncated = resp.IsTruncated ?? false;
        }
        while (truncated);

        // Listed files are cached as existing. Directories are not cached, because a prefix is not
        // an object.
        foreach (var entry in entries)
            if (!entry.IsDirectory && entry.S3Key != null)
                RememberExists(entry.S3Key, true);

        // Pending writes and deletes are applied after the S3 listing, so the result shows what
        // the user saved rather than only what has been uploaded.
        return WriteBehind?.ApplyToListing(prefixNormalized, entries) ?? entries;
    }

    /// <summary>A seekable read over a local pending-upload temp file, or null.</summary>
    private Stream? OpenPendingRead(string s3Key, long from, long to)
    {
        var pending = WriteBehind?.GetPendingWrite(s3Key);
        if (pending == null) return null;
        var fs = new FileStream(pending.Entry.LocalTempPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        // A negative from means the whole file. Otherwise the stream is limited to the inclusive
        // byte range, for example from 100 to 199 gives 100 bytes.
        if (from < 0) return fs;
        fs.Seek(from, SeekOrigin.Begin);
        return new LimitedStream(fs, (to - from) + 1);
    }

    /// <summary>
    /// Read stream for downloading a file directly from S3.
    /// </summary>
    /// <param name="s3Key">S3 object key.</param>
    /// <param name="ct">Cancellation.</param>
    /// <returns>Stream of file content (caller must dispose).</returns>
    public async Task<Stream> OpenReadAsync(string s3Key, CancellationToken ct = default)
    {
        // A file pending write-behind upload must be readable from its queued state.
        if (OpenPendingRead(s3Key, -1, -1) is { } pendingStream)
            return pendingStream;

        // The client is not disposed with a using statement here, because the returned stream owns
        // it. It is disposed only if the request throws.
        var s3 = CreateClient();
        try
        {
            var obj = await s3.GetObjectAsync(_credential.repo, s3Key, ct);
            // Dispose response + client only when the caller's stream is disposed.
            return new OwnedStream(obj.ResponseStream, obj, s3);
        }
        catch
        {
            s3.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Read stream for an inclusive byte range of an object.
    /// </summary>
    /// <param name="s3Key">S3 object key.</param>
    /// <param name="ct">Cancellation.</param>
    /// <returns>Stream of the requested range (caller must dispose).</returns>
    public async Task<Stream> OpenReadRangeAsync(string s3Key, long from, long to, CancellationToken ct = default)
    {
        if (OpenPendingRead(s3Key, from, to) is { } pendingStream)
            return pendingStream;

        var s3 = CreateClient();
        var req = new GetObjectRequest
        {
            BucketName = _credential.repo,
            Key = s3Key,
            ByteRange = new ByteRange(from, to)
        };
        try
        {
            var obj = await s3.GetObjectAsync(req, ct);
            return new OwnedStream(obj.ResponseStream, obj, s3);
        }
        catch
        {
            s3.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Open a seekable read stream that downloads data in chunks on demand.
    /// </summary>
    public Stream OpenSeekableRead(string s3Key)
    {
        if (OpenPendingRead(s3Key, -1, -1) is { } pendingStream)
            return pendingStream;

        var s3 = CreateClient();
        try
        {
            // The numbers are the stream's chunk size (26214400 bytes, which is 25 MiB) and chunk
            // count. The client is disposed with the stream.
            return new OwnedStream(new SeekableS3Stream(s3, _credential.repo, s3Key, 26214400, 20), s3);
        }
        catch
        {
            s3.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Check if an object exists in S3.
    /// </summary>
    public async Task<bool> ExistsAsync(string s3Key, CancellationToken ct = default)
    {
        if (WriteBehind != null)
        {
            // A queued-but-not-uploaded write makes the file exist even though the object isn't up yet.
            if (WriteBehind.GetPendingWrite(s3Key) != null) return true;
            // A queued delete means the object is gone even though it is still up.
            if (WriteBehind.IsDeleted(s3Key)) return false;
        }

        // A recent "missing" result skips the HEAD request. A key created elsewhere is seen again
        // once NegativeStatTtl has passed.
        if (RecentlyMissing(s3Key))
            return false;

        using var s3 = CreateClient();
        try
        {
            await s3.GetObjectMetadataAsync(_credential.repo, s3Key, ct);
            RememberExists(s3Key, true);
            return true;
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            RememberExists(s3Key, false);
            return false;
        }
    }

    /// <summary>
    /// Get metadata for a single object (by key).
    /// </summary>
    public async Task<VirtualEntry?> GetMetadataAsync(string s3Key, CancellationToken ct = default)
    {
        if (WriteBehind != null)
        {
            var pending = WriteBehind.GetPendingWrite(s3Key);
            if (pending != null) return WriteBehindQueue.FromPending(pending);
            if (WriteBehind.IsDeleted(s3Key)) return null; // queued delete: not found
        }

        if (RecentlyMissing(s3Key))
            return null;

        using var s3 = CreateClient();
        try
        {
            var head = await s3.GetObjectMetadataAsync(_credential.repo, s3Key, ct);
            RememberExists(s3Key, true);
            var name = s3Key.Substring(s3Key.LastIndexOf('/') + 1);
            var entry = VirtualEntry.File(
                name,
                "/" + s3Key,
                s3Key,
                head.ContentLength,
                head.LastModified ?? DateTime.MinValue,
                head.ETag);
            entry.ExtendedProperties = await XattrStore.DecodeAsync(s3, _credential.repo, s3Key, head.Metadata, ct);
            return entry;
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            RememberExists(s3Key, false);
            return null;
        }
    }

    /// <summary>
    /// Upload a local file object to S3, verifying the MD5 against <paramref name="expectedMd5"/>.
    /// Preferred over the stream-based <see cref="PutAsync"/>: no MemoryStream copy, and the
    /// integrity check turns silent data corruption into a reported error (the caller keeps its
    /// local backup when this throws).
    /// </summary>
    public async Task<string?> PutFromFileAsync(string s3Key, string localPath, string expectedMd5, string contentType = "application/octet-stream", CancellationToken ct = default)
    {
        // The cached existence is dropped before uploading, so a stale "missing" entry cannot hide
        // the new object.
        ForgetExistence(s3Key);
        using var s3 = CreateClient();
        using var fs = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        var req = new PutObjectRequest
        {
            BucketName = _credential.repo,
            Key = s3Key,
            InputStream = fs,
            ContentType = contentType,
            AutoCloseStream = false
        };
        var resp = await s3.PutObjectAsync(req, ct);
        var etag = resp.ETag;

        // The check is skipped when either value is empty. A multipart upload's ETag is not a
        // plain MD5 and would not match.
        if (!string.IsNullOrEmpty(expectedMd5)
            && !string.IsNullOrEmpty(etag)
            && !string.Equals(etag.Trim('"'), expectedMd5, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"Upload verification failed for '{s3Key}': local MD5={expectedMd5}, S3 ETag={etag}. The local backup copy has been retained.");
        }
        return etag;
    }

    /// <summary>
    /// Upload a stream to S3.
    /// </summary>
    public async Task<string?> PutAsync(string s3Key, Stream content, string contentType = "application/octet-stream", CancellationToken ct = default)
    {
        ForgetExistence(s3Key);
        Stream uploadStream = content;
        MemoryStream? buffer = null;
        // A stream that cannot seek is copied fully into memory first, so its length is known for
        // the upload. Cancellation does not reach this copy.
        if (!content.CanSeek)
        {
            buffer = new MemoryStream();
            await content.CopyToAsync(buffer);
            buffer.Position = 0;
            uploadStream = buffer;
        }
        try
        {
            using var s3 = CreateClient();
            var req = new PutObjectRequest
            {
                BucketName = _credential.repo,
                Key = s3Key,
                InputStream = uploadStream,
                ContentType = contentType,
                AutoCloseStream = false
            };
            var resp = await s3.PutObjectAsync(req, ct);
            return resp.ETag;
        }
        finally { buffer?.Dispose(); }
    }

    public async Task DeleteAsync(string s3Key, CancellationToken ct = default)
    {
        using var s3 = CreateClient();
        await s3.DeleteObjectAsync(_credential.repo, s3Key, ct);
        // The folder-marker form "key/" is deleted too, so one call removes a file or an empty
        // folder marker. The cached existence is not forgotten here.
        if (!s3Key.EndsWith("/"))
            await s3.DeleteObjectAsync(_credential.repo, s3Key + "/", ct);
        // Remove the object's xattr sidecar too (no-op for objects without one).
        await XattrStore.DeleteSidecarAsync(s3, _credential.repo, s3Key, ct);
    }

    /// <summary>
    /// List all object keys under a folder (including all subfolders).
    /// </summary>
    public async Task<List<string>> ListKeysUnderAsync(string folderKey, CancellationToken ct = default)
    {
        var keys = await ListKeysUnderRawAsync(folderKey, ct);
        return WriteBehind?.ApplyToKeys(folderKey, keys) ?? keys;
    }

    /// <summary>S3-only key listing, without the overlay (also used as the delete source).</summary>
    private async Task<List<string>> ListKeysUnderRawAsync(string folderKey, CancellationToken ct = default)
    {
        var folderPrefix = folderKey.TrimEnd('/') + "/";
        var keys = new List<string>();
        using var s3 = CreateClient();
        var listReq = new ListObjectsV2Request
        {
            BucketName = _credential.repo,
            Prefix = folderPrefix
        };
        bool truncated;
        do
        {
            var resp = await s3.ListObjectsV2Async(listReq, ct);
            if (resp.S3Objects != null)
                foreach (var obj in resp.S3Objects)
                    if (obj != null && obj.Key != null)
                        keys.Add(obj.Key);
            listReq.ContinuationToken = resp.NextContinuationToken;
            truncated = resp.IsTruncated ?? false;
        } while (truncated);
        return keys;
    }

    /// <summary>
    /// Batch delete objects from S3. Keys that fail in a batch are retried one by one.
    /// </summary>
    public async Task BatchDeleteAsync(IList<string> keys, CancellationToken ct = default)
    {
        if (keys == null || keys.Count == 0) return;
        using var s3 = CreateClient();

        // Every key is sent in exactly one batch. For example, 2,500 keys go out as batches of
        // 1000, 1000 and 500.
        const int batchSize = 1000; // S3 DeleteObjects limit
        for (int i = 0; i < keys.Count; i += batchSize)
        {
            var count = Math.Min(batchSize, keys.Count - i);
            var deleteObjects = new List<KeyVersion>(count);
            for (int j = i; j < i + count; j++)
                deleteObjects.Add(new KeyVersion { Key = keys[j] });

            List<string>? retryKeys = null;
            try
            {
                await s3.DeleteObjectsAsync(new DeleteObjectsRequest
                {
                    BucketName = _credential.repo,
                    Objects = deleteObjects
                }, ct);
            }
            catch (DeleteObjectsException ex)
            {
                // Collect the failed keys to retry them individually
                retryKeys = new List<string>();
                // Only the keys S3 reports as failed are retried. An error on an individual retry
                // is thrown, so the caller never takes a key that is still present as deleted.
                foreach (var err in ex.Response.DeleteErrors)
                    retryKeys.Add(err.Key);
            }

            if (retryKeys != null)
            {
                // Fall back to individual deletes for failed items
                foreach (var key in retryKeys)
                    await s3.DeleteObjectAsync(_credential.repo, key, ct);
            }
        }
    }

    /// <summary>
    /// Move on S3. A single object is copied server-side and its source deleted right away; null is returned.
    /// Otherwise the source is treated as a folder: all objects under it are copied to the destination
    /// without deleting the source, and the list of copied source keys is returned so the caller can
    /// delete them afterwards.
    /// </summary>
    /// <returns>List of source keys that were copied, or null when a single object was moved.</returns>
    public async Task<List<string>?> CopyForMoveAsync(string sourceKey, string destKey, CancellationToken ct = default)
    {
        ForgetExistence(destKey);
        using var s3 = CreateClient();
        DiagnosticLog.Add("S3", $"CopyObject {sourceKey} -> {destKey}");

        // A single CopyObject call is also the existence probe. NotFound means there is no object
        // at that exact key, which turns the operation into a folder move.
        bool singleNotFound = false;
        bool singleTooLarge = false;
        try
        {
            await s3.CopyObjectAsync(new CopyObjectRequest
            {
                SourceBucket = _credential.repo,
                SourceKey = sourceKey,
                DestinationBucket = _credential.repo,
                DestinationKey = destKey
            }, ct);
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            singleNotFound = true;
        }
        catch (AmazonS3Exception ex) when (ex.Message != null && ex.Message.IndexOf("copy source is larger", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            singleTooLarge = true;
        }

        if (singleTooLarge)
        {
            // Get source size and use multipart copy for S3 objects > 5GB
            var headMeta = await s3.GetObjectMetadataAsync(_credential.repo, sourceKey, ct);
            await CopyLargeObjectAsync(s3, _credential.repo, sourceKey, destKey, headMeta, ct);
        }

        // Any outcome except NotFound is handled as a single object: a normal copy, or a multipart
        // copy after the size error. Other exceptions have already propagated, so the source is
        // only deleted after a successful copy.
        if (!singleNotFound)
        {
            // Single object move — delete source and return null (nothing more to do)
            await s3.DeleteObjectAsync(_credential.repo, sourceKey, ct);
            await XattrStore.MoveSidecarAsync(s3, _credential.repo, sourceKey, destKey, ct);
            DiagnosticLog.Add("S3", $"Move(file) done: {sourceKey}");
            return null;
        }

        // Handle folder move
        var sourcePrefix = sourceKey.TrimEnd('/') + "/";
        var destPrefix = destKey.TrimEnd('/') + "/";

        // Create a directory marker at destination so the folder exists even when it has no objects.
        DiagnosticLog.Add("S3", $"PutMarker {destPrefix}");
        await s3.PutObjectAsync(new PutObjectRequest
        {
            BucketName = _credential.repo,
            Key = destPrefix,
            ContentType = "application/x-directory",
            InputStream = System.IO.Stream.Null,
            AutoCloseStream = false
        }, ct);

        var allKeys = new List<string>();

        // Collect all keys under source
        var listReq = new ListObjectsV2Request
        {
            BucketName = _credential.repo,
            Prefix = sourcePrefix
        };
        DiagnosticLog.Add("S3", $"ListObjects {sourcePrefix}");
        bool truncated;
        do
        {
            var resp = await s3.ListObjectsV2Async(listReq, ct);
            if (resp.S3Objects != null)
                foreach (var obj in resp.S3Objects)
                    if (obj != null && obj.Key != null)
                        allKeys.Add(obj.Key);
            listReq.ContinuationToken = resp.NextContinuationToken;
            truncated = resp.IsTruncated ?? false;
        } while (truncated);

        DiagnosticLog.Add("S3", $"ListObjects done: {allKeys.Count} keys");

        // Parallel server-side copy.
        var sem = new SemaphoreSlim(32, 32);
        var tasks = new List<Task>(allKeys.Count);
        foreach (var srcKey in allKeys)
        {
            // This mirrors each key under the destination prefix. With source "a/b/" and
            // destination "c/", the key "a/b/x/y.txt" becomes "c/x/y.txt".
            var dstKey = destPrefix + srcKey.Substring(sourcePrefix.Length);
            tasks.Add(CopySingleAsync(s3, _credential.repo, srcKey, dstKey, sem, ct));
        }

        DiagnosticLog.Add("S3", $"CopyAll: {allKeys.Count} copies started");

        Exception? copyFailure = null;
        // Task.WhenAll rethrows only the first inner exception through await. That one is captured
        // so it can be rethrown after the rollback.
        try { await Task.WhenAll(tasks); }
        catch (Exception ex) { copyFailure = ex; }

        if (copyFailure != null)
        {
            var inner = copyFailure is AggregateException aex ? aex.InnerExceptions[0] : copyFailure;
            DiagnosticLog.Add("S3", $"CopyAll FAILED", inner.Message, true);
            // Roll back the partial destination so the move leaves no half-written copy.
            try
            {
                // Only the copies that landed are removed: objects of the destination that no copy
                // replaced stay.
                var rollbackKeys = allKeys.Where((k, i) => tasks[i].IsCompletedSuccessfully)
                    .Select(k => destPrefix + k.Substring(sourcePrefix.Length)).ToList();
                // Delete requests are split into batches of 1000 keys, matching the batch size in
                // BatchDeleteAsync. For example, 2,500 keys go out as batches of 1000, 1000 and
                // 500.
                for (int i = 0; i < rollbackKeys.Count; i += 1000)
                {
                    var count = Math.Min(1000, rollbackKeys.Count - i);
                    var dels = new List<KeyVersion>(count);
                    for (int j = i; j < i + count; j++) dels.Add(new KeyVersion { Key = rollbackKeys[j] });
                    try { await s3.DeleteObjectsAsync(new DeleteObjectsRequest { BucketName = _credential.repo, Objects = dels }, ct); } catch { }
                }
                DiagnosticLog.Add("S3", $"CopyAll rollback: removed {rollbackKeys.Count} destination objects");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Add("S3", $"CopyAll rollback failed", ex.Message, true);
            }

            // The source is never deleted on this path. The caller gets the copy error and keeps
            // the original folder.
            ExceptionDispatchInfo.Capture(copyFailure).Throw();
        }

        DiagnosticLog.Add("S3", "CopyAll done");
        // The returned keys are exactly what was listed before copying. Objects added to the
        // source after the listing are neither copied nor returned for deletion.
        return allKeys;
    }

    public async Task DeleteSourceAsync(List<string> sourceKeys, CancellationToken ct = default)
    {
        using var s3 = CreateClient();
        DiagnosticLog.Add("S3", $"DeleteSource: {sourceKeys.Count} keys");
        for (int i = 0; i < sourceKeys.Count; i += 1000)
        {
            var count = Math.Min(1000, sourceKeys.Count - i);
            var deleteObjects = new List<KeyVersion>(count);
            for (int j = i; j < i + count; j++)
                deleteObjects.Add(new KeyVersion { Key = sourceKeys[j] });

            List<string>? retryKeys = null;
            try
            {
                await s3.DeleteObjectsAsync(new DeleteObjectsRequest
                {
                    BucketName = _credential.repo,
                    Objects = deleteObjects
                }, ct);
            }
            catch (DeleteObjectsException ex)
            {
                retryKeys = new List<string>();
                foreach (var err in ex.Response.DeleteErrors)
                    retryKeys.Add(err.Key);
            }

            if (retryKeys != null)
            {
                DiagnosticLog.Add("S3", $"DeleteSource retry: {retryKeys.Count} keys", null, true);
                // A failed retry is thrown, so a move does not report success with sources left.
                foreach (var key in retryKeys)
                    await s3.DeleteObjectAsync(_credential.repo, key, ct);
            }
        }
        DiagnosticLog.Add("S3", "DeleteSource done");
    }

    /// <summary>
    /// Move (rename) an object or folder within S3.
    /// A folder is copied server-side, then all its source keys are batch deleted.
    /// Returns true when a folder was moved, false when a single object was moved.
    /// </summary>
    public async Task<bool> MoveAsync(string sourceKey, string destKey, CancellationToken ct = default)
    {
        // A null result means the single-object move already deleted its source. Only a folder
        // move leaves source keys for DeleteSourceAsync.
        var keys = await CopyForMoveAsync(sourceKey, destKey, ct);
        if (keys != null)
            await DeleteSourceAsync(keys, ct);
        return keys != null;
    }

    /// <summary>
    /// Phase 1 of a two-phase S3 move. A single object is moved right away (copy, then delete)
    /// and null is returned. For a folder, the destination marker is written and the source keys
    /// are returned without copying or deleting them; the caller copies them with
    /// <see cref="CopyAllForMoveAsync"/> and deletes them with <see cref="DeleteSourceAsync"/> on success.
    /// </summary>
    public async Task<List<string>?> PrepareMoveAsync(string sourceKey, string destKey, CancellationToken ct = default)
    {
        ForgetExistence(destKey);
        using var s3 = CreateClient();
        // A single object (not a folder) is a valid move source too. Only treat the source
        // as a folder when no exact object exists at that key.
        DiagnosticLog.Add("S3", $"CopyObject {sourceKey} -> {destKey}");

        bool prepNotFound = false;
        bool prepTooLarge = false;
        try
        {
            await s3.CopyObjectAsync(new CopyObjectRequest
            {
                SourceBucket = _credential.repo,
                SourceKey = sourceKey,
                DestinationBucket = _credential.repo,
                DestinationKey = destKey
            }, ct);
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            prepNotFound = true;
        }
        catch (AmazonS3Exception ex) when (ex.Message != null && ex.Message.IndexOf("copy source is larger", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            prepTooLarge = true;
        }

        if (prepTooLarge)
        {
            // S3 CopyObject has a 5GB source limit but multipart copy supports up to 5TB.
            // Get the source size and use multipart copy for large objects (> 5GB).
            var headMeta = await s3.GetObjectMetadataAsync(_credential.repo, sourceKey, ct);
            await CopyLargeObjectAsync(s3, _credential.repo, sourceKey, destKey, headMeta, ct);
        }

        if (!prepNotFound)
        {
            // Single object move: done here, nothing left for the caller.
            await s3.DeleteObjectAsync(_credential.repo, sourceKey, ct);
            await XattrStore.MoveSidecarAsync(s3, _credential.repo, sourceKey, destKey, ct);
            DiagnosticLog.Add("S3", $"Move(file) done: {sourceKey}");
            return null;
        }

        var sourcePrefix = sourceKey.TrimEnd('/') + "/";
        var destPrefix = destKey.TrimEnd('/') + "/";

        // Marker so the folder exists even when it has no objects.
        DiagnosticLog.Add("S3", $"PutMarker {destPrefix}");
        await s3.PutObjectAsync(new PutObjectRequest
        {
            BucketName = _credential.repo,
            Key = destPrefix,
            ContentType = "application/x-directory",
            InputStream = System.IO.Stream.Null,
            AutoCloseStream = false
        }, ct);

        var allKeys = new List<string>();
        var listReq = new ListObjectsV2Request
        {
            BucketName = _credential.repo,
            Prefix = sourcePrefix
        };
        DiagnosticLog.Add("S3", $"ListObjects {sourcePrefix}");
        bool truncated;
        do
        {
            var resp = await s3.ListObjectsV2Async(listReq, ct);
            if (resp.S3Objects != null)
                foreach (var obj in resp.S3Objects)
                    if (obj != null && obj.Key != null)
                        allKeys.Add(obj.Key);
            listReq.ContinuationToken = resp.NextContinuationToken;
            truncated = resp.IsTruncated ?? false;
        } while (truncated);

        DiagnosticLog.Add("S3", $"ListObjects done: {allKeys.Count} keys");
        return allKeys;
    }

    /// <summary>
    /// Phase 2: server-side copy all source keys to their mirrored destination keys in parallel.
    /// On a copy failure the partial destination is rolled back and the failure rethrown;
    /// the source is NEVER deleted in this method.
    /// </summary>
    public async Task CopyAllForMoveAsync(List<string> sourceKeys, string sourceKey, string destKey, CancellationToken ct = default)
    {
        var sourcePrefix = sourceKey.TrimEnd('/') + "/";
        var destPrefix = destKey.TrimEnd('/') + "/";

        using var s3 = CreateClient();
        // This allows 64 concurrent copies, against 32 in CopyForMoveAsync and CopyAsync. All of
        // them share one client.
        var sem = new SemaphoreSlim(64, 64);
        var tasks = new List<Task>(sourceKeys.Count);
        foreach (var srcKey in sourceKeys)
        {
            // The source prefix is rebuilt from sourceKey, so the keys in sourceKeys must be the
            // ones PrepareMoveAsync returned for that same key. Otherwise Substring cuts off the
            // wrong part of the key.
            var dstKey = destPrefix + srcKey.Substring(sourcePrefix.Length);
            tasks.Add(CopySingleAsync(s3, _credential.repo, srcKey, dstKey, sem, ct));
        }

        DiagnosticLog.Add("S3", $"CopyAll: {sourceKeys.Count} copies started");

        Exception? copyFailure = null;
        try { await Task.WhenAll(tasks); }
        catch (Exception ex) { copyFailure = ex; }

        if (copyFailure != null)
        {
            var inner = copyFailure is AggregateException aex ? aex.InnerExceptions[0] : copyFailure;
            DiagnosticLog.Add("S3", $"CopyAll FAILED", inner.Message, true);
            try
            {
                // Only the copies that landed are removed: objects of the destination that no copy
                // replaced stay.
                var rollbackKeys = sourceKeys.Where((k, i) => tasks[i].IsCompletedSuccessfully)
                    .Select(k => destPrefix + k.Substring(sourcePrefix.Length)).ToList();
                for (int i = 0; i < rollbackKeys.Count; i += 1000)
                {
                    var count = Math.Min(1000, rollbackKeys.Count - i);
                    var dels = new List<KeyVersion>(count);
                    for (int j = i; j < i + count; j++) dels.Add(new KeyVersion { Key = rollbackKeys[j] });
                    try { await s3.DeleteObjectsAsync(new DeleteObjectsRequest { BucketName = _credential.repo, Objects = dels }, ct); } catch { }
                }
                DiagnosticLog.Add("S3", $"CopyAll rollback: removed {rollbackKeys.Count} destination objects");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Add("S3", $"CopyAll rollback failed", ex.Message, true);
            }

            ExceptionDispatchInfo.Capture(copyFailure).Throw();
        }
        DiagnosticLog.Add("S3", "CopyAll done");
    }

    /// <summary>
    /// Server-side copy (no source deletion). A single object is copied together with its xattr
    /// sidecar. When no object exists at the key, the source is treated as a folder: a marker is
    /// written at the destination and all keys under the source are copied to the mirrored destination.
    /// </summary>
    public async Task CopyAsync(string sourceKey, string destKey, CancellationToken ct = default)
    {
        ForgetExistence(destKey);
        using var s3 = CreateClient();
        DiagnosticLog.Add("S3", $"CopyObject {sourceKey} -> {destKey}");
        bool copyNotFound = false;
        bool copyTooLarge = false;
        try
        {
            await s3.CopyObjectAsync(new CopyObjectRequest
            {
                SourceBucket = _credential.repo,
                SourceKey = sourceKey,
                DestinationBucket = _credential.repo,
                DestinationKey = destKey
            }, ct);
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            copyNotFound = true;
        }
        catch (AmazonS3Exception ex) when (ex.Message != null && ex.Message.IndexOf("copy source is larger", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            copyTooLarge = true;
        }

        if (copyTooLarge)
        {
            var headMeta = await s3.GetObjectMetadataAsync(_credential.repo, sourceKey, ct);
            await CopyLargeObjectAsync(s3, _credential.repo, sourceKey, destKey, headMeta, ct);
        }

        // The sidecar is copied only for a single object. On the folder path, sidecars under the
        // prefix are copied like any other key.
        if (!copyNotFound)
        {
            await XattrStore.CopySidecarAsync(s3, _credential.repo, sourceKey, destKey, ct);
            DiagnosticLog.Add("S3", $"Copy(file) done: {sourceKey}");
            return;
        }

        var sourcePrefix = sourceKey.TrimEnd('/') + "/";
        var destPrefix = destKey.TrimEnd('/') + "/";

        DiagnosticLog.Add("S3", $"PutMarker {destPrefix}");
        await s3.PutObjectAsync(new PutObjectRequest
        {
            BucketName = _credential.repo,
            Key = destPrefix,
            ContentType = "application/x-directory",
            InputStream = System.IO.Stream.Null,
            AutoCloseStream = false
        }, ct);

        var allKeys = new List<string>();
        var listReq = new ListObjectsV2Request
        {
            BucketName = _credential.repo,
            Prefix = sourcePrefix
        };
        DiagnosticLog.Add("S3", $"ListObjects {sourcePrefix}");
        bool truncated;
        do
        {
            var resp = await s3.ListObjectsV2Async(listReq, ct);
            if (resp.S3Objects != null)
                foreach (var obj in resp.S3Objects)
                    if (obj != null && obj.Key != null)
                        allKeys.Add(obj.Key);
            listReq.ContinuationToken = resp.NextContinuationToken;
            truncated = resp.IsTruncated ?? false;
        } while (truncated);
        DiagnosticLog.Add("S3", $"ListObjects done: {allKeys.Count} keys");

        var sem = new SemaphoreSlim(32, 32);
        var tasks = new List<Task>(allKeys.Count);
        foreach (var srcKey in allKeys)
        {
            var dstKey = destPrefix + srcKey.Substring(sourcePrefix.Length);
            tasks.Add(CopySingleAsync(s3, _credential.repo, srcKey, dstKey, sem, ct));
        }

        DiagnosticLog.Add("S3", $"CopyAll: {allKeys.Count} copies started");

        Exception? copyFailure = null;
        try { await Task.WhenAll(tasks); }
        catch (Exception ex) { copyFailure = ex; }

        if (copyFailure != null)
        {
            var inner = copyFailure is AggregateException aex ? aex.InnerExceptions[0] : copyFailure;
            DiagnosticLog.Add("S3", $"CopyAll FAILED", inner.Message, true);
            try
            {
                // Only the copies that landed are removed: objects of the destination that no copy
                // replaced stay.
                var rollbackKeys = allKeys.Where((k, i) => tasks[i].IsCompletedSuccessfully)
                    .Select(k => destPrefix + k.Substring(sourcePrefix.Length)).ToList();
                for (int i = 0; i < rollbackKeys.Count; i += 1000)
                {
                    var count = Math.Min(1000, rollbackKeys.Count - i);
                    var dels = new List<KeyVersion>(count);
                    for (int j = i; j < i + count; j++) dels.Add(new KeyVersion { Key = rollbackKeys[j] });
                    try { await s3.DeleteObjectsAsync(new DeleteObjectsRequest { BucketName = _credential.repo, Objects = dels }, ct); } catch { }
                }
                DiagnosticLog.Add("S3", $"CopyAll rollback: removed {rollbackKeys.Count} destination objects");
            }
            catch (Exception ex)
            {
                DiagnosticLog.Add("S3", $"CopyAll rollback failed", ex.Message, true);
            }

            ExceptionDispatchInfo.Capture(copyFailure).Throw();
        }
        DiagnosticLog.Add("S3", "CopyAll done");
    }

    private static async Task CopySingleAsync(AmazonS3Client s3, string bucket, string sourceKey, string destKey,
        SemaphoreSlim sem, CancellationToken ct)
    {
        // The slot is taken before the try block, so a cancelled wait never releases a slot it did
        // not acquire.
        await sem.WaitAsync(ct);
        try
        {
            bool tooLarge = false;
            try
            {
                await s3.CopyObjectAsync(new CopyObjectRequest
                {
                    SourceBucket = bucket,
                    SourceKey = sourceKey,
                    DestinationBucket = bucket,
                    DestinationKey = destKey
                }, ct);
            }
            catch (AmazonS3Exception ex) when (ex.Message != null && ex.Message.IndexOf("copy source is larger", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                tooLarge = true;
            }
            if (tooLarge)
            {
                // Get source size for multipart copy of objects > 5GB
                var headMeta = await s3.GetObjectMetadataAsync(bucket, sourceKey, ct);
                await CopyLargeObjectAsync(s3, bucket, sourceKey, destKey, headMeta, ct);
            }
        }
        finally
        {
            sem.Release();
        }
    }

    /// <summary>
    /// Copy a large S3 object (> 5GB) using multipart upload.
    /// S3 CopyObject has a 5GB source size limit; multipart copy supports up to 5TB.
    /// </summary>
    private static async Task CopyLargeObjectAsync(AmazonS3Client s3, string bucket, string sourceKey, string destKey, GetObjectMetadataResponse source, CancellationToken ct)
    {
        var objectSize = source.ContentLength;
        // Each part copies at most PartSize bytes. A 12 GiB source becomes 25 parts: 24 full parts
        // of 500 MiB and a last part of 288 MiB. PartSize is an int, so widen it to long before
        // any multiplication.
        const int PartSize = 500 * 1024 * 1024; // 500MB per part

        // The copy keeps the source's content type and user metadata, as a plain server-side copy does.
        var init = new InitiateMultipartUploadRequest
        {
            BucketName = bucket,
            Key = destKey,
            ContentType = source.Headers.ContentType
        };
        foreach (var name in source.Metadata.Keys)
            init.Metadata.Add(name, source.Metadata[name]);
        var initResp = await s3.InitiateMultipartUploadAsync(init, ct);

        var uploadId = initResp.UploadId;
        var parts = new List<PartETag>();

        Exception? uploadError = null;
        try
        {
            int partNumber = 1;
            long bytePosition = 0;

            // A zero-length objectSize copies no parts, and the upload is then completed with an
            // empty part list.
            while (bytePosition < objectSize)
            {
                // LastByte is inclusive and clamped to the final byte. For objectSize 1,200 MiB
                // the ranges are 0–499, 500–999 and 1000–1199 MiB.
                var lastByte = Math.Min(bytePosition + PartSize - 1, objectSize - 1);

                var copyResp = await s3.CopyPartAsync(new CopyPartRequest
                {
                    SourceBucket = bucket,
                    SourceKey = sourceKey,
                    DestinationBucket = bucket,
                    DestinationKey = destKey,
                    UploadId = uploadId,
                    PartNumber = partNumber,
                    FirstByte = bytePosition,
                    LastByte = lastByte
                }, ct);

                parts.Add(new PartETag
                {
                    PartNumber = partNumber,
                    ETag = copyResp.ETag
                });

                partNumber++;
                // This advances by the full part size even after a short last part. The loop test
                // then ends the loop because bytePosition has passed objectSize.
                bytePosition += PartSize;
            }

            // Complete only runs once every part has been copied. The PartETags list must stay in
            // ascending PartNumber order, which the loop gives by adding parts sequentially.
            await s3.CompleteMultipartUploadAsync(new CompleteMultipartUploadRequest
            {
                BucketName = bucket,
                Key = destKey,
                UploadId = uploadId,
                PartETags = parts
            }, ct);
        }
        catch (Exception ex)
        {
            uploadError = ex;
        }

        // On any failure the multipart upload is aborted so its already copied parts do not stay
        // stored as an unfinished upload. The original exception is then rethrown with its stack
        // trace.
        if (uploadError != null)
        {
            try
            {
                // Not the request's token: after a cancellation the abort must still run.
                await s3.AbortMultipartUploadAsync(new AbortMultipartUploadRequest
                {
                    BucketName = bucket,
                    Key = destKey,
                    UploadId = uploadId
                }, CancellationToken.None);
            }
            catch { /* best effort cleanup */ }

            ExceptionDispatchInfo.Capture(uploadError).Throw();
        }
    }

    /// <summary>
    /// Cross-repo move: copy from this repository to the destination repository, then delete the source.
    /// A folder's objects are copied in parallel; on a copy failure the partial destination is removed
    /// and the source is kept.
    /// </summary>
    /// <returns>false when a single object was moved, true when a folder was moved.</returns>
    public async Task<bool> CrossRepoMoveAsync(S3DirectProvider dest, string srcKey, string dstKey, CancellationToken ct = default)
    {
        // Existence is checked directly on S3 and never through the existence cache. A saved file
        // still pending in the write-behind queue is a source object too: OpenReadAsync below reads
        // it from the queue.
        bool pending = WriteBehind?.GetPendingWrite(srcKey) != null;
        bool found = pending;
        if (!found)
        {
            using var existsCheck = CreateClient();
            try { await existsCheck.GetObjectMetadataAsync(_credential.repo, srcKey, ct); found = true; }
            catch (AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound) { found = false; }
        }

        if (found)
        {
            // A single object is streamed through this process, because the copy has to reach a
            // bucket that uses another credential, and its properties go with it. The source is
            // only deleted after the put returns.
            using (var stream = await OpenReadAsync(srcKey, ct))
                await dest.PutAsync(dstKey, stream, ct: ct);
            using (var s3 = CreateClient())
                if (await XattrStore.DecodeAsync(s3, _credential.repo, srcKey, null, ct) is { } props)
                    await dest.ApplyXattrPatchAsync(dstKey, props, null, null, ct);
            await DeleteAsync(srcKey, ct);
            // The queued save is dropped, so it does not bring the moved file back.
            if (pending)
                WriteBehind!.QueueDelete(srcKey, isFolder: false);
            return false;
        }

        var srcPrefix = srcKey.TrimEnd('/') + "/";
        var dstPrefix = dstKey.TrimEnd('/') + "/";
        var allKeys = new List<string>();
        using (var s3 = CreateClient())
        {
            var listReq = new ListObjectsV2Request { BucketName = _credential.repo, Prefix = srcPrefix };
            bool truncated;
            do
            {
                var resp = await s3.ListObjectsV2Async(listReq, ct);
                if (resp.S3Objects != null) foreach (var obj in resp.S3Objects) if (obj != null && obj.Key != null) allKeys.Add(obj.Key);
                listReq.ContinuationToken = resp.NextContinuationToken;
                truncated = resp.IsTruncated ?? false;
            }
            while (truncated);
        }

        var allDestKeys = new List<string>(allKeys.Count);
        // Destination keys are computed once; the rollback delete takes those whose copy landed,
        // never the whole prefix nor an object there that a failed copy left as it was.
        for (int i = 0; i < allKeys.Count; i++) allDestKeys.Add(dstPrefix + allKeys[i].Substring(srcPrefix.Length));

        // Every cross-bucket copy downloads and uploads through memory or a stream, so concurrency
        // is kept at 16, lower than for server-side copies.
        var sem = new SemaphoreSlim(16, 16);
        var tasks = new List<Task>(allKeys.Count);
        for (int i = 0; i < allKeys.Count; i++)
        {
            tasks.Add(CrossCopySingleAsync(dest, allKeys[i], allDestKeys[i], sem, ct));
        }

        ExceptionDispatchInfo? copyError = null;
        try { await Task.WhenAll(tasks); }
        catch (Exception ex) { copyError = ExceptionDispatchInfo.Capture(ex); }

        if (copyError != null)
        {
            // Errors from the rollback are swallowed so that the copy error is the one rethrown.
            // The source keys are then left untouched.
            try { await dest.BatchDeleteAsync(allDestKeys.Where((k, i) => tasks[i].IsCompletedSuccessfully).ToList(), ct); } catch { }
            copyError.Throw();
        }

        // The source is deleted only after every copy succeeded.
        await BatchDeleteAsync(allKeys, ct);
        return true;
    }

    private async Task CrossCopySingleAsync(S3DirectProvider dest, string srcKey, string dstKey, SemaphoreSlim sem, CancellationToken ct)
    {
        await sem.WaitAsync(ct);
        try
        {
            using var src = await OpenReadAsync(srcKey, ct);
            // A response stream usually cannot seek, so PutAsync buffers the whole object in a
            // MemoryStream. Up to 16 objects can be held in memory at once.
            await dest.PutAsync(dstKey, src, "application/octet-stream", ct);
        }
        finally { sem.Release(); }
    }

    /// <summary>
    /// Read, merge, and clean the xattr sidecar for an object key.
    /// </summary>
    public async Task ApplyXattrPatchAsync(string s3Key,
        IDictionary<string, string>? setProps, IList<string>? removeKeys,
        string? contentType, CancellationToken ct = default)
    {
        using var s3 = CreateClient();
        await XattrStore.ApplyPatchAsync(s3, _credential.repo, s3Key, setProps, removeKeys, contentType, ct);
    }

    /// <summary>
    /// Write-behind backend that uploads to and deletes from this provider's S3 repository.
    /// </summary>
    private sealed class S3WriteBehindBackend : IWriteBehindBackend
    {
        private readonly S3DirectProvider _provider;

        public S3WriteBehindBackend(S3DirectProvider provider)
        {
            _provider = provider;
        }

        /// <summary>
        /// A checksum mismatch throws from PutFromFileAsync. The queue then reports it through
        /// WriteFailed instead of treating the upload as saved.
        /// </summary>
        public Task<string?> UploadAsync(PendingUploadEntry entry, CancellationToken ct)
            => _provider.PutFromFileAsync(entry.S3Key, entry.LocalTempPath, entry.ContentMd5, entry.ContentType ?? "application/octet-stream", ct);

        public async Task DeleteKeysAsync(IList<string> keys, CancellationToken ct)
        {
            // The capacity allows for one sidecar key per listed key.
            var allKeys = new List<string>(keys.Count * 2);
            foreach (var key in keys)
            {
                allKeys.Add(key);
                // Delete the object's xattr sidecar along with it.
                if (!key.EndsWith("/") && !key.Contains("/.xattr/"))
                    allKeys.Add(XattrStore.GetSidecarKey(key));
            }
            await _provider.BatchDeleteAsync(allKeys, ct);
        }

        /// <summary>
        /// This uses the raw listing so that queued writes and deletes from the overlay do not leak
        /// into the keys the queue deletes itself.
        /// </summary>
        public Task<List<string>> ListKeysUnderAsync(string folderKey, CancellationToken ct)
            => _provider.ListKeysUnderRawAsync(folderKey, ct);
    }
}
