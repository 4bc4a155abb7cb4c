/*
 * Maps repository names to providers and gates S3-direct operations behind the lock manager.
 * S3Direct, S3Compatible and Archive credentials get an S3DirectProvider, while SevenZip and Tar
 * credentials get an ArchiveProvider. Provider dictionaries are never mutated after publication:
 * construction and Refresh build new dictionaries and swap them in through volatile fields, so
 * readers work on whichever snapshot they read. Write-behind settings are stored under the refresh
 * lock, applied to existing S3Direct providers, and reapplied to S3Direct providers added later by
 * Refresh. ExecuteWithLockAsync either validates a submitted lock token or auto-acquires a lock,
 * and answers 423 on conflict.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Http;
using Archive.Recovery.Core.Platform;
using Archive.Recovery.Core.Utilities;

namespace Archive.Recovery.Core.Providers
{
    public class RepositoryRouter
    {
        /// <summary>
        /// The current credential list, scanned linearly by TryGetCredential. Refresh replaces it
        /// only when at least one new repository appears.
        /// </summary>
        private volatile IReadOnlyList<Credential> _credentials;
        private readonly LockManager _lockManager;
        /// <summary>
        /// Serialises Refresh and EnableWriteBehind, so a provider created during a refresh reads a
        /// complete set of write-behind settings.
        /// </summary>
        private readonly object _refreshLock = new object();
        private volatile Dictionary<string, S3DirectProvider> _directProviders;
        private volatile Dictionary<string, ArchiveProvider> _archiveProviders;

        // Write-behind (recovery mode). Enabled before a scan connects;
        // any S3DirectProvider created later (credential refresh) inherits it.
        private PendingUploadStore _writeBehindStore;
        private Action<string> _writeBehindLog;
        private int _writeBehindParallelism;

        public void EnableWriteBehind(PendingUploadStore store, Action<string> log = null, int parallelism = 4)
        {
            lock (_refreshLock)
            {
                _writeBehindStore = store;
                _writeBehindLog = log;
                _writeBehindParallelism = parallelism;
                // Only S3Direct repositories are enabled, even though S3Compatible and Archive
                // repositories also hold an S3DirectProvider. Providers kept only from an earlier
                // credential list are not in _credentials and are not reached here.
                foreach (var cred in _credentials)
                {
                    S3DirectProvider provider;
                    if (cred.repo_type == Credential.RepositoryType.S3Direct
                        && _directProviders.TryGetValue(cred.repo_name, out provider))
                    {
                        provider.EnableWriteBehind(store, _lockManager, log, parallelism);
                    }
                }
            }
        }

        /// <summary>
        /// True once EnableWriteBehind has been called with a non-null store.
        /// </summary>
        public bool WriteBehindEnabled { get { return _writeBehindStore != null; } }

        /// <summary>Flush all pending write-behind uploads (call before final stats/verify).</summary>
        public async Task<bool> FlushWriteBehindAsync(TimeSpan timeout, System.Threading.CancellationToken ct = default(System.Threading.CancellationToken))
        {
            // Providers are flushed one after another, and each call gets the full timeout. A
            // failure does not stop the loop: every provider is still flushed, and the result is
            // false if any flush returned false.
            bool all = true;
            foreach (var dp in _directProviders.Values)
            {
                if (dp.WriteBehind != null && !await dp.WriteBehind.FlushAsync(null, timeout, ct))
                {
                    all = false;
                }
            }
            return all;
        }

        public int PendingWriteBehindCount
        {
            get
            {
                int n = 0;
                foreach (var dp in _directProviders.Values)
                {
                    // Counts queued writes and queued deletes together. Providers without
                    // write-behind contribute nothing.
                    if (dp.WriteBehind != null) n += dp.WriteBehind.PendingWrites + dp.WriteBehind.PendingDeletes;
                }
                return n;
            }
        }

        public RepositoryRouter(IReadOnlyList<Credential> credentials, LockManager lockManager)
        {
            _credentials = credentials;
            _lockManager = lockManager;

            // Build snapshot dictionaries eagerly at construction so the immutable _credentials
            // reference always matches the immutable providers inside them.
            var directMap = new Dictionary<string, S3DirectProvider>(StringComparer.OrdinalIgnoreCase);
            var archiveMap = new Dictionary<string, ArchiveProvider>(StringComparer.OrdinalIgnoreCase);
            // When repo names repeat, the last credential wins. Types other than these five get no
            // provider.
            foreach (var cred in credentials)
            {
                switch (cred.repo_type)
                {
                    case Credential.RepositoryType.S3Direct:
                    case Credential.RepositoryType.S3Compatible:
                    case Credential.RepositoryType.Archive:
                        // All three S3-style types share the provider class, but
                        // ExecuteWithLockAsync applies locking only to S3Direct.
                        directMap[cred.repo_name] = new S3DirectProvider(cred);
                        break;
                    case Credential.RepositoryType.SevenZip:
                    case Credential.RepositoryType.Tar:
                        archiveMap[cred.repo_name] = new ArchiveProvider(cred);
                        break;
                }
            }
            _directProviders = directMap;
            _archiveProviders = archiveMap;
        }

        /// <summary>
        /// Replaces the credential list and syncs providers for any NEW repos.
        /// Existing providers are carried forward as immutable copies of the old dictionaries —
        /// no clearing, so concurrent requests always see a consistent snapshot.
        /// </summary>
        public void Refresh(IReadOnlyList<Credential> newCredentials)
        {
            lock (_refreshLock)
            {
                // The comparer is passed again so the copies stay case-insensitive like the
                // originals.
                var directMap = new Dictionary<string, S3DirectProvider>(_directProviders, StringComparer.OrdinalIgnoreCase);
                var archiveMap = new Dictionary<string, ArchiveProvider>(_archiveProviders, StringComparer.OrdinalIgnoreCase);
                bool changed = false;

                foreach (var cred in newCredentials)
                {
                    switch (cred.repo_type)
                    {
                        case Credential.RepositoryType.S3Direct:
                        case Credential.RepositoryType.S3Compatible:
                        case Credential.RepositoryType.Archive:
                            // An existing name keeps its old provider, so changed settings for a
                            // known repository do not reach its provider, even if the repository
                            // type changed.
                            if (!directMap.ContainsKey(cred.repo_name))
                            {
                                var newProvider = new S3DirectProvider(cred);
                                // Carry the write-behind extractor onto
                                // repos hot-added mid-scan.
                                if (_writeBehindStore != null && cred.repo_type == Credential.RepositoryType.S3Direct)
                                {
                                    newProvider.EnableWriteBehind(_writeBehindStore, _lockManager, _writeBehindLog, _writeBehindParallelism);
                                }
                                directMap[cred.repo_name] = newProvider;
                                changed = true;
                            }
                            break;

                        case Credential.RepositoryType.SevenZip:
                        case Credential.RepositoryType.Tar:
                            if (!archiveMap.ContainsKey(cred.repo_name))
                            {
                                archiveMap[cred.repo_name] = new ArchiveProvider(cred);
                                changed = true;
                            }
                            break;
                    }
                }

                // When no repository is new, nothing is published, including newCredentials, so
                // TryGetCredential and AllCredentials keep returning the previous list.
                if (!changed) return;

                _directProviders = directMap;
                _archiveProviders = archiveMap;
                _credentials = newCredentials;   // publish credentials last — callers only see fully-initialised providers
            }
        }

        /// <summary>
        /// Returns the first case-insensitive match. With duplicate names this can be a different
        /// credential from the one the constructor used for the provider, where the last one wins.
        /// </summary>
        public bool TryGetCredential(string repoName, out Credential cred)
        {
            foreach (var c in _credentials)
            {
                if (string.Equals(c.repo_name, repoName, StringComparison.OrdinalIgnoreCase))
                {
                    cred = c;
                    return true;
                }
            }
            cred = null;
            return false;
        }

        /// <summary>
        /// Each capability maps to permission flags. Move needs both overwrite and delete:
        /// allow_overwrite true with allow_delete false yields false.
        /// </summary>
        public bool SupportsCapability(Credential cred, RepositoryCapability capability)
        {
            switch (capability)
            {
                case RepositoryCapability.Read:   return cred.allow_download;
                case RepositoryCapability.Write:  return cred.allow_add;
                case RepositoryCapability.Delete: return cred.allow_delete;
                case RepositoryCapability.Move:   return cred.allow_overwrite && cred.allow_delete;
                case RepositoryCapability.CreateCollection: return cred.allow_add;
                case RepositoryCapability.Copy:   return cred.allow_add;
                default: return false;
            }
        }

        /// <summary>
        /// Returns null for unknown names, and also for SevenZip and Tar repositories, which live
        /// in the other dictionary.
        /// </summary>
        public S3DirectProvider GetDirectProvider(string repoName)
        {
            S3DirectProvider p;
            return _directProviders.TryGetValue(repoName, out p) ? p : null;
        }

        public ArchiveProvider GetArchiveProvider(string repoName)
        {
            ArchiveProvider p;
            return _archiveProviders.TryGetValue(repoName, out p) ? p : null;
        }

        public IReadOnlyList<Credential> AllCredentials { get { return _credentials; } }

        /// <summary>
        /// Runs the S3 operation under the LOCK rules on S3-direct repos; on all
        /// other repos the operation is performed directly.
        /// </summary>
        public async Task ExecuteWithLockAsync(
            Credential cred,
            string s3Key,
            string ifHeader,
            Func<Task> s3Operation,
            IDavResponse response,
            CancellationToken ct = default(CancellationToken))
        {
            // Non-S3Direct repositories, including S3Compatible and Archive, run the operation
            // with no lock check.
            if (cred.repo_type != Credential.RepositoryType.S3Direct)
            {
                await s3Operation();
                return;
            }

            if (!string.IsNullOrEmpty(ifHeader))
            {
                // Client submitted a token explicitly — require it to match.
                LockEntry heldEntry;
                // On mismatch the operation is skipped entirely and a 423 is written. GetHeldLock
                // is read only to build the diagnostic message.
                if (!_lockManager.ValidateLockToken(cred.repo, s3Key, ifHeader, out heldEntry))
                {
                    LockEntry heldForDiag = _lockManager.GetHeldLock(cred.repo, s3Key);
                    MessageHelper.WriteMessage($"[Lock] ValidateLockToken FAILED for '{s3Key}'. HeldToken={heldForDiag?.LockToken ?? "(none)"} IfHeader={ifHeader}");
                    WriteLockConflictResponse(response, heldEntry);
                    return;
                }
                await s3Operation();
            }
            else
            {
                // No token submitted — auto-acquire. The returned IDisposable
                // releases the lock after the operation completes.
                try
                {
                    // Only a LockConflictException from acquisition or the operation becomes a
                    // 423; other exceptions propagate to the caller. Disposing the acquired handle
                    // releases the lock even when the operation throws.
                    using (await _lockManager.TryAcquireAutoLockAsync(cred, s3Key, 3, ct))
                    {
                        await s3Operation();
                    }
                }
                catch (LockConflictException ex)
                {
                    WriteLockConflictResponse(response, ex.LockEntry);
                }
            }
        }

        /// <summary>
        /// Writes a WebDAV 423 Locked reply with a lock-token-submitted error body. ContentLength64
        /// is set from the encoded byte count before the body is written.
        /// </summary>
        public static void WriteLockConflictResponse(IDavResponse response, LockEntry entry)
        {
            response.StatusCode = 423;
            response.StatusDescription = "Locked";
            response.ContentType = "application/xml; charset=utf-8";
            string xml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><D:error xmlns:D=\"DAV:\"><D:lock-token-submitted/></D:error>";
            var bytes = Encoding.UTF8.GetBytes(xml);
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
