using System;
using System.Threading;

namespace Archive.Recovery.Core.Models
{
    /// <summary>
    /// A lock on one repository key, held here or observed on the server.
    /// </summary>
    public class LockEntry
    {
        /// <summary>The server's signed lock token.</summary>
        public string? LockToken { get; set; }

        /// <summary>The opaquelocktoken handed to a WebDAV client for this lock.</summary>
        public string? WebDavLockToken { get; set; }

        public string? Jti { get; set; }
        public string? S3Key { get; set; }
        public string? RepoName { get; set; }
        public string? UserId { get; set; }
        public string? HolderUsername { get; set; }
        public string? MachineId { get; set; }
        public DateTime AcquiredAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public DateTime LastRenewedAt { get; set; }
        public DateTime OfflineLeaseExpiresAt { get; set; }
        public string? ResourceETag { get; set; }
        public bool FileModifiedWhileLocked { get; set; }
        public bool IsAutoLock { get; set; }
        public bool IsLocalHolder { get; set; }
        public LockState State { get; set; }
        public Timer? RenewalTimer { get; set; }

        public bool IsExpired => DateTime.UtcNow >= ExpiresAt;

        public bool IsOfflineValid => DateTime.UtcNow < OfflineLeaseExpiresAt;

        /// <summary>
        /// True once less than half of the lease since the last renewal (or the acquisition)
        /// remains.
        /// </summary>
        public bool NeedsRenewal
        {
            get
            {
                var since = LastRenewedAt > AcquiredAt ? LastRenewedAt : AcquiredAt;
                var lease = ExpiresAt - since;
                return ExpiresAt - DateTime.UtcNow < TimeSpan.FromTicks(lease.Ticks / 2);
            }
        }

        /// <summary>True when under five minutes of the lock remain.</summary>
        public bool IsNearExpiry => ExpiresAt - DateTime.UtcNow < TimeSpan.FromMinutes(5);
    }
}
