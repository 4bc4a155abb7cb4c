/*
 * Holds the fields of one lock record (token, holder, repository, key, timestamps, resource ETag)
 * as plain settable properties, with no logic of its own.
 */
using System;

namespace Archive.Recovery.Core.Providers
{
    internal class PersistedLockEntry
    {
        public string LockToken { get; set; }
        public string Jti { get; set; }
        public string S3Key { get; set; }
        public string UserId { get; set; }
        public string HolderUsername { get; set; }
        public string RepoName { get; set; }
        public string MachineId { get; set; }
        public DateTime AcquiredAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public DateTime OfflineLeaseExpiresAt { get; set; }
        public string ResourceETag { get; set; }
        public bool FileModifiedWhileLocked { get; set; }
    }
}
