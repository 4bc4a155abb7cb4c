/*
 * Defines the data for queued uploads and staged deletions, plus a static event that fires when an
 * upload fails. Raise passes the failed entry and its error message to any subscriber.
 * PendingWrite carries per-upload retry and cancellation state.
 */
using System;
using System.Threading;
using Archive.Recovery.Core.Models;

namespace Archive.Recovery.Core.Providers
{
    /// <summary>
    /// Lets a higher layer be notified when a queued upload fails.
    /// </summary>
    public static class SaveFailureNotifier
    {
        /// <param name="entry">The entry that failed.</param>
        /// <param name="errorMessage">Last captured error.</param>
        public delegate void SaveFailedHandler(PendingUploadEntry entry, string errorMessage);

        /// <summary>
        /// Static, so a subscriber stays attached for the life of the process unless it
        /// unsubscribes.
        /// </summary>
        public static event SaveFailedHandler? SaveFailed;

        /// <summary>
        /// Does nothing when no handler is attached, because of the null-conditional invoke.
        /// </summary>
        public static void Raise(PendingUploadEntry entry, string errorMessage) =>
            SaveFailed?.Invoke(entry, errorMessage);
    }

    public sealed class PendingWrite
    {
        public PendingUploadEntry Entry = null!;
        /// <summary>
        /// Read from Entry on each access, so it throws if Entry is still unset.
        /// </summary>
        public string S3Key => Entry.S3Key;
        public long Size;
        public DateTime LastModified;
        public string? ETag;
        public bool KnownNew;
        public LockEntry? ReleaseAfterFlush;
        public int Attempts;
        public string? LastError;
        public bool Failed;
        public DateTime QueuedAt;
        /// <summary>
        /// Internal, so only this assembly can set or cancel it.
        /// </summary>
        internal CancellationTokenSource? Cancel;
        internal bool Discarded;
    }

    /// <summary>
    /// A staged, not-yet-flushed deletion.
    /// </summary>
    public sealed class PendingDelete
    {
        public string Id { get; set; } = null!;
        public string RepoName { get; set; } = null!;
        public string S3Key { get; set; } = null!;
        public bool IsFolder { get; set; }
        public DateTime QueuedAt { get; set; }
    }
}
