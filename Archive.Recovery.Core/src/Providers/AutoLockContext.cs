using Archive.Recovery.Core.Models;

namespace Archive.Recovery.Core.Providers;

/// <summary>
/// Held lock for the duration of a user action; disposing it starts the
/// release of the lock.
/// </summary>
public class AutoLockContext : IDisposable
{
    private readonly LockManager _manager;
    private readonly LockEntry _entry;
    /// <summary>
    /// A borrowed context releases nothing on dispose; only the owner of the lock releases it.
    /// </summary>
    private readonly bool _borrowed;
    private bool _disposed;

    public LockEntry Entry => _entry;

    public AutoLockContext(LockEntry entry, LockManager manager) : this(entry, manager, borrowed: false) { }

    private AutoLockContext(LockEntry entry, LockManager manager, bool borrowed)
    {
        _entry = entry;
        _manager = manager;
        _borrowed = borrowed;
    }

    /// <summary>
    /// Wraps an already-held lock without taking ownership of it. Dispose
    /// does not release the lock; its original holder releases it.
    /// </summary>
    public static AutoLockContext Borrowed(LockEntry entry, LockManager manager) => new(entry, manager, borrowed: true);

    public void Dispose()
    {
        // Repeated Dispose calls release the lock at most once.
        if (_disposed) return;
        _disposed = true;
        if (_borrowed) return;
        // The release is started but not awaited, so Dispose returns before the lock is freed, and
        // any failure in the release is not seen by the caller.
        _ = _manager.ReleaseLockAsync(_entry);
    }
}
