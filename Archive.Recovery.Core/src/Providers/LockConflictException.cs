using Amazon.S3;
using Amazon.S3.Model;
using Archive.Recovery.Core.Models;

namespace Archive.Recovery.Core.Providers;

/// <summary>
/// Thrown when a lock cannot be taken because another session holds a
/// conflicting lock.
/// </summary>
public class LockConflictException : Exception
{
    private readonly LockEntry _lockEntry;
    public LockEntry LockEntry => _lockEntry;

    public LockConflictException(LockEntry entry) : base("Resource is locked by another session.")
    {
        _lockEntry = entry;
    }

    public LockConflictException(LockEntry entry, string conflictType) : base($"Reconnect conflict: {conflictType}")
    {
        _lockEntry = entry;
        ConflictType = conflictType;
    }

    public LockConflictException(string message) : base(message)
    {
    }

    public string? ConflictType { get; private set; }
}
