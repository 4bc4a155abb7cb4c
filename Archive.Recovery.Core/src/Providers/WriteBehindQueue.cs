using Archive.Recovery.Core.Models;

namespace Archive.Recovery.Core.Providers;

/// <summary>
/// Write-behind for one repository: a saved file is acknowledged once its local copy is in the
/// <see cref="PendingUploadStore"/>, and uploaded in the background; deletes are queued the same
/// way. Until then listings, reads and existence checks show what the user saved. A new queue
/// resumes the entries and deletes of its repository left in the store.
/// </summary>
public sealed class WriteBehindQueue
{
    /// <summary>How long a PUT waits for queued deletes of its key before answering 503.</summary>
    public static readonly TimeSpan CreateWaitLimit = TimeSpan.FromSeconds(30);

    /// <summary>Attempts per upload or delete before it is given up.</summary>
    public const int MaxAttempts = 3;

    private readonly string _repoName;
    private readonly IWriteBehindBackend _backend;
    private readonly PendingUploadStore _store;
    private readonly Func<string, CancellationToken, Task<IDisposable?>>? _acquireLock;
    private readonly Func<LockEntry, Task>? _releaseLock;
    private readonly Action<string>? _log;
    private readonly Func<string, CancellationToken, Task<LockEntry?>>? _getLockSnapshot;
    private readonly SemaphoreSlim _slots;

    private readonly object _sync = new();
    private readonly Dictionary<string, PendingWrite> _writes = new(StringComparer.Ordinal);
    private readonly Dictionary<PendingWrite, Task> _uploads = new();
    private readonly Dictionary<string, (PendingDelete Delete, Task Task)> _deletes = new(StringComparer.Ordinal);

    /// <summary>Raised when an upload is given up; the local copy stays in the store.</summary>
    public event Action<PendingWrite, string>? WriteFailed;

    public WriteBehindQueue(
        string repoName,
        IWriteBehindBackend backend,
        PendingUploadStore store,
        Func<string, CancellationToken, Task<IDisposable?>>? acquireLock,
        Func<LockEntry, Task>? releaseLock,
        Action<string>? log,
        int parallelism,
        Func<string, CancellationToken, Task<LockEntry?>>? getLockSnapshot)
    {
        _repoName = repoName;
        _backend = backend;
        _store = store;
        _acquireLock = acquireLock;
        _releaseLock = releaseLock;
        _log = log;
        _getLockSnapshot = getLockSnapshot;
        _slots = new SemaphoreSlim(Math.Max(1, parallelism));

        // The next start: finish what the last run left in the store.
        foreach (var del in store.LoadDeletes().Where(d => d.RepoName == repoName).OrderBy(d => d.QueuedAt))
            StartDelete(del);
        foreach (var entry in store.LoadAll().Where(e => e.RepoName == repoName).OrderBy(e => e.CreatedAt))
        {
            _log?.Invoke($"[WriteBehind] resuming upload of {entry.S3Key}");
            QueueWrite(entry, knownNew: false);
        }
    }

    /// <summary>Uploads not yet done (failed ones are not counted).</summary>
    public int PendingWrites
    {
        get { lock (_sync) return _writes.Values.Count(w => !w.Failed); }
    }

    public int PendingDeletes
    {
        get { lock (_sync) return _deletes.Count; }
    }

    /// <summary>
    /// Takes a saved file (already in the store) for upload; a newer write of a key supersedes the
    /// older one. <paramref name="knownNew"/> skips the check for another user's lock.
    /// </summary>
    public PendingWrite QueueWrite(PendingUploadEntry entry, bool knownNew)
    {
        var write = new PendingWrite
        {
            Entry = entry,
            Size = new FileInfo(entry.LocalTempPath).Length,
            LastModified = DateTime.UtcNow,
            ETag = "\"" + entry.ContentMd5 + "\"",
            KnownNew = knownNew,
            QueuedAt = DateTime.UtcNow,
            Cancel = new CancellationTokenSource()
        };
        lock (_sync)
        {
            var before = Discard(entry.S3Key, folder: false);
            _writes[entry.S3Key] = write;
            _uploads[write] = Task.Run(() => UploadAsync(write, before));
        }
        return write;
    }

    /// <summary>Queues the delete of a key with everything under it (a folder's marker too when it is one).</summary>
    public void QueueDelete(string s3Key, bool isFolder)
    {
        var del = new PendingDelete
        {
            Id = Guid.NewGuid().ToString("N"),
            RepoName = _repoName,
            S3Key = s3Key,
            IsFolder = isFolder,
            QueuedAt = DateTime.UtcNow
        };
        _store.AddDelete(del);
        StartDelete(del);
    }

    public PendingWrite? GetPendingWrite(string s3Key)
    {
        lock (_sync)
            return _writes.TryGetValue(s3Key, out var write) ? write : null;
    }

    /// <summary>True when a queued delete covers the key (the key itself or a key above it).</summary>
    public bool IsDeleted(string s3Key)
    {
        var key = s3Key.TrimEnd('/');
        lock (_sync)
            return DeletedLocked(key);
    }

    /// <summary>Asks for the lock to be released once the pending write of the key is uploaded.</summary>
    public bool ReleaseAfterFlush(string s3Key, LockEntry lockEntry)
    {
        lock (_sync)
        {
            if (!_writes.TryGetValue(s3Key, out var write) || write.Failed)
                return false;
            write.ReleaseAfterFlush = lockEntry;
            return true;
        }
    }

    /// <summary>A listing of <paramref name="prefix"/> as the user saved it: deleted keys hidden, pending files shown.</summary>
    public List<VirtualEntry> ApplyToListing(string prefix, List<VirtualEntry> entries)
    {
        lock (_sync)
        {
            var result = entries.Where(e => !DeletedLocked((e.S3Key ?? e.VirtualPath.TrimStart('/')).TrimEnd('/')))
                .ToList();
            foreach (var write in _writes.Values)
            {
                if (!write.S3Key.StartsWith(prefix, StringComparison.Ordinal) || write.S3Key.Length == prefix.Length)
                    continue;
                var rest = write.S3Key.Substring(prefix.Length);
                var slash = rest.IndexOf('/');
                if (slash < 0)
                {
                    result.RemoveAll(e => !e.IsDirectory && e.S3Key == write.S3Key);
                    result.Add(FromPending(write));
                }
                else if (!result.Any(e => e.IsDirectory && e.Name == rest.Substring(0, slash)))
                {
                    result.Add(VirtualEntry.Directory(rest.Substring(0, slash), "/" + prefix + rest.Substring(0, slash)));
                }
            }
            return result;
        }
    }

    /// <summary>The keys under a folder as the user saved them.</summary>
    public List<string> ApplyToKeys(string folderKey, List<string> keys)
    {
        var prefix = folderKey.TrimEnd('/') + "/";
        lock (_sync)
        {
            var result = keys.Where(k => !DeletedLocked(k.TrimEnd('/'))).ToList();
            result.AddRange(_writes.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal) && !result.Contains(k)));
            return result;
        }
    }

    public static VirtualEntry FromPending(PendingWrite write)
        => VirtualEntry.File(write.S3Key.Substring(write.S3Key.LastIndexOf('/') + 1), "/" + write.S3Key, write.S3Key,
            write.Size, write.LastModified, write.ETag);

    /// <summary>
    /// Waits until the key's upload (or, for null, every upload and delete) is done; false when
    /// the timeout passes first. Uploads that were given up are not waited for.
    /// </summary>
    public async Task<bool> FlushAsync(string? s3Key, TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            List<Task> waits;
            lock (_sync)
            {
                waits = _writes.Values.Where(w => !w.Failed && (s3Key == null || w.S3Key == s3Key))
                    .Select(w => _uploads[w]).ToList();
                if (s3Key == null)
                    waits.AddRange(_deletes.Values.Select(d => d.Task));
            }
            if (waits.Count == 0)
                return true;
            if (!await WaitAllAsync(waits, deadline, ct))
                return false;
        }
    }

    /// <summary>Waits until no queued delete covers the key; false when the timeout passes first.</summary>
    public async Task<bool> WaitForDeletesAsync(string s3Key, TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        var key = s3Key.TrimEnd('/');
        while (true)
        {
            List<Task> waits;
            lock (_sync)
                waits = _deletes.Values.Where(d => Covers(d.Delete, key)).Select(d => d.Task).ToList();
            if (waits.Count == 0)
                return true;
            if (!await WaitAllAsync(waits, deadline, ct))
                return false;
        }
    }

    private static async Task<bool> WaitAllAsync(List<Task> tasks, DateTime deadline, CancellationToken ct)
    {
        var remaining = deadline - DateTime.UtcNow;
        if (remaining <= TimeSpan.Zero)
            return false;
        try
        {
            await Task.WhenAll(tasks).WaitAsync(remaining, ct);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    /// <summary>True when a queued delete covers the (slash-trimmed) key. Call under _sync.</summary>
    private bool DeletedLocked(string key) => _deletes.Values.Any(d => Covers(d.Delete, key));

    private static bool Covers(PendingDelete del, string key)
    {
        var deleted = del.S3Key.TrimEnd('/');
        return key == deleted || key.StartsWith(deleted + "/", StringComparison.Ordinal);
    }

    /// <summary>
    /// Drops the pending writes of a key (or of everything under a folder): their uploads are
    /// cancelled and their store entries removed. Returns their upload tasks. Call under _sync.
    /// </summary>
    private List<Task> Discard(string s3Key, bool folder)
    {
        var key = s3Key.TrimEnd('/');
        var dropped = _writes.Values.Where(w => w.S3Key == key || folder && w.S3Key.StartsWith(key + "/", StringComparison.Ordinal)).ToList();
        foreach (var old in dropped)
        {
            old.Discarded = true;
            old.Cancel?.Cancel();
            _writes.Remove(old.S3Key);
            _store.Remove(old.Entry.Id);
        }
        var tasks = dropped.Select(w => _uploads[w]).ToList();
        foreach (var old in dropped)
            _uploads.Remove(old);
        return tasks;
    }

    private void StartDelete(PendingDelete del)
    {
        lock (_sync)
        {
            var before = Discard(del.S3Key, folder: true);
            _deletes[del.S3Key.TrimEnd('/')] = (del, Task.Run(() => DeleteAsync(del, before)));
        }
    }

    private async Task UploadAsync(PendingWrite write, List<Task> before)
    {
        try
        {
            // An older upload of the same key finishes (or stops) first, so it cannot land last.
            await Task.WhenAll(before);
            var ct = write.Cancel!.Token;
            var uploaded = false;
            for (var attempt = 1; attempt <= MaxAttempts && !uploaded; attempt++)
            {
                await _slots.WaitAsync(ct);
                try
                {
                    write.Attempts = attempt;
                    using (await LockAsync(write.S3Key, check: !write.KnownNew, ct))
                        await _backend.UploadAsync(write.Entry, ct);
                    uploaded = true;
                }
                catch (Exception ex) when (!write.Discarded)
                {
                    write.LastError = ex.Message;
                    _log?.Invoke($"[WriteBehind] upload of {write.S3Key} failed (attempt {attempt} of {MaxAttempts}): {ex.Message}");
                }
                finally
                {
                    _slots.Release();
                }
                if (!uploaded && attempt < MaxAttempts)
                    await Task.Delay(TimeSpan.FromSeconds(attempt), ct);
            }
            if (uploaded)
            {
                Completed(write);
                if (write.ReleaseAfterFlush != null && _releaseLock != null)
                    await _releaseLock(write.ReleaseAfterFlush);
                return;
            }
            write.Failed = true;
            _log?.Invoke($"[WriteBehind] gave up uploading {write.S3Key}; the local copy stays at {write.Entry.LocalTempPath}");
            WriteFailed?.Invoke(write, write.LastError ?? "upload failed");
        }
        catch (Exception ex)
        {
            // Superseded or deleted: a newer write or the delete takes over.
            if (!write.Discarded)
                _log?.Invoke($"[WriteBehind] upload of {write.S3Key} stopped: {ex.Message}");
        }
    }

    /// <summary>
    /// The lock an upload or delete holds on its key; another user's lock throws
    /// <see cref="LockConflictException"/>. <paramref name="check"/> first looks for a user lock.
    /// </summary>
    private async Task<IDisposable?> LockAsync(string key, bool check, CancellationToken ct)
    {
        if (check && _getLockSnapshot != null
            && await _getLockSnapshot(key, ct) is { IsAutoLock: false, IsLocalHolder: false } held)
            throw new LockConflictException(held);
        return _acquireLock != null ? await _acquireLock(key, ct) : null;
    }

    private void Completed(PendingWrite write)
    {
        lock (_sync)
        {
            if (write.Discarded)
                return;
            _writes.Remove(write.S3Key);
            _uploads.Remove(write);
            _store.Remove(write.Entry.Id);
        }
        _log?.Invoke($"[WriteBehind] uploaded {write.S3Key}");
    }

    private async Task DeleteAsync(PendingDelete del, List<Task> before)
    {
        await Task.WhenAll(before);
        var key = del.S3Key.TrimEnd('/');
        string? error = null;
        for (var attempt = 1; attempt <= MaxAttempts; attempt++)
        {
            try
            {
                var keys = await _backend.ListKeysUnderAsync(key, CancellationToken.None);
                keys.Add(del.IsFolder ? key + "/" : key);
                // Each file is locked as a queued upload is, and stays locked while it is deleted.
                var locks = new List<IDisposable?>();
                try
                {
                    foreach (var file in keys.Where(k => !k.EndsWith("/") && !k.Contains("/.xattr/")))
                        locks.Add(await LockAsync(file, check: true, CancellationToken.None));
                    await _backend.DeleteKeysAsync(keys, CancellationToken.None);
                }
                finally
                {
                    foreach (var held in locks)
                        held?.Dispose();
                }
                _store.RemoveDelete(del.Id);
                _log?.Invoke($"[WriteBehind] deleted {del.S3Key}");
                error = null;
                break;
            }
            catch (LockConflictException ex)
            {
                // Another user's lock: the delete is dropped, not retried, and the keys show again.
                _store.RemoveDelete(del.Id);
                _log?.Invoke($"[WriteBehind] did not delete {del.S3Key}: {ex.Message}");
                error = null;
                break;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _log?.Invoke($"[WriteBehind] delete of {del.S3Key} failed (attempt {attempt} of {MaxAttempts}): {ex.Message}");
                if (attempt < MaxAttempts)
                    await Task.Delay(TimeSpan.FromSeconds(attempt));
            }
        }
        if (error != null)
            _log?.Invoke($"[WriteBehind] gave up deleting {del.S3Key}; it is retried at the next start");
        lock (_sync)
        {
            if (_deletes.TryGetValue(key, out var current) && current.Delete == del)
                _deletes.Remove(key);
        }
    }
}
