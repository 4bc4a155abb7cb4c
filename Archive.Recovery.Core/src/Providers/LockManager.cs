/*
 * Coordinates file locks with a remote lock service over HTTP and keeps the locks this process
 * holds in a dictionary keyed by repo and path. Request, renew, reconnect and release each post
 * the api key and a fresh challenge, read a JSON reply with response_code, error and data, write a
 * request/response record to a bounded activity log, and update the LockEntry in place. A timer
 * started in the constructor calls HeartbeatTick every 60 seconds, which hands each non-auto held
 * lock to ProcessHeartbeatForEntry to renew it, expire it or reconnect it. Non-auto held locks are
 * saved as JSON to an ISecureStore after each change and read back at startup by
 * LoadPersistedLocksAsync. Signed tokens are three dot-separated base64url parts whose payload
 * claims fill in entries and can be checked offline against an HMAC key derived from the
 * credential secret.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Archive.Recovery.Core.Api;
using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Platform;
using Archive.Recovery.Core.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Archive.Recovery.Core.Providers
{
    /// <summary>
    /// Local-side lock orchestration for Archive.Recovery.
    /// Mirrors the TorreVik backend lock contract.
    /// Owns active LockEntry instances; WebDAV handlers and MirrorDrive both read
    /// and write through this class rather than handling lock metadata directly.
    /// </summary>
    public class LockManager
    {
        // -------------------------------------------------------
        // Domain-separated key derivation string for signed tokens
        // (must match the backend constant exactly)
        // -------------------------------------------------------
        private const string LockSigningDomain = "dve-lock-signing-v1";

        // -------------------------------------------------------
        // Events — subscribe from WebDAV / MirrorDrive layers
        // -------------------------------------------------------
        public event EventHandler<LockEntry> LockAcquired;
        public event EventHandler<LockEntry> LockReleased;
        public event EventHandler<LockEntry> LockConflict;
        public event EventHandler<LockEntry> LockExpiring;
        public event EventHandler<LockEntry> LockExpired;
        public event EventHandler<LockEntry> LockOffline;
        public event EventHandler<LockEntry> LockReconnected;
        public event EventHandler<string> LockApiError;

        /// <summary>
        /// Fire the LockApiError event from outside (e.g. MirrorDrive's SFX fetch
        /// failure path). Throttles so the UI popup can't spam on a per-file basis
        /// when the remote is fully unreachable.
        /// </summary>
        public void NotifyApiError(string message)
        {
            // A call within 30 seconds of the last notification is dropped. For example, calls at
            // 0 s, 10 s and 31 s raise the event at 0 s and 31 s only. The field starts at
            // DateTime.MinValue, so the first call always gets through.
            if ((DateTime.UtcNow - _lastApiErrorNotification).TotalSeconds < 30) return;
            // The timestamp is updated only when the event actually fires, so dropped calls do not
            // push the window forward.
            _lastApiErrorNotification = DateTime.UtcNow;
            LockApiError?.Invoke(this, message);
        }

        /// <summary>
        /// Both LogActivity and GetActivityLog take this lock, because Queue is not thread-safe and
        /// entries arrive from heartbeat tasks and request paths at once.
        /// </summary>
        private readonly object _activityLogLock = new object();
        private readonly Queue<LockActivityEntry> _activityLog = new Queue<LockActivityEntry>();
        /// <summary>
        /// Upper bound on kept activity entries; older entries are dropped first.
        /// </summary>
        private const int ActivityLogCapacity = 200;
        private DateTime _lastApiErrorNotification = DateTime.MinValue;

        private void LogActivity(string action, string s3Key, string result, string detail = null,
                                 string requestUrl = null, string requestBody = null, string responseBody = null)
        {
            // A null s3Key or detail is stored as an empty string so that readers of the log need
            // no null checks. The timestamp is local time, unlike the UTC times used for lock
            // expiry.
            var entry = new LockActivityEntry
            {
                Timestamp = DateTime.Now,
                Action = action,
                S3Key = s3Key ?? string.Empty,
                Result = result,
                Detail = detail ?? string.Empty,
                RequestUrl = requestUrl,
                RequestBody = requestBody,
                ResponseBody = responseBody
            };

            lock (_activityLogLock)
            {
                _activityLog.Enqueue(entry);
                // Trims from the oldest end after each enqueue. For example, adding the 201st
                // entry removes the first one, so the log holds at most 200 entries.
                while (_activityLog.Count > ActivityLogCapacity)
                    _activityLog.Dequeue();
            }
        }

        private static string FormatFormBody(KeyValuePair<string, string>[] pairs)
        {
            // Builds one "key = value" line per form field for the activity log.
            var sb = new StringBuilder();
            foreach (var p in pairs)
            {
                sb.Append(p.Key);
                sb.Append(" = ");
                // The api_key value is replaced with *** so the logged request body never shows
                // the key. Every other field, including the challenge and the signed token, is
                // logged as sent.
                sb.AppendLine(p.Key == "api_key" ? "***" : p.Value);
            }
            // TrimEnd drops the newline that AppendLine leaves after the last pair.
            return sb.ToString().TrimEnd();
        }

        private static string PrettyJson(string raw)
        {
            // Null or empty input is returned unchanged.
            if (string.IsNullOrEmpty(raw)) return raw;
            try
            {
                // JObject.Parse accepts only a JSON object. A top-level array, HTML or any other
                // non-object text throws and falls through to the raw string below.
                var parsed = JObject.Parse(raw);
                return parsed.ToString(Formatting.Indented);
            }
            catch
            {
                return raw;
            }
        }

        public LockActivityEntry[] GetActivityLog()
        {
            lock (_activityLogLock)
            {
                // The queue holds entries oldest first. Reversing the copied array returns them
                // newest first; the queue itself is not changed.
                var arr = _activityLog.ToArray();
                Array.Reverse(arr);
                return arr;
            }
        }

        /// <summary>
        /// Locks this process holds, keyed by LockKey(repo, path). The comparer is
        /// case-insensitive, so "Docs::A.txt" and "docs::a.txt" are the same slot, and a later
        /// entry for the same file overwrites the earlier one.
        /// </summary>
        private readonly ConcurrentDictionary<string, LockEntry> _heldLocks = new ConcurrentDictionary<string, LockEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Earlier lock tokens of each held lock that a renewal or reconnect replaced,
        /// keyed by (repo, s3Key). WebDAV clients may still present one of these.
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> _supersededTokens = new ConcurrentDictionary<string, ConcurrentDictionary<string, byte>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Must be called before entry.LockToken is overwritten, because it records the token that
        /// is about to be replaced. Renew and reconnect both call it only when the new token
        /// differs.
        /// </summary>
        private void RememberSupersededToken(LockEntry entry)
        {
            // Entries without a token have nothing worth remembering, so they are ignored.
            if (entry == null || string.IsNullOrEmpty(entry.LockToken)) return;
            // The inner dictionary is used as a set of tokens. Tokens are compared ordinally and
            // exactly, while the outer repo/path key is case-insensitive like _heldLocks.
            var tokens = _supersededTokens.GetOrAdd(LockKey(entry.RepoName, entry.S3Key),
                _ => new ConcurrentDictionary<string, byte>(StringComparer.Ordinal));
            // The byte value is unused. Adding a token that is already present just overwrites it,
            // so duplicates are harmless.
            tokens[entry.LockToken] = 0;
        }

        /// <summary>
        /// Cache of remote locks observed (acquired or status-checked) since this process session started,
        /// keyed by (repo, s3Key).
        /// Entries auto-expire when expires_at is past. In-process only — does not survive restart.
        /// UI treats unlocked-but-open files as Queued
        /// which correctly reads as "changes saved, awaiting upload".
        /// </summary>
        private readonly ConcurrentDictionary<string, LockEntry> _knownRemoteLocks = new ConcurrentDictionary<string, LockEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// TTL-bounded cache of getFileLockStatus results keyed by (repo, s3Key).
        /// Prevents hammering the status endpoint on every file explorer stat call.
        /// </summary>
        private readonly ConcurrentDictionary<string, KeyValuePair<LockEntry, DateTime>> _statusCache = new ConcurrentDictionary<string, KeyValuePair<LockEntry, DateTime>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Cache TTL for getFileLockStatus. Default 60s.</summary>
        public static TimeSpan StatusCacheTtl = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Endpoint base with trailing slashes removed. Each endpoint path is appended with a
        /// leading "/".
        /// </summary>
        private readonly string _apiBase;
        private readonly string _apiKey;
        private readonly string _username;
        /// <summary>
        /// Used only to compute the per-request challenge. Offline token checks derive their key
        /// from the credential's secret instead.
        /// </summary>
        private readonly string _apiSecret;
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Held so the heartbeat timer stays referenced for as long as this manager exists.
        /// </summary>
        private readonly Timer _heartbeatTimer;
        private readonly ISecureStore _secureStore;

        // -------------------------------------------------------
        // Static shared HttpClient — created once per process, reused across every
        // LockManager. Disables OS proxy auto-detection (avoids per-request ~500ms
        // WPAD/wininet lookup) and uses a single connection pool for HTTP keepalive.
        // Custom-handler instances (test injection) still get a private HttpClient.
        // -------------------------------------------------------
        private static readonly HttpClient _sharedHttpClient = CreateSharedHttpClient();
        private static HttpClient CreateSharedHttpClient()
        {
            // UseProxy = false sends requests directly, with no system proxy lookup.
            var handler = new HttpClientHandler { UseProxy = false };
            return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        }

        // -------------------------------------------------------
        // Construction
        // -------------------------------------------------------

        public LockManager(
            string apiBase,
            string apiKey = null,
            string username = null,
            string apiSecret = null,
            ISecureStore secureStore = null,
            HttpMessageHandler httpHandler = null)
        {
            _apiBase = apiBase.TrimEnd('/');
            // Null credentials become empty strings, so the form fields and challenge are always
            // built from non-null values.
            _apiKey = apiKey ?? string.Empty;
            _username = username ?? string.Empty;
            _apiSecret = apiSecret ?? string.Empty;
            // When no store is injected, an InMemorySecureStore is used.
            _secureStore = secureStore ?? new InMemorySecureStore();
            // Use the process-shared client when no custom handler is supplied (production path).
            // Tests that inject a handler get a private client because shared client can't accept it.
            _httpClient = httpHandler != null
                ? new HttpClient(httpHandler) { Timeout = TimeSpan.FromSeconds(30) }
                : _sharedHttpClient;

            // Heartbeat fires every 60 s: renew, detect expiry, or reconnect
            _heartbeatTimer = new Timer(HeartbeatTick, null,
                TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
        }

        private string ComputeChallenge()
        {
            // A new challenge is computed for every request rather than cached, so each form post
            // carries a freshly computed value.
            return TorreVikApiClient.ComputeChallenge(_username, _apiSecret);
        }

        // ------------------------------------------------------------------
        // Lock key for dictionaries
        // ------------------------------------------------------------------
        private static string LockKey(string repoName, string s3Key)
        {
            // Null parts become empty strings and "::" separates them. For example,
            // LockKey("docs", "a/b.txt") is "docs::a/b.txt" and LockKey(null, "x") is "::x". Every
            // dictionary in this class is keyed this way.
            return (repoName ?? string.Empty) + "::" + (s3Key ?? string.Empty);
        }

        public static string GetLocalMachineId()
        {
            // The machine name serves as the machine id. Later comparisons against stored ids are
            // case-insensitive.
            return Environment.MachineName;
        }

        // ------------------------------------------------------------------
        // RequestLockAsync
        // ------------------------------------------------------------------
        public async Task<LockEntry> RequestLockAsync(
            Credential cred,
            string s3Key,
            int ttlSeconds = 1800,
            CancellationToken ct = default)
        {
            // Returns a parsed entry for a newly granted lock but does not put it in _heldLocks.
            // Callers register it, either through RegisterLock or directly as
            // TryAcquireAutoLockAsync does.
            var url = _apiBase + "/requestFileLock";
            // The offline lease asked for is fixed at 604800 seconds, which is 7 days.
            // is_auto_lock is derived from the TTL: the 120-second auto-lock qualifies, while the
            // 1800-second default does not.
            var formPairs = new[]
            {
                new KeyValuePair<string, string>("api_key",    _apiKey),
                new KeyValuePair<string, string>("challenge",  ComputeChallenge()),
                new KeyValuePair<string, string>("repo",       cred.repo),
                new KeyValuePair<string, string>("path",       s3Key),
                new KeyValuePair<string, string>("ttl_seconds", ttlSeconds.ToString()),
                new KeyValuePair<string, string>("offline_lease_seconds", "604800"),
                new KeyValuePair<string, string>("is_auto_lock", ttlSeconds <= 120 ? "true" : "false"),
                new KeyValuePair<string, string>("machine_id", GetLocalMachineId())
            };
            var content = new FormUrlEncodedContent(formPairs);
            var reqUrl  = "POST " + url;
            var reqBody = FormatFormBody(formPairs);

            string respJson = null;
            JObject root;
            // Any failure to send, read or parse the reply ends up in the catch below, including a
            // non-JSON error page.
            try
            {
                var response = await _httpClient.PostAsync(url, content, ct);
                respJson = await response.Content.ReadAsStringAsync();
                root = JObject.Parse(respJson);
            }
            catch (Exception httpEx)
            {
                LogActivity("Acquire Failed", s3Key, "Failed", "Network: " + httpEx.Message, reqUrl, reqBody, null);
                // The original exception is kept as InnerException. TryAcquireAutoLockAsync relies
                // on that to tell an unreachable service from a refusal, which is thrown below
                // with no inner exception.
                throw new InvalidOperationException("requestFileLock call failed: " + httpEx.Message, httpEx);
            }

            var prettyResp = PrettyJson(respJson);

            // Only the JSON decides success; the HTTP status code is not checked. A missing
            // response_code counts as failure.
            var success = root["response_code"]?.ToObject<bool>() ?? false;
            if (!success)
            {
                var errorStr = root["error"]?.ToString();
                // The error "locked" means another session holds the file. Its holder details are
                // cached through RememberRemoteLock, so GetKnownLockStatus reports the conflict
                // without another call.
                if (errorStr == "locked")
                {
                    var conflictEntry = ParseConflictEntry(cred, s3Key, root["data"]);
                    LogActivity("Conflict", s3Key, "Conflict", "Held by " + (conflictEntry.HolderUsername ?? "another user"), reqUrl, reqBody, prettyResp);
                    RememberRemoteLock(conflictEntry);
                    throw new LockConflictException(conflictEntry);
                }

                // Any other refusal is logged with the server's error text and thrown as a plain
                // InvalidOperationException.
                LogActivity("Acquire Failed", s3Key, "Failed", errorStr, reqUrl, reqBody, prettyResp);
                throw new InvalidOperationException("requestFileLock error: " + errorStr);
            }

            var data = root["data"];
            // The expiry, offline lease and token claims are filled in from the data block. See
            // ParseLockEntryFromResponse for the defaults used when fields are missing.
            var entry = ParseLockEntryFromResponse(cred, s3Key, data);
            // The machine id is stamped locally, because the server response does not set it on
            // the entry.
            entry.MachineId = GetLocalMachineId();
            // The log label follows the same 120-second rule as the is_auto_lock field sent above.
            LogActivity(ttlSeconds <= 120 ? "Auto-Lock" : "Acquired", s3Key, "OK", null, reqUrl, reqBody, prettyResp);
            return entry;
        }

        // ------------------------------------------------------------------
        // RenewLockAsync
        // ------------------------------------------------------------------
        public async Task RenewLockAsync(LockEntry entry, CancellationToken ct = default)
        {
            // Renews the lock identified by entry.LockToken and updates the entry in place. It
            // does not persist; the heartbeat and NotifyFileModified persist after a successful
            // renewal.
            var url = _apiBase + "/renewFileLock";
            var formPairs = new List<KeyValuePair<string, string>>();
            formPairs.Add(new KeyValuePair<string, string>("api_key", _apiKey));
            formPairs.Add(new KeyValuePair<string, string>("challenge", ComputeChallenge()));
            formPairs.Add(new KeyValuePair<string, string>("signed_token", entry.LockToken));
            // The resource etag is sent only when known. NotifyFileModified sets it after a WebDAV
            // PUT.
            if (!string.IsNullOrEmpty(entry.ResourceETag))
            {
                formPairs.Add(new KeyValuePair<string, string>("resource_etag", entry.ResourceETag));
            }
            var fp = formPairs.ToArray();
            var content = new FormUrlEncodedContent(fp);
            var reqUrl = "POST " + url;
            var reqBody = FormatFormBody(fp);

            string respJson = null;
            JObject root;
            try
            {
                var response = await _httpClient.PostAsync(url, content, ct);
                respJson = await response.Content.ReadAsStringAsync();
                root = JObject.Parse(respJson);
            }
            catch (Exception httpEx)
            {
                LogActivity("Renewal Failed", entry.S3Key, "Failed", "Network: " + httpEx.Message, reqUrl, reqBody, null);
                throw new InvalidOperationException("renewFileLock call failed: " + httpEx.Message, httpEx);
            }

            var prettyResp = PrettyJson(respJson);

            // As with requests, a missing or false response_code is a refusal. It is thrown
            // without an inner exception and with the server's error text.
            if (!(root["response_code"]?.ToObject<bool>() ?? false))
            {
                var err = root["error"]?.ToString();
                LogActivity("Renewal Failed", entry.S3Key, "Failed", err, reqUrl, reqBody, prettyResp);
                throw new InvalidOperationException("renewFileLock error: " + err);
            }

            // Data shape on success: { data: { lock_token, expires_at, new_etag } }.
            // The token identifies the lock for future renew/release calls and is kept
            // locally for WebDAV validation.
            var data = root["data"];
            // A rotated token replaces the stored one. The old token is remembered first so that
            // ValidateLockToken still accepts WebDAV clients that present it. The new token's
            // claims then refresh jti, the times and the offline lease.
            var newToken = data?["lock_token"]?.ToString();
            if (!string.IsNullOrEmpty(newToken))
            {
                if (!string.Equals(entry.LockToken, newToken, StringComparison.Ordinal))
                    RememberSupersededToken(entry);
                entry.LockToken = newToken;
                ParseSignedTokenClaims(newToken, entry);
            }
            else
            {
                // Older / alternate response shapes may only carry expires_at. Keep going.
                var expiresAt = data?["expires_at"];
                // Fallback when no token is returned: only expires_at is applied, converted to
                // UTC. A missing or unparsable value leaves the old expiry unchanged.
                if (expiresAt != null && DateTime.TryParse(expiresAt.ToString(), out var exp))
                    entry.ExpiresAt = exp.ToUniversalTime();
            }

            // Set on every successful reply, even when neither a token nor an expiry was returned.
            entry.LastRenewedAt = DateTime.UtcNow;
            LogActivity("Renewed", entry.S3Key, "OK", null, reqUrl, reqBody, prettyResp);
        }

        // ------------------------------------------------------------------
        // ReleaseLockAsync
        // ------------------------------------------------------------------
        public async Task ReleaseLockAsync(LockEntry entry, CancellationToken ct = default)
        {
            // These stay null when the entry has no token, so the log record then shows no
            // request.
            string reqUrl = null;
            string reqBody = null;
            string respBody = null;

            // The server is called only when a token exists. An entry without one is cleaned up
            // locally only.
            if (!string.IsNullOrEmpty(entry.LockToken))
            {
                var url = _apiBase + "/releaseFileLock";
                var fp = new[]
                {
                    new KeyValuePair<string, string>("api_key",      _apiKey),
                    new KeyValuePair<string, string>("challenge",    ComputeChallenge()),
                    new KeyValuePair<string, string>("signed_token", entry.LockToken)
                };
                var content = new FormUrlEncodedContent(fp);
                reqUrl  = "POST " + url;
                reqBody = FormatFormBody(fp);
                try
                {
                    var response = await _httpClient.PostAsync(url, content, ct);
                    // The reply is kept only for the log. Its response_code is not checked, so a
                    // refusal from the server is treated locally the same as a success.
                    respBody = PrettyJson(await response.Content.ReadAsStringAsync());
                }
                catch { /* best-effort; lock will expire via OLE anyway */ }
            }

            // Local cleanup always runs, even when the network call failed. Afterwards the entry
            // is Released, its timer is gone and it is no longer held.
            entry.State = LockState.Released;
            entry.RenewalTimer?.Dispose();
            entry.RenewalTimer = null;
            _heldLocks.TryRemove(LockKey(entry.RepoName, entry.S3Key), out _);
            // Remembered older tokens go with the lock, so none of them validate after release.
            _supersededTokens.TryRemove(LockKey(entry.RepoName, entry.S3Key), out _);
            // Persisting after the removal drops the lock from the secure store, so a restart does
            // not restore it.
            PersistLocks();
            LogActivity("Released", entry.S3Key, "OK", null, reqUrl, reqBody, respBody);
            // The event is raised last, after the state has been updated and saved.
            LockReleased?.Invoke(this, entry);
        }

        /// <summary>Cache a lock observed remotely.</summary>
        private void RememberRemoteLock(LockEntry entry)
        {
            // Entries without a path are ignored. A later observation of the same file replaces
            // the earlier one.
            if (entry == null || string.IsNullOrEmpty(entry.S3Key)) return;
            _knownRemoteLocks[LockKey(entry.RepoName ?? string.Empty, entry.S3Key)] = entry;
        }

        // ------------------------------------------------------------------
        // GetLockStatusAsync
        // ------------------------------------------------------------------

        /// <summary>
        /// Synchronous read of the local lock cache (held + remote-known). Returns null
        /// if no remote lock has been observed in this session. Does NOT call the API,
        /// queue a background refresh, or block. The Explorer state overlay uses this
        /// instead of GetLockStatusAsync — it would otherwise hammer the API on every
        /// shell-extension invocation and stall the file explorer for 200+ ms per file.
        /// </summary>
        public LockEntry GetKnownLockStatus(Credential cred, string s3Key)
        {
            // A lock this process holds takes priority over any remotely observed lock for the
            // same file.
            if (_heldLocks.TryGetValue(LockKey(cred.repo, s3Key), out var held)) return held;
            if (_knownRemoteLocks.TryGetValue(LockKey(cred.repo, s3Key), out var known))
            {
                // Expired cache entries are removed lazily here, at the moment they are read. The
                // status TTL cache is not consulted on this path.
                if (!known.IsExpired) return known;
                _knownRemoteLocks.TryRemove(LockKey(cred.repo, s3Key), out _);
            }
            return null;
        }

        /// <summary>
        /// Answers in three tiers: a held lock first, then a cached status younger than
        /// StatusCacheTtl, then a live request.
        /// </summary>
        public async Task<LockEntry> GetLockStatusAsync(Credential cred, string s3Key, CancellationToken ct = default)
        {
            // Locally held?
            if (_heldLocks.TryGetValue(LockKey(cred.repo, s3Key), out var held)) return held;

            // TTL-bounded cache check
            var cacheKey = LockKey(cred.repo, s3Key);
            // With the default 60-second TTL, a status fetched at 0 s is reused at 59 s and
            // fetched again at 60 s.
            if (_statusCache.TryGetValue(cacheKey, out var cached) &&
                (DateTime.UtcNow - cached.Value) < StatusCacheTtl)
                return cached.Key;

            // Hit the wire
            var fresh = await GetLockStatusLiveAsync(cred, s3Key, ct);

            // Null results are cached as well. Both "not locked" and a failed request produce
            // null, so either answer is reused for the whole TTL.
            _statusCache[cacheKey] = new KeyValuePair<LockEntry, DateTime>(fresh, DateTime.UtcNow);
            // Track remote locks observed in this session — purely local memory, no flag carriers.
            if (fresh != null && !fresh.IsAutoLock) RememberRemoteLock(fresh);
            return fresh;
        }

        /// <summary>
        /// Bypasses the TTL cache — always hits the wire.
        /// </summary>
        private async Task<LockEntry> GetLockStatusLiveAsync(Credential cred, string s3Key, CancellationToken ct = default)
        {
            try
            {
                // A GET request with every query value escaped, unlike the form posts used by the
                // other endpoints.
                var url = _apiBase + "/getFileLockStatus"
                    + "?api_key=" + Uri.EscapeDataString(_apiKey)
                    + "&challenge=" + Uri.EscapeDataString(ComputeChallenge())
                    + "&repo=" + Uri.EscapeDataString(cred.repo)
                    + "&path=" + Uri.EscapeDataString(s3Key);

                var response = await _httpClient.GetAsync(url, ct);
                // Neither the HTTP status nor response_code is checked. Only data.locked decides,
                // and a missing value means unlocked.
                var root = JObject.Parse(await response.Content.ReadAsStringAsync());
                var data = root["data"];
                var isLocked = data?["locked"]?.ToObject<bool>() ?? false;
                if (data == null || !isLocked) return null;

                var jti = data["jti"];
                var holder = data["holder"];
                var isAuto = data["is_auto_lock"];
                // The entry describes whoever holds the lock and carries no token, so it cannot be
                // renewed or released through this class.
                var entry = new LockEntry
                {
                    S3Key = s3Key,
                    RepoName = cred.repo,
                    Jti = jti?.ToString(),
                    HolderUsername = holder?.ToString(),
                    IsAutoLock = isAuto?.ToObject<bool>() ?? false,
                    State = LockState.Locked
                };
                var expiresAt = data["expires_at"];
                if (expiresAt != null && DateTime.TryParse(expiresAt.ToString(), out var ea))
                    entry.ExpiresAt = ea.ToUniversalTime();
                var issuedAt = data["issued_at"];
                if (issuedAt != null && DateTime.TryParse(issuedAt.ToString(), out var ia))
                    entry.AcquiredAt = ia.ToUniversalTime();
                return entry;
            }
            catch (Exception ex)
            {
                // Fail open — caller treats null as not-locked / unknown
                MessageHelper.WriteMessage(
                    $"[LockManager] getFileLockStatus failed for {s3Key}: {ex.Message}", false, false);
                // Fail-open: any exception, including malformed JSON, returns null, and callers
                // treat that the same as "not locked".
                return null;
            }
        }

        // ------------------------------------------------------------------
        // ReconnectAsync
        // ------------------------------------------------------------------
        public async Task<LockEntry> ReconnectAsync(LockEntry offlineEntry, bool fileModified, CancellationToken ct = default)
        {
            // Reconnects an Offline entry, sending its current token and whether the file changed
            // while offline. On success the entry is updated in place and returned.
            var url = _apiBase + "/reconnectFileLock";
            var reconnectForm = new List<KeyValuePair<string, string>>();
            reconnectForm.Add(new KeyValuePair<string, string>("api_key", _apiKey));
            reconnectForm.Add(new KeyValuePair<string, string>("challenge", ComputeChallenge()));
            reconnectForm.Add(new KeyValuePair<string, string>("signed_token", offlineEntry.LockToken));
            // FileModifiedWhileLocked is passed in by both callers. The server receives it as a
            // "true"/"false" string.
            reconnectForm.Add(new KeyValuePair<string, string>("modified", fileModified ? "true" : "false"));
            if (!string.IsNullOrEmpty(offlineEntry.ResourceETag))
            {
                reconnectForm.Add(new KeyValuePair<string, string>("resource_etag", offlineEntry.ResourceETag));
            }
            var fp = reconnectForm.ToArray();
            var content = new FormUrlEncodedContent(fp);
            var reqUrl = "POST " + url;
            var reqBody = FormatFormBody(fp);

            string respJson = null;
            JObject root;
            try
            {
                var response = await _httpClient.PostAsync(url, content, ct);
                respJson = await response.Content.ReadAsStringAsync();
                root = JObject.Parse(respJson);
            }
            catch (Exception httpEx)
            {
                LogActivity("Reconnect Failed", offlineEntry.S3Key, "Failed", "Network: " + httpEx.Message, reqUrl, reqBody, null);
                // Network and parse failures keep the original exception as the inner exception.
                // The heartbeat treats these as "still offline" and tries again on the next tick.
                throw new InvalidOperationException("reconnectFileLock call failed: " + httpEx.Message, httpEx);
            }

            var prettyResp = PrettyJson(respJson);

            // Every unsuccessful reply, whatever its error, is raised as a LockConflictException
            // carrying data.conflict_type, or "unknown" when that is missing. Both callers treat
            // it as a final refusal.
            var success = root["response_code"]?.ToObject<bool>() ?? false;
            if (!success)
            {
                var conflict = root["data"]?["conflict_type"];
                var conflictType = conflict?.ToString() ?? "unknown";
                LogActivity("Reconnect Conflict", offlineEntry.S3Key, "Conflict", conflictType, reqUrl, reqBody, prettyResp);
                throw new LockConflictException(offlineEntry, conflictType);
            }

            var data = root["data"];
            var newToken = data?["lock_token"]?.ToString();
            // Token rotation works as in RenewLockAsync: the old token is remembered, then the new
            // claims are applied. If no token comes back, the old one is kept.
            if (!string.IsNullOrEmpty(newToken))
            {
                if (!string.Equals(offlineEntry.LockToken, newToken, StringComparison.Ordinal))
                    RememberSupersededToken(offlineEntry);
                offlineEntry.LockToken = newToken;
                ParseSignedTokenClaims(newToken, offlineEntry);
            }

            // The entry is back online, so the modified flag is cleared. This method does not add
            // the entry to _heldLocks; at startup LoadPersistedLocksAsync does that afterwards.
            offlineEntry.State = LockState.Locked;
            offlineEntry.FileModifiedWhileLocked = false;
            PersistLocks();
            LogActivity("Reconnected", offlineEntry.S3Key, "OK", null, reqUrl, reqBody, prettyResp);
            LockReconnected?.Invoke(this, offlineEntry);
            return offlineEntry;
        }

        // ------------------------------------------------------------------
        // ValidateSignedTokenOffline — Offline verification
        // ------------------------------------------------------------------
        /// <summary>
        /// Validates an HMAC-signed lock token using the local credential key.
        /// Returns true if the signature and OLE both pass, indicating the token
        /// can be trusted during a server outage.
        /// </summary>
        public bool ValidateSignedTokenOffline(string tokenString, Credential cred,
            out LockEntry entry)
        {
            entry = null;
            // An empty token or a missing credential fails at once, leaving entry null.
            if (string.IsNullOrEmpty(tokenString) || cred == null) return false;

            var parts = tokenString.Split('.');
            // A token must have exactly three dot-separated parts: header, payload and signature.
            if (parts.Length != 3) return false;

            // Re-derive signing key for this credential
            var signingKey = DeriveSigningKey(cred.getSecret);
            // The MAC covers the header and payload exactly as received, including the joining
            // dot.
            var signingInput = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);

            byte[] expectedMac;
            using (var hmac = new HMACSHA256(signingKey))
            {
                expectedMac = hmac.ComputeHash(signingInput);
            }

            byte[] actualMac;
            // A signature that is not valid base64url rejects the token instead of throwing.
            try { actualMac = Base64UrlDecode(parts[2]); }
            catch { return false; }

            // The signature is checked before the header or payload is decoded, so claims are only
            // read from tokens whose MAC matches.
            if (!ConstantTimeEquals(expectedMac, actualMac)) return false;

            // Validate header alg claim (must be HS256)
            try
            {
                var headerJson = Encoding.UTF8.GetString(Base64UrlDecode(parts[0]));
                var header = JObject.Parse(headerJson);
                var algClaim = header["alg"]?.ToString();
                var typClaim = header["typ"]?.ToString();
                // A correctly signed token must also declare alg HS256 and typ DVE-LOCK; any other
                // header is rejected.
                if (algClaim != "HS256" || typClaim != "DVE-LOCK") return false;
            }
            catch { return false; }

            // Decode payload for OLE and expiry check
            JObject payload;
            try
            {
                var payloadJson = Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));
                payload = JObject.Parse(payloadJson);
            }
            catch { return false; }

            var ole = payload["ole"];
            // The offline lease comes from the ole claim. A missing claim reads as 0, which is the
            // Unix epoch and always in the past, so such a token is rejected. The exp claim is not
            // checked here, so a token past exp but before ole still passes.
            var oleTime = DateTimeOffset.FromUnixTimeSeconds(ole?.ToObject<long>() ?? 0).UtcDateTime;
            if (DateTime.UtcNow >= oleTime) return false;

            // Build entry stub for use by caller
            var jtiRaw = payload["jti"]?.ToString();
            var userId = payload["sub"]?.ToString();
            var repo = payload["repo"]?.ToString();
            var key = payload["key"]?.ToString();
            var isAuto = payload["alo"];
            var iat = payload["iat"];
            var exp = payload["exp"];
            var etag = payload["etag"];

            // The stub is returned in the Offline state and is not added to _heldLocks; the caller
            // decides what to do with it.
            entry = new LockEntry
            {
                LockToken = tokenString,
                Jti = jtiRaw,
                UserId = userId,
                RepoName = repo,
                S3Key = key,
                IsAutoLock = isAuto?.ToObject<bool>() ?? false,
                ResourceETag = etag?.ToString(),
                State = LockState.Offline,
                OfflineLeaseExpiresAt = oleTime
            };
            var iatVal = iat?.ToObject<long>() ?? 0;
            var expVal = exp?.ToObject<long>() ?? 0;
            // Zero or missing iat and exp claims leave AcquiredAt and ExpiresAt at their defaults.
            if (iatVal > 0) entry.AcquiredAt = DateTimeOffset.FromUnixTimeSeconds(iatVal).UtcDateTime;
            if (expVal > 0) entry.ExpiresAt = DateTimeOffset.FromUnixTimeSeconds(expVal).UtcDateTime;

            return true;
        }

        /// <summary>
        /// Extends the offline lease of an Offline entry by the specified period.
        /// </summary>
        public bool ExtendOfflineLease(LockEntry entry, TimeSpan extension)
        {
            // Only Offline entries can be extended; any other state, or null, returns false.
            if (entry == null || entry.State != LockState.Offline) return false;
            // The extension is added to the current lease end, not to now. For example, a lease
            // ending at 10:00 extended by 2 hours ends at 12:00, whatever the time is when this
            // runs.
            entry.OfflineLeaseExpiresAt = entry.OfflineLeaseExpiresAt + extension;
            // PersistLocks writes only held locks, so extending an entry that is not in _heldLocks
            // changes it in memory only.
            PersistLocks();
            return true;
        }

        // ------------------------------------------------------------------
        // Atomic lock-state persistence (via ISecureStore)
        // ------------------------------------------------------------------
        private const string PersistenceValueName = "ActiveLocks";

        /// <summary>
        /// Serializes all held locks to the injected <see cref="ISecureStore"/> so that a service
        /// restart can recover active and offline locks.
        /// </summary>
        public void PersistLocks()
        {
            // Each call rewrites the stored value with a full snapshot of _heldLocks. Enumerating
            // a ConcurrentDictionary does not throw during concurrent changes, but the snapshot
            // may or may not include a change made at the same time.
            try
            {
                var snapshot = new List<PersistedLockEntry>();
                foreach (var kv in _heldLocks)
                {
                    var e = kv.Value;
                    // Lock state is not stored, only the fields below, and all restored entries
                    // come back as Offline.
                    if (e.IsAutoLock) continue; // auto-locks are ephemeral; don't persist
                    snapshot.Add(new PersistedLockEntry
                    {
                        LockToken = e.LockToken,
                        Jti = e.Jti,
                        S3Key = e.S3Key,
                        UserId = e.UserId,
                        HolderUsername = e.HolderUsername,
                        RepoName = e.RepoName,
                        MachineId = e.MachineId,
                        AcquiredAt = e.AcquiredAt,
                        ExpiresAt = e.ExpiresAt,
                        OfflineLeaseExpiresAt = e.OfflineLeaseExpiresAt,
                        ResourceETag = e.ResourceETag,
                        FileModifiedWhileLocked = e.FileModifiedWhileLocked
                    });
                }

                var json = JsonConvert.SerializeObject(snapshot);
                // The whole list is saved under one value name, replacing what was stored before.
                _secureStore.Save(PersistenceValueName, json);
            }
            catch (Exception ex)
            {
                // Failures are only logged. The in-memory locks stay as they are, and the next
                // successful call writes them out.
                MessageHelper.WriteMessage(
                    "[LockManager] PersistLocks failed: " + ex.Message, false, false);
            }
        }

        /// <summary>
        /// Loads persisted locks during service startup. Checks each entry for validity:
        /// - If within offline lease and network is reachable: attempts reconnect.
        /// - If within offline lease but network is unreachable: marks as Offline.
        /// - If lease expired: discards entry.
        /// </summary>
        public async Task LoadPersistedLocksAsync(CancellationToken ct = default)
        {
            List<PersistedLockEntry> persisted = null;
            try
            {
                // An empty or missing store value means there is nothing to restore.
                var json = _secureStore.Load(PersistenceValueName);
                if (string.IsNullOrEmpty(json)) return;
                persisted = JsonConvert.DeserializeObject<List<PersistedLockEntry>>(json);
            }
            catch (Exception ex)
            {
                // A read or deserialize failure is logged and ends the load, leaving _heldLocks
                // untouched.
                MessageHelper.WriteMessage(
                    "[LockManager] LoadPersistedLocksAsync read failed: " + ex.Message, false, false);
                return;
            }

            if (persisted == null) return;

            foreach (var p in persisted)
            {
                // Entries whose offline lease has ended are dropped. Because the store is
                // rewritten at the end, they also disappear from it.
                if (DateTime.UtcNow >= p.OfflineLeaseExpiresAt) continue; // lease expired — discard

                // Every restored entry starts Offline until a reconnect succeeds.
                var entry = new LockEntry
                {
                    LockToken = p.LockToken,
                    Jti = p.Jti,
                    S3Key = p.S3Key,
                    UserId = p.UserId,
                    HolderUsername = p.HolderUsername,
                    RepoName = p.RepoName,
                    MachineId = p.MachineId,
                    AcquiredAt = p.AcquiredAt,
                    ExpiresAt = p.ExpiresAt,
                    OfflineLeaseExpiresAt = p.OfflineLeaseExpiresAt,
                    ResourceETag = p.ResourceETag,
                    FileModifiedWhileLocked = p.FileModifiedWhileLocked,
                    State = LockState.Offline
                };

                // Attempt reconnect if network is reachable
                bool networkReachable = false;
                try
                {
                    // Any HTTP response to a GET of the API base, even an error status, counts as
                    // reachable. Only an exception means unreachable. The probe runs once per
                    // entry.
                    using (await _httpClient.GetAsync(_apiBase, ct))
                    {
                        networkReachable = true;
                    }
                }
                catch { }

                if (networkReachable)
                {
                    // Network is up — try to reconnect now rather than deferring to heartbeat
                    bool reconnectSucceeded = false;
                    bool startupConflict = false;
                    bool releaseSelf = false;
                    try
                    {
                        // On success, ReconnectAsync sets the entry to Locked with a fresh token
                        // before it is registered below.
                        await ReconnectAsync(entry, entry.FileModifiedWhileLocked, ct);
                        reconnectSucceeded = true;
                    }
                    catch (LockConflictException cex)
                    {
                        MessageHelper.WriteMessage(
                            $"[LockManager] Startup reconnect conflict for {entry.S3Key}: {cex.Message}", false, false);
                        LogActivity("Startup Conflict", entry.S3Key, "Conflict", cex.Message);
                        LockConflict?.Invoke(this, entry);
                        startupConflict = true;
                        // Only attempt a release if we actually own the token's holder identity
                        // (MachineId is local to this box).
                        releaseSelf = (string.IsNullOrEmpty(entry.MachineId) || string.Equals(entry.MachineId, GetLocalMachineId(), StringComparison.OrdinalIgnoreCase))
                            && !string.IsNullOrEmpty(entry.LockToken);
                    }
                    catch (Exception cex)
                    {
                        // A failure other than a conflict keeps the entry as Offline. It is still
                        // registered below, so the heartbeat retries the reconnect.
                        MessageHelper.WriteMessage(
                            $"[LockManager] Startup reconnect failed for {entry.S3Key}: {cex.Message}", false, false);
                        LogActivity("Startup Failed", entry.S3Key, "Failed", cex.Message);
                    }

                    // Entries that conflicted are never added to _heldLocks.
                    if (startupConflict)
                    {
                        // Server says this token is no longer valid (stale from a previous session,
                        // expired, or lock re-taken). If we own it, release it now so the user
                        // doesn't see their own file as 'Locked by user on this machine' for the rest
                        // of the session — Release works even when the tokens have diverged.
                        if (releaseSelf)
                        {
                            try
                            {
                                var url = _apiBase + "/releaseFileLock";
                                var fp = new[]
                                {
                                    new KeyValuePair<string, string>("api_key",      _apiKey),
                                    new KeyValuePair<string, string>("challenge",    ComputeChallenge()),
                                    new KeyValuePair<string, string>("signed_token", entry.LockToken)
                                };
                                // This release is posted directly, so no LockReleased event fires
                                // and no local state changes. The reply is not read.
                                await _httpClient.PostAsync(url, new FormUrlEncodedContent(fp), ct);
                                LogActivity("Startup Release", entry.S3Key, "OK", "Released stale self-lock after reconnect conflict");
                            }
                            catch (Exception relEx)
                            {
                                MessageHelper.WriteMessage(
                                    $"[LockManager] Startup release failed for {entry.S3Key}: {relEx.Message}", false, false);
                            }
                        }
                        continue;
                    }
                    else if (reconnectSucceeded)
                    {
                        LogActivity("Startup Reconnect", entry.S3Key, "OK");
                    }
                }

                // The entry counts as held locally when no machine id was stored or the stored id
                // matches this machine.
                entry.IsLocalHolder = string.IsNullOrEmpty(entry.MachineId) ||
                    string.Equals(entry.MachineId, GetLocalMachineId(), StringComparison.OrdinalIgnoreCase);
                // Registered whether the reconnect succeeded, failed for a non-conflict reason, or
                // was never tried because the network was down.
                _heldLocks[LockKey(entry.RepoName, entry.S3Key)] = entry;

                if (!networkReachable)
                    LogActivity("Loaded Offline", entry.S3Key, "Offline", "Restored from secure store");

                // LockAcquired fires for every restored entry, including those still Offline.
                LockAcquired?.Invoke(this, entry);
            }

            // Persist again after reconnect attempts to write updated tokens
            PersistLocks();
        }

        // ------------------------------------------------------------------
        // Validate inbound ownership (WebDAV If header carries lock token)
        // ------------------------------------------------------------------
        public bool ValidateLockToken(string repoName, string s3Key, string ifHeader, out LockEntry entry)
        {
            // Accepts three tokens for a held lock: its current token, the token handed to WebDAV
            // clients, or a remembered older token carrying the same jti.
            entry = null;
            // With no held lock for the path, the result is false and entry is null.
            if (!_heldLocks.TryGetValue(LockKey(repoName, s3Key), out entry)) return false;
            // The token is taken from the first <...> inside the If header's parentheses. See
            // ExtractTokenFromIfHeader for the cases.
            var providedToken = ExtractTokenFromIfHeader(ifHeader);
            if (string.Equals(entry.LockToken, providedToken, StringComparison.Ordinal))
                return true;
            // Also accept a token we issued to diverging clients (Explorer vs Word vs host).
            if (!string.IsNullOrEmpty(entry.WebDavLockToken) &&
                string.Equals(entry.WebDavLockToken, providedToken, StringComparison.Ordinal))
                return true;
            // Fall back to an earlier token of this lock that a renewal or reconnect replaced
            if (!string.IsNullOrEmpty(entry.Jti) && !string.IsNullOrEmpty(providedToken) &&
                _supersededTokens.TryGetValue(LockKey(repoName, s3Key), out var previousTokens) &&
                previousTokens.ContainsKey(providedToken))
            {
                // A remembered token is accepted only if its payload jti equals the current
                // entry's jti. For example, a token replaced by renewal keeps its jti and passes.
                var providedJti = ParseJtiFromToken(providedToken);
                if (providedJti != null && string.Equals(entry.Jti, providedJti, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        public LockEntry GetHeldLock(string repoName, string s3Key)
        {
            return _heldLocks.TryGetValue(LockKey(repoName, s3Key), out var entry) ? entry : null;
        }

        public List<LockEntry> GetHeldLocks()
        {
            var result = new List<LockEntry>();
            foreach (var kv in _heldLocks)
            {
                // WebDAV session locks (user + on-this-server machine) need to surface in the UI
                // so the user can release them via right-click. Other auto-locks remain hidden.
                if (kv.Value.IsAutoLock && (!kv.Value.IsLocalHolder || string.IsNullOrEmpty(kv.Value.WebDavLockToken)))
                    continue;
                result.Add(kv.Value);
            }
            return result;
        }

        public void RegisterLock(LockEntry entry)
        {
            // Registering always marks the lock as held on this machine and fills a missing
            // machine id.
            entry.IsLocalHolder = true;
            if (string.IsNullOrEmpty(entry.MachineId))
                entry.MachineId = GetLocalMachineId();
            // Any entry already held for the same file is replaced.
            _heldLocks[LockKey(entry.RepoName, entry.S3Key)] = entry;
            // The store is written before the event fires. Auto-locks are skipped by PersistLocks
            // even when registered here.
            PersistLocks();
            LockAcquired?.Invoke(this, entry);
        }

        /// <summary>
        /// Called by WebDAV PUT handler when a file with a signed-token lock is modified.
        /// Starts a background lock renewal.
        /// </summary>
        public void NotifyFileModified(string repoName, string s3Key, string newETag)
        {
            // Files with no held lock, and auto-locked files, are ignored.
            if (!_heldLocks.TryGetValue(LockKey(repoName, s3Key), out var entry)) return;
            if (entry.IsAutoLock) return;
            entry.ResourceETag = newETag;
            entry.FileModifiedWhileLocked = true;
            // The new etag and the modified flag are saved before the renewal starts, so a restart
            // still reports the change when it reconnects.
            PersistLocks();
            // Fire-and-forget renewal (async background enqueue)
            _ = RenewLockAsync(entry).ContinueWith(t =>
            {
                if (!t.IsFaulted && !t.IsCanceled) PersistLocks();
            });
        }

        // ------------------------------------------------------------------
        // Auto-lock (temporary OLE) for write operations
        // ------------------------------------------------------------------
        public async Task<AutoLockContext> TryAcquireAutoLockAsync(Credential cred, string s3Key, int maxRetries = 3, CancellationToken ct = default)
        {
            // Already locked by us?
            if (_heldLocks.TryGetValue(LockKey(cred.repo, s3Key), out var held) && held.IsLocalHolder && !held.IsExpired)
            {
                LogActivity("Write Under Held Lock", s3Key, "OK", held.IsAutoLock ? "WebDAV session lock" : "User lock");
                return AutoLockContext.Borrowed(held, this);
            }

            int attempt = 0;
            // The loop allows up to maxRetries + 1 attempts; the default of 3 gives 4. A negative
            // maxRetries skips the loop and throws the exception at the end.
            while (attempt <= maxRetries)
            {
                try
                {
                    // Check if user lock exists (MUST respect it)
                    var existing = await GetLockStatusAsync(cred, s3Key, ct);
                    // Another session's auto-lock does not block here. RequestLockAsync then
                    // reports "locked" if the server refuses, which leads to the retry below.
                    if (existing != null && !existing.IsAutoLock)
                    {
                        // The exception carries a non-auto entry, so the catch below rethrows it
                        // at once instead of retrying.
                        throw new LockConflictException(existing);
                    }

                    // Acquire a 120-second auto-lock
                    var lockEntry = await RequestLockAsync(cred, s3Key, 120, ct);
                    lockEntry.IsAutoLock = true;
                    lockEntry.IsLocalHolder = true;
                    // The lock is held in memory only. It is not persisted, raises no LockAcquired
                    // event and is skipped by the heartbeat. It ends when the returned context is
                    // disposed.
                    _heldLocks[LockKey(cred.repo, s3Key)] = lockEntry;

                    return new AutoLockContext(lockEntry, this);
                }
                catch (LockConflictException ex)
                {
                    // Only conflicts with another auto-lock are retried. Waits are 500, 750 and
                    // 1000 ms after attempts 0, 1 and 2, and attempt 3 rethrows.
                    if (ex.LockEntry == null || !ex.LockEntry.IsAutoLock || attempt >= maxRetries)
                        throw;
                    // Wait and retry if it's someone else's 120s auto-lock
                    await Task.Delay(500 + (attempt * 250), ct);
                    attempt++;
                }
                catch (InvalidOperationException ex) when (ex.InnerException != null)
                {
                    // Backend unreachable (a refusal has no inner exception and is thrown on) —
                    // return stub lock so the operation is still allowed.
                    NotifyApiError("Lock service unavailable: " + ex.Message);
                    LogActivity("Stub Lock", s3Key, "Offline", "Backend unavailable");
                    // The stub is not added to _heldLocks, so later status checks and
                    // ValidateLockToken do not see it.
                    return new AutoLockContext(new LockEntry
                    {
                        LockToken = "urn:uuid:" + Guid.NewGuid().ToString(),
                        S3Key = s3Key,
                        RepoName = cred.repo,
                        UserId = cred.ui,
                        AcquiredAt = DateTime.UtcNow,
                        ExpiresAt = DateTime.UtcNow.AddSeconds(120),
                        IsAutoLock = true,
                        IsLocalHolder = true,
                        State = LockState.Locked
                    }, this);
                }
            }

            // Reached only when the loop never ran, which happens when maxRetries is negative.
            throw new LockConflictException("Auto-lock could not be acquired after retries.");
        }

        // ------------------------------------------------------------------
        // Client-Side Renewal Queue — Heartbeat
        // ------------------------------------------------------------------
        private void HeartbeatTick(object state)
        {
            // Each non-auto held lock gets its own thread-pool task, which is not awaited, so one
            // slow request does not hold up the others.
            foreach (var kv in _heldLocks)
            {
                var entry = kv.Value;
                if (entry.IsAutoLock) continue; // skip ephemeral write locks
                _ = Task.Run(() => ProcessHeartbeatForEntry(entry));
            }
        }

        /// <summary>
        /// Acts only on Offline and Locked entries. Expiring, Expired, Conflict and Released
        /// entries are left as they are.
        /// </summary>
        private async Task ProcessHeartbeatForEntry(LockEntry entry)
        {
            try
            {
                if (entry.State == LockState.Offline)
                {
                    // Once the offline lease has ended, the entry becomes Expiring and stays held,
                    // and later ticks skip it because it is neither Offline nor Locked.
                    if (!entry.IsOfflineValid)
                    {
                        entry.State = LockState.Expiring;
                        LogActivity("Lease Expired", entry.S3Key, "Expired", "Offline lease ended");
                        LockExpiring?.Invoke(this, entry);
                        return;
                    }

                    // Try to reconnect on every heartbeat tick while offline, telling the server
                    // whether the file was modified meanwhile
                    try
                    {
                        await ReconnectAsync(entry, fileModified: entry.FileModifiedWhileLocked);
                    }
                    catch (LockConflictException cex)
                    {
                        MessageHelper.WriteMessage(
                            $"[LockManager] Heartbeat reconnect conflict for {entry.S3Key}: {cex.Message}", false, false);
                        LogActivity("Reconnect Conflict", entry.S3Key, "Conflict", cex.Message);
                        // The server refused the lock for good: it is no longer held, so later
                        // ticks neither retry it nor report the conflict again.
                        entry.State = LockState.Conflict;
                        // The refused lock is dropped from memory and the store, and its
                        // remembered tokens go with it.
                        _heldLocks.TryRemove(LockKey(entry.RepoName, entry.S3Key), out _);
                        _supersededTokens.TryRemove(LockKey(entry.RepoName, entry.S3Key), out _);
                        PersistLocks();
                        LockConflict?.Invoke(this, entry);
                    }
                    catch { /* still offline — retry next tick */ }
                    // Offline entries are never renewed on the same tick, whatever the reconnect
                    // outcome.
                    return;
                }

                if (entry.State == LockState.Locked)
                {
                    // An expired Locked entry is removed and saved without any server call.
                    if (entry.IsExpired)
                    {
                        entry.State = LockState.Expired;
                        _heldLocks.TryRemove(LockKey(entry.RepoName, entry.S3Key), out _);
                        _supersededTokens.TryRemove(LockKey(entry.RepoName, entry.S3Key), out _);
                        PersistLocks();
                        LogActivity("Expired", entry.S3Key, "Expired");
                        LockExpired?.Invoke(this, entry);
                        return;
                    }

                    if (entry.NeedsRenewal)
                    {
                        try
                        {
                            await RenewLockAsync(entry);
                            // Saved after renewal so that a rotated token survives a restart.
                            PersistLocks();
                        }
                        catch (Exception ex)
                        {
                            MessageHelper.WriteMessage(
                                $"[LockManager] Renewal failed for {entry.S3Key}: {ex.Message}", false, false);
                            NotifyApiError("Lock renewal failed for " + Path.GetFileName(entry.S3Key) + ": " + ex.Message);
                            // A failed renewal with a valid offline lease moves the entry to
                            // Offline, and the next ticks try to reconnect. Without a valid lease
                            // it becomes Expiring and receives no further heartbeat work.
                            if (entry.IsOfflineValid)
                            {
                                entry.State = LockState.Offline;
                                LogActivity("Went Offline", entry.S3Key, "Offline", ex.Message);
                                LockOffline?.Invoke(this, entry);
                            }
                            else
                            {
                                entry.State = LockState.Expiring;
                                LogActivity("Expiring", entry.S3Key, "Warning", ex.Message);
                                LockExpiring?.Invoke(this, entry);
                            }
                        }
                    }
                    else if (entry.IsNearExpiry)
                    {
                        // Warn user when near expiry
                        LockExpiring?.Invoke(this, entry);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything left over so that the task started by HeartbeatTick does not
                // end in an unobserved fault.
                MessageHelper.WriteMessage(
                    $"[LockManager] Heartbeat error for {entry.S3Key}: {ex.Message}", false, false);
            }
        }

        // ------------------------------------------------------------------
        // Helpers
        // ------------------------------------------------------------------

        /// <summary>
        /// Derives the HMAC-SHA256 signing key from the credential secret and the
        /// DVE domain-separation constant.
        /// Uses UTF-8 encoding of the credential secret.
        /// </summary>
        private static byte[] DeriveSigningKey(string credentialSecret)
        {
            // The key is HMAC-SHA256 keyed with the UTF-8 secret over the UTF-8 domain string,
            // which gives a 32-byte key. It must match the key the signer used, or every offline
            // check fails.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(credentialSecret)))
                return hmac.ComputeHash(Encoding.UTF8.GetBytes(LockSigningDomain));
        }

        /// <summary>Reads public claims from a DVE signed token without verifying the MAC.</summary>
        private static void ParseSignedTokenClaims(string tokenString, LockEntry entry)
        {
            // Reads claims without checking the signature. Malformed tokens leave the entry
            // unchanged.
            if (string.IsNullOrEmpty(tokenString)) return;
            var parts = tokenString.Split('.');
            if (parts.Length != 3) return;
            try
            {
                var payloadJson = Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));
                var payload = JObject.Parse(payloadJson);
                var jti = payload["jti"];
                var sub = payload["sub"];
                var etag = payload["etag"];
                var iat = payload["iat"];
                var exp = payload["exp"];
                var ole = payload["ole"];

                // A claim overwrites a field only when present; a missing jti or sub keeps the
                // current value.
                entry.Jti = jti?.ToString() ?? entry.Jti;
                entry.UserId = sub?.ToString() ?? entry.UserId;
                // The token's etag fills ResourceETag only when none is set, so an etag recorded
                // after a PUT is not overwritten.
                if (etag != null && string.IsNullOrEmpty(entry.ResourceETag))
                    entry.ResourceETag = etag.ToString();

                var iatVal = iat?.ToObject<long>() ?? 0;
                var expVal = exp?.ToObject<long>() ?? 0;
                var oleVal = ole?.ToObject<long>() ?? 0;
                // Zero or missing times are ignored. Fields set before a parse error stay set,
                // because the catch does not undo them.
                if (iatVal > 0) entry.AcquiredAt = DateTimeOffset.FromUnixTimeSeconds(iatVal).UtcDateTime;
                if (expVal > 0) entry.ExpiresAt = DateTimeOffset.FromUnixTimeSeconds(expVal).UtcDateTime;
                if (oleVal > 0) entry.OfflineLeaseExpiresAt = DateTimeOffset.FromUnixTimeSeconds(oleVal).UtcDateTime;
            }
            catch { /* best-effort parse */ }
        }

        private static LockEntry ParseLockEntryFromResponse(Credential cred, string s3Key, JToken data)
        {
            // A missing data block returns null.
            if (data == null) return null;
            var lockToken = data["lock_token"]?.ToString();
            var jtiToken = data["jti"];
            var holder = data["holder"];
            var entry = new LockEntry
            {
                LockToken = lockToken,
                Jti = jtiToken?.ToString(),
                S3Key = s3Key,
                RepoName = cred.repo,
                HolderUsername = holder?.ToString(),
                State = LockState.Locked
            };
            // Defaults when fields are missing: acquired now, expiry 1800 seconds later, offline
            // lease 7 days after acquisition. For example, a reply at 12:00 with no times gives an
            // expiry of 12:30 and a lease ending seven days later at 12:00.
            var issuedAt = data["issued_at"];
            if (issuedAt != null && DateTime.TryParse(issuedAt.ToString(), out var ia))
                entry.AcquiredAt = ia.ToUniversalTime();
            else entry.AcquiredAt = DateTime.UtcNow;

            var expiresAt = data["expires_at"];
            if (expiresAt != null && DateTime.TryParse(expiresAt.ToString(), out var ea))
                entry.ExpiresAt = ea.ToUniversalTime();
            else entry.ExpiresAt = entry.AcquiredAt.AddSeconds(1800);

            // Offline lease expiry must NOT be inferred from expires_at (hard lock TTL).
            var oleToken = data["offline_lease_expires_at"];
            if (oleToken != null && DateTime.TryParse(oleToken.ToString(), out var ole))
                entry.OfflineLeaseExpiresAt = ole.ToUniversalTime();
            else
                entry.OfflineLeaseExpiresAt = entry.AcquiredAt.AddDays(7);

            // Token claims override the defaults above. iat, exp and ole, when present, replace
            // AcquiredAt, ExpiresAt and the offline lease.
            ParseSignedTokenClaims(lockToken, entry);

            // LastRenewedAt follows the final AcquiredAt, so it reflects the token's iat when the
            // token carries one.
            entry.LastRenewedAt = entry.AcquiredAt;
            return entry;
        }

        private static LockEntry ParseConflictEntry(Credential cred, string s3Key, JToken data)
        {
            // Null data is allowed. The holder then reads "another user", and the entry has no
            // token and no expiry.
            var holder = data?["holder"];
            var isAuto = data?["is_auto_lock"];
            var jti = data?["jti"];
            var entry = new LockEntry
            {
                S3Key = s3Key,
                RepoName = cred.repo,
                HolderUsername = holder?.ToString() ?? "another user",
                IsAutoLock = isAuto?.ToObject<bool>() ?? false,
                Jti = jti?.ToString(),
                State = LockState.Conflict
            };
            var expiresAt = data?["expires_at"];
            if (expiresAt != null && DateTime.TryParse(expiresAt.ToString(), out var ea))
                entry.ExpiresAt = ea.ToUniversalTime();
            return entry;
        }

        private static string ParseJtiFromToken(string tokenString)
        {
            // Signed token claim paths: header, payload (contains jti), signature
            if (string.IsNullOrEmpty(tokenString)) return null;
            // Returns null for anything other than three parts, or for a payload that does not
            // decode or parse.
            var parts = tokenString.Split('.');
            if (parts.Length != 3) return null;
            try
            {
                var payloadJson = Encoding.UTF8.GetString(Base64UrlDecode(parts[1]));
                var payload = JObject.Parse(payloadJson);
                var jtiToken = payload["jti"];
                return jtiToken?.ToString();
            }
            catch { return null; }
        }

        private static string ExtractTokenFromIfHeader(string ifHeader)
        {
            // If: (<urn:uuid:xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx>)
            // or: (<sl:jti:signedToken>)
            var start = ifHeader.IndexOf('(');
            if (start < 0) return ifHeader.Trim();
            var open = ifHeader.IndexOf('<', start);
            var close = open >= 0 ? ifHeader.IndexOf('>', open) : -1;
            if (open >= 0 && close > open)
                return ifHeader.Substring(open + 1, close - open - 1);
            return ifHeader.Trim();
        }

        private static byte[] Base64UrlDecode(string input)
        {
            // Maps the URL-safe alphabet back to standard base64 and restores padding; for
            // example, a length of 22 gets "==". A length with remainder 1 is invalid and makes
            // Convert throw FormatException, which callers catch.
            var padded = input.Replace('-', '+').Replace('_', '/');
            switch (padded.Length % 4)
            {
                case 2: padded += "=="; break;
                case 3: padded += "="; break;
            }
            return Convert.FromBase64String(padded);
        }

        private static bool ConstantTimeEquals(byte[] a, byte[] b)
        {
            // Arrays of different lengths fail at once. Otherwise every byte is XOR-ed and OR-ed
            // into diff, so the loop always runs the full length, wherever the first difference
            // is.
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++)
                diff |= a[i] ^ b[i];
            return diff == 0;
        }
    }
}
