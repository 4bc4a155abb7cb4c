namespace Archive.Recovery.WebDav;

/// <summary>
/// Receives notifications about changes made through the server, so a client-side
/// adapter can react to them.
/// </summary>
public interface IShellNotifier
{
    /// <summary>A lock sidecar was created or removed.</summary>
    void NotifyFileLockChanged(string repoName, string s3Key);

    /// <summary>A file was deleted.</summary>
    void NotifyFileDeleted(string repoName, string s3Key);

    /// <summary>A folder was deleted.</summary>
    void NotifyFolderDeleted(string repoName, string s3Key);

    /// <summary>A file was created.</summary>
    void NotifyFileCreated(string repoName, string s3Key);

    /// <summary>A folder was created.</summary>
    void NotifyFolderCreated(string repoName, string s3Key);

    /// <summary>A file was moved, possibly across repositories.</summary>
    void NotifyFileMoved(string srcRepoName, string srcKey, string dstRepoName, string dstKey);

    /// <summary>A folder was moved, possibly across repositories.</summary>
    void NotifyFolderMoved(string srcRepoName, string srcKey, string dstRepoName, string dstKey);

    /// <summary>A copy to the destination completed.</summary>
    void NotifyCopyComplete(string repoName, string dstKey);

    /// <summary>A move completed, possibly across repositories.</summary>
    void NotifyMoveComplete(string srcRepoName, string srcKey, string dstRepoName, string dstKey);
}

/// <summary>Notifier that ignores every notification.</summary>
public sealed class NullShellNotifier : IShellNotifier
{
    public static readonly NullShellNotifier Instance = new NullShellNotifier();

    private NullShellNotifier()
    {
    }

    public void NotifyFileLockChanged(string repoName, string s3Key) { }

    public void NotifyFileDeleted(string repoName, string s3Key) { }

    public void NotifyFolderDeleted(string repoName, string s3Key) { }

    public void NotifyFileCreated(string repoName, string s3Key) { }

    public void NotifyFolderCreated(string repoName, string s3Key) { }

    public void NotifyFileMoved(string srcRepoName, string srcKey, string dstRepoName, string dstKey) { }

    public void NotifyFolderMoved(string srcRepoName, string srcKey, string dstRepoName, string dstKey) { }

    public void NotifyCopyComplete(string repoName, string dstKey) { }

    public void NotifyMoveComplete(string srcRepoName, string srcKey, string dstRepoName, string dstKey) { }
}

/// <summary>
/// Process-wide access point for the current <see cref="IShellNotifier"/>.
/// Setting null restores the <see cref="NullShellNotifier"/>.
/// </summary>
public static class ShellNotifier
{
    /// <summary>
    /// Written and read without locks; a swap is seen by other threads at some later point.
    /// </summary>
    private static IShellNotifier _current = NullShellNotifier.Instance;

    public static IShellNotifier Current
    {
        get => _current;
        // Null is replaced so the forwarding calls below never need a null check.
        set => _current = value ?? NullShellNotifier.Instance;
    }

    public static void NotifyFileLockChanged(string repoName, string s3Key)
        => _current.NotifyFileLockChanged(repoName, s3Key);

    public static void NotifyFileDeleted(string repoName, string s3Key)
        => _current.NotifyFileDeleted(repoName, s3Key);

    public static void NotifyFolderDeleted(string repoName, string s3Key)
        => _current.NotifyFolderDeleted(repoName, s3Key);

    public static void NotifyFileCreated(string repoName, string s3Key)
        => _current.NotifyFileCreated(repoName, s3Key);

    public static void NotifyFolderCreated(string repoName, string s3Key)
        => _current.NotifyFolderCreated(repoName, s3Key);

    /// <summary>Move within one repository.</summary>
    public static void NotifyFileMoved(string repoName, string srcKey, string dstKey)
        => _current.NotifyFileMoved(repoName, srcKey, repoName, dstKey);

    public static void NotifyFileMoved(string srcRepoName, string srcKey, string dstRepoName, string dstKey)
        => _current.NotifyFileMoved(srcRepoName, srcKey, dstRepoName, dstKey);

    /// <summary>Move within one repository.</summary>
    public static void NotifyFolderMoved(string repoName, string srcKey, string dstKey)
        => _current.NotifyFolderMoved(repoName, srcKey, repoName, dstKey);

    public static void NotifyFolderMoved(string srcRepoName, string srcKey, string dstRepoName, string dstKey)
        => _current.NotifyFolderMoved(srcRepoName, srcKey, dstRepoName, dstKey);

    public static void NotifyCopyComplete(string repoName, string dstKey)
        => _current.NotifyCopyComplete(repoName, dstKey);

    /// <summary>Move within one repository.</summary>
    public static void NotifyMoveComplete(string repoName, string srcKey, string dstKey)
        => _current.NotifyMoveComplete(repoName, srcKey, repoName, dstKey);

    public static void NotifyMoveComplete(string srcRepoName, string srcKey, string dstRepoName, string dstKey)
        => _current.NotifyMoveComplete(srcRepoName, srcKey, dstRepoName, dstKey);
}
