namespace Archive.Recovery.WebDav
{
    /// <summary>
    /// Shell change notifications keyed by repository name and S3 key. Move methods carry both the
    /// source and destination, which may be in different repositories.
    /// </summary>
    public interface IShellNotifier
    {
        void NotifyFileLockChanged(string repoName, string s3Key);
        void NotifyFileDeleted(string repoName, string s3Key);
        void NotifyFolderDeleted(string repoName, string s3Key);
        void NotifyFileCreated(string repoName, string s3Key);
        void NotifyFolderCreated(string repoName, string s3Key);
        void NotifyFileMoved(string srcRepoName, string srcKey, string dstRepoName, string dstKey);
        void NotifyFolderMoved(string srcRepoName, string srcKey, string dstRepoName, string dstKey);
        void NotifyCopyComplete(string repoName, string dstKey);
        void NotifyMoveComplete(string srcRepoName, string srcKey, string dstRepoName, string dstKey);
    }
}
