using Amazon.S3.Model;
using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Streaming;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;

namespace Archive.Recovery.Core.Providers
{
    /// <summary>
    /// Lists machines and backups in the bucket, loads per-backup file indexes (memory, then disk
    /// cache, then S3) and extracts single files from the packages. Index loads and the archive
    /// list cache are thread-safe.
    /// </summary>
    public class ArchiveProvider
    {
        /// <summary>
        /// Archive lists per machine prefix. Only a fully paged listing is stored; a listing that
        /// throws is returned partial and not cached.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<S3BackupItem>> _cache = new();
        private readonly Credential _credential;
        // Per-backup archive index (one entry per file in the backup), keyed by machine/backup.
        // Bounded: once the loaded entries exceed MaxIndexEntries the least recently used
        // indexes are released; an evicted index reloads on its next access.
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, IndexInformation>> _indexCache = new();
        /// <summary>
        /// Last-use stamps from _useClock; a larger value means more recently used. TrimIndexCache
        /// evicts the smallest first.
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _indexLastUse = new();
        // Loads single-flight per machine/backup: many threads asking for the same index share
        // one download and parse instead of each doing it separately.
        private readonly Utilities.SingleFlight<string, ConcurrentDictionary<string, IndexInformation>> _indexLoads = new();
        /// <summary>
        /// Static, so stamps rise across every provider instance in the process; Interlocked keeps
        /// them unique under concurrency.
        /// </summary>
        private static long _useClock;
        // Honours the DVE_MAX_INDEX_ENTRIES env var; once the loaded indexes together exceed this,
        // the least recently used ones are released from memory (they reload from the disk cache).
        public const long DefaultMaxIndexEntries = 300_000;

        // A ZIP entry is materialised before it is returned. Entries at or below this size use a
        // MemoryStream; anything bigger spills to a temp file so one very large entry can't
        // exhaust the process's memory.
        public const long SpillToDiskThreshold = 64L * 1024 * 1024;

        // Index disk cache used by LoadIndex. The provider defaults to IndexDiskCache.Default; tests
        // can inject one explicitly.
        private readonly IndexDiskCache _diskCache;

        // Entry names sampled into each miss line of the resolve log.
        public const int ResolveLogSampleEntries = 40;
        /// <summary>
        /// Size cap handed to LogFile.Append for the resolve log.
        /// </summary>
        public const long ResolveLogMaxBytes = 8L * 1024 * 1024;
        public static string ResolveLogPath => Path.Combine(Path.GetTempPath(), "webdav_resolve.log");

        // -- Index sizing -------------------------------------------------------

        // DVE_MAX_INDEX_ENTRIES overrides DefaultMaxIndexEntries (positive integer), invalid
        // falls back. Read once at startup like the other DVE_* settings.
        public static long MaxIndexEntries = ReadMaxIndexEntries();

        /// <summary>
        /// Zero, negative, non-numeric or unset values all yield DefaultMaxIndexEntries, e.g. "0"
        /// or "abc" gives 300,000.
        /// </summary>
        private static long ReadMaxIndexEntries()
        {
            var raw = Environment.GetEnvironmentVariable("DVE_MAX_INDEX_ENTRIES");
            return !string.IsNullOrEmpty(raw)
                   && long.TryParse(raw, out var parsed) && parsed > 0
                ? parsed
                : DefaultMaxIndexEntries;
        }

        /// <summary>
        /// Called on every memory hit and after every load, so the index just used is never the
        /// eviction candidate.
        /// </summary>
        private void TouchIndex(string cacheKey) =>
            _indexLastUse[cacheKey] = Interlocked.Increment(ref _useClock);

        /// <summary>
        /// keep is the index just loaded. It is never dropped, even if it alone exceeds
        /// MaxIndexEntries.
        /// </summary>
        private void TrimIndexCache(string keep)
        {
            // An index with no recorded use sorts as 0, so it is evicted before any touched index.
            var victims = PickIndexesToDrop(_indexCache.Select(kv => new KeyValuePair<string, long>(kv.Key, kv.Value.Count)),
                key => _indexLastUse.TryGetValue(key, out var hit) ? hit : 0,
                keep, MaxIndexEntries);
            foreach (var key in victims)
            {
                // TryRemove can lose a race with another trim; only the thread that removed it
                // logs.
                if (_indexCache.TryRemove(key, out var dropped))
                    Utilities.MessageHelper.WriteMessage(
                        $"[Index] {key}: released from memory ({dropped.Count:N0} entries); it reloads from the disk cache", false);
                _indexLastUse.TryRemove(key, out _);
            }
        }

        /// <summary>Backups to drop so the loaded entries total stays within <paramref name="maxEntries"/>:
        /// the index least recently used goes first. The index named by <paramref name="keep"/> is always kept.</summary>
        public static List<string> PickIndexesToDrop(IEnumerable<KeyValuePair<string, long>> loaded,
            Func<string, long> lastUse, string keep, long maxEntries)
        {
            // Materialised once because the sequence is enumerated twice (sum, then ordering).
            var all = loaded.ToList();
            // Example: loaded A=200k, B=150k, keep=B, max=300k gives total 350k; A goes, total
            // 150k, stop. Only A is returned.
            var total = all.Sum(kv => kv.Value);
            var victims = new List<string>();
            foreach (var kv in all.Where(kv => !string.Equals(kv.Key, keep, StringComparison.OrdinalIgnoreCase))
                         .OrderBy(kv => lastUse(kv.Key)))
            {
                // Checked before each drop, so eviction stops as soon as the total fits; nothing
                // is dropped when already within the limit.
                if (total <= maxEntries)
                    break;
                victims.Add(kv.Key);
                total -= kv.Value;
            }
            return victims;
        }

        /// <summary>
        /// A null diskCache falls back to the process-wide IndexDiskCache.Default.
        /// </summary>
        public ArchiveProvider(Credential credential, IndexDiskCache? diskCache)
        {
            _credential = credential;
            _diskCache = diskCache ?? IndexDiskCache.Default;
        }

        // Production constructor uses the process-wide disk cache. The overload above exists for tests.
        public ArchiveProvider(Credential credential) : this(credential, diskCache: null) { }

        /// <summary>
        /// Object metadata per S3 key, case-insensitive. Keys under a machine prefix are dropped by
        /// InvalidateCache.
        /// </summary>
        private readonly Dictionary<string, SeekableS3Stream.MetaData> _streamCache = new(StringComparer.OrdinalIgnoreCase);


        /// <summary>
        /// Finds an S3 archive by name, using the provided machineId (folder path in the bucket) to scope the list.
        /// This is much faster than scanning all archives across all machines in the bucket.
        /// </summary>
        /// <param name="archiveName"></param>
        /// <param name="machineId">S3 folder path e.g. MACHINE/VeeamBackup/AMAZON_S3</param>
        /// <returns></returns>
        public async Task<S3BackupItem?> GetArchive(string archiveName, string machineId, bool forceRequery = false)
        {
            // Returns null when nothing matches; the first match wins, and the list's order comes
            // from a parallel build.
            var archiveCollection = await GetArchiveCollection(machineId, forceRequery);
            if (archiveName.Contains('/'))
            {
                // "name/dataset" form: the first part is a substring match on the archive name,
                // the second an exact DataSet match. Segments after the second are ignored.
                var splitName = archiveName.Split("/");
                return archiveCollection.FirstOrDefault(a => a.S3_ArchiveName.Contains(splitName[0]) && a.S3_DataSet == splitName[1]);
            }
            else
            {
                // Substring match, so a short name can pick a longer archive that contains it.
                return archiveCollection.FirstOrDefault(a => a.S3_ArchiveName.Contains(archiveName));
            }

        }
        /// <summary>
        /// Scoped to a specific backup by its S3 prefix (machineId).
        /// </summary>
        public async Task<List<S3BackupItem>> GetArchiveCollection(string machineId, bool forceRequery = false)
        {
            // Cached per machineId, case-sensitive. forceRequery bypasses the cache and replaces
            // the entry on success.
            if (!forceRequery && _cache.TryGetValue(machineId, out var cached))
                return cached;

            var objects = new List<S3BackupItem>();
            using var s3 = new Amazon.S3.AmazonS3Client(_credential.ui, _credential.getSecret, _credential.AWSRegion);
            var request = new ListObjectsV2Request { BucketName = _credential.repo, Prefix = machineId };
            try
            {
                ListObjectsV2Response response;
                do
                {
                    response = await s3.ListObjectsV2Async(request);
                    // Build the S3BackupItems of this page in parallel; invalid items
                    // never reach the objects list.
                    if (response.S3Objects is not null)
                    {
                        // Items are added from several threads, hence the lock on objects; the
                        // resulting order is not the S3 key order.
                        await Task.Run(() => Parallel.ForEach(response.S3Objects, obj =>
                        {
                            if (obj is null || obj.Key is null)
                                return;
                            var candidate = new S3BackupItem(obj);
                            if (candidate.IsValidArchive)
                                lock (objects)
                                    objects.Add(candidate);
                        }));
                    }
                    // Pages continue until IsTruncated is false; a null IsTruncated ends the loop.
                    request.ContinuationToken = response.NextContinuationToken;
                } while (response.IsTruncated == true);

                // Reached only when every page succeeded.
                _cache[machineId] = objects;
            }
            catch (Exception ex)
            {
                // Surface to debug.log.
                Utilities.MessageHelper.WriteMessage($"Error retrieving archive collection: {ex.Message}", false);
            }
            // On failure, the items gathered so far are returned without being cached, so the next
            // call retries S3.
            return objects;
        }

        /// <summary>
        /// Lists the top-level prefixes of the bucket using an S3 "/" delimiter, which returns
        /// each prefix once instead of enumerating every object under the bucket.
        /// </summary>
        public async Task<List<string>> GetMachineIdsAsync(CancellationToken ct = default)
        {
            var result = new List<string>();
            using var s3 = new Amazon.S3.AmazonS3Client(_credential.ui, _credential.getSecret, _credential.AWSRegion);
            // No Prefix, so only the bucket's top level is listed. Objects at the root are not
            // returned as machines.
            var request = new ListObjectsV2Request { BucketName = _credential.repo, Delimiter = "/" };
            ListObjectsV2Response response;
            do
            {
                response = await s3.ListObjectsV2Async(request, ct);
                if (response.CommonPrefixes is not null)
                {
                    foreach (var p in response.CommonPrefixes)
                    {
                        // CommonPrefixes include the trailing delimiter.
                        if (p is null) continue;
                        // A bare "/" prefix trims to empty and is skipped.
                        var trimmed = p.TrimEnd('/');
                        if (!string.IsNullOrEmpty(trimmed))
                            result.Add(trimmed);
                    }
                }
                request.ContinuationToken = response.NextContinuationToken;
            } while (response.IsTruncated == true);

            return result;
        }

        /// <summary>
        /// Reads the archive.idx file from the .bli package in S3 (or the disk cache) and returns the
        /// full path-key to IndexInformation map. Result is cached per archive key so repeated browse
        /// requests don't reload it; concurrent callers for the same key share one load.
        /// </summary>
        public async Task<ConcurrentDictionary<string, IndexInformation>?> LoadIndexAsync(string machineId, string archiveName, CancellationToken ct = default)
        {
            // The same key is used by the memory cache, the last-use stamps and single-flight.
            var cacheKey = machineId + "/" + archiveName;
            if (_indexCache.TryGetValue(cacheKey, out var memoryHit))
            {
                TouchIndex(cacheKey);
                return memoryHit;
            }
            // A null result (failure or empty index) is not cached, so the next call loads again.
            return await _indexLoads.RunAsync(cacheKey,
                () => LoadIndexCoreAsync(machineId, archiveName, cacheKey),
                ct, onContended: () => Utilities.DiagnosticLog.Add(
                    "S3", "LoadIndex " + cacheKey, "joined a load already in progress"));
        }

        /// <summary>
        /// Returns null on any failure, on a package without archive.idx, and on an index with zero
        /// entries.
        /// </summary>
        private async Task<ConcurrentDictionary<string, IndexInformation>?> LoadIndexCoreAsync(string machineId, string archiveName, string cacheKey)
        {
            // A load that finished while this caller waited needs no work.
            if (_indexCache.TryGetValue(cacheKey, out var loaded))
                return loaded;

                var bliKey = machineId + "/" + archiveName + ".bli";
                var clock = Stopwatch.StartNew();
                long packageBytes = 0, indexChars = 0;
                bool fromDisk = false;
                // Case-insensitive keys; entries are copied in from the deserialised map, which
                // may use the default comparer.
                var result = new ConcurrentDictionary<string, IndexInformation>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    await Task.Run(() =>
                {
                    using var s3 = new Amazon.S3.AmazonS3Client(_credential.ui, _credential.getSecret, _credential.AWSRegion);
                    var bliMeta = GetOrCreateMetaData(s3, bliKey);
                    packageBytes = bliMeta.Length;

                    string json;
                    // The disk entry is only valid for the same ETag and length, so a replaced
                    // package is read from S3 again.
                    if (_diskCache.TryRead(_credential.repo, bliKey, bliMeta.S3eTag, bliMeta.Length, out var cached))
                    {
                        fromDisk = true;
                        json = cached!;
                    }
                    else
                    {
                        using var bliStream = new SeekableS3Stream(s3, bliMeta);
                        using var zipArchive = new ZipArchive(bliStream, ZipArchiveMode.Read);
                        var entry = zipArchive.GetEntry("archive.idx");
                        if (entry is null)
                            return;

                        using var entryStream = entry.Open();
                        using var reader = new StreamReader(entryStream);
                        json = reader.ReadToEnd();
                    }

                    indexChars = json.Length;
                    // A corrupt cached file (crash mid-write, disk damage) must not stick around:
                    // drop it and fail this load; the next one reads S3 and rewrites a good cache entry.
                    System.Collections.Concurrent.ConcurrentDictionary<string, IndexInformation>? entries = null;
                    try { entries = Newtonsoft.Json.JsonConvert.DeserializeObject<System.Collections.Concurrent.ConcurrentDictionary<string, IndexInformation>>(json); }
                    catch (Newtonsoft.Json.JsonException) when (fromDisk)
                    {
                        // Only the disk copy is deleted, and only when it came from disk; parse
                        // errors from S3 data propagate unchanged.
                        try { File.Delete(_diskCache.PathFor(_credential.repo, bliKey)); } catch { }
                        throw;
                    }
                    if (entries is not null)
                        foreach (var kv in entries)
                            result[kv.Key] = kv.Value;
                    // Persist only what this run downloaded; a disk hit needs no rewrite.
                    if (!fromDisk && result.Count > 0)
                        _diskCache.Write(_credential.repo, bliKey, bliMeta.S3eTag, bliMeta.Length, json);
                });
                }
                catch (Exception ex)
                {
                    clock.Stop();
                    // Surface to debug.log - a swallowed failure here used to produce an indistinguishable blank volume root.
                    Utilities.MessageHelper.WriteMessage($"LoadIndex failed for {bliKey} after {clock.Elapsed.TotalSeconds:0.0} s: {ex.Message}", false);
                    Utilities.DiagnosticLog.Add("S3", $"LoadIndex {cacheKey}", ex.Message, isError: true, durationMs: clock.ElapsedMilliseconds);
                    return null;
                }
                clock.Stop();
                var summary = string.Format(CultureInfo.InvariantCulture,
                    "{0:N0} entries, index {1:0.0} MB, package {2:0.0} MB, {3:0.0} s, from {4}",
                    result.Count, indexChars / 1048576.0, packageBytes / 1048576.0,
                    clock.Elapsed.TotalSeconds, fromDisk ? "disk cache" : "S3");
                Utilities.MessageHelper.WriteMessage($"[Index] {cacheKey}: {summary}", false);
                Utilities.DiagnosticLog.Add("S3", $"LoadIndex {cacheKey}", summary, durationMs: clock.ElapsedMilliseconds);
                // Logged first, so even an empty load leaves a trace; it is not cached.
                if (result.Count == 0) return null;
                _indexCache[cacheKey] = result;
                TouchIndex(cacheKey);
                // The trim happens after insertion so the new index counts toward the limit and is
                // protected as keep.
                TrimIndexCache(cacheKey);
                return result;
        }

        /// <summary>
        /// Returns the S3 metadata (bucket, key, length, ETag) for a key, fetched once with a
        /// metadata request and cached for later streams.
        /// </summary>
        private SeekableS3Stream.MetaData GetOrCreateMetaData(Amazon.S3.IAmazonS3 s3, string s3Key)
        {
            // The HEAD request runs outside the lock, so concurrent first requests may both fetch;
            // the second lock makes the first stored value win.
            lock (_streamCache)
            {
                if (_streamCache.TryGetValue(s3Key, out var cached))
                    return cached;
            }

            // Blocks on the async call; the callers run it on a pool thread or a synchronous
            // stream request.
            var head = s3.GetObjectMetadataAsync(_credential.repo, s3Key).GetAwaiter().GetResult();
            var metaData = new SeekableS3Stream.MetaData
            {
                Bucket = _credential.repo,
                Key = s3Key,
                Length = head.ContentLength,
                S3eTag = head.ETag,
            };
            lock (_streamCache)
            {
                if (_streamCache.TryGetValue(s3Key, out var cached))
                    return cached;
                _streamCache[s3Key] = metaData;
            }
            return metaData;
        }

        /// <summary>
        /// Clear the cached archive collection (all machines or a specific machine).
        /// </summary>
        public void InvalidateCache(string? machineId = null)
        {
            // Index caches (_indexCache) are not cleared here; only archive lists and stream
            // metadata are.
            if (machineId is null)
            {
                _cache.Clear();
                lock (_streamCache)
                {
                    foreach (var meta in _streamCache.Values)
                        meta.Clear();
                    _streamCache.Clear();
                }
            }
            else
            {
                _cache.TryRemove(machineId, out _);
                lock (_streamCache)
                {
                    // The trailing "/" stops machine "A" from matching keys of machine "AB".
                    var prefix = machineId + "/";
                    var toRemove = new List<string>();
                    foreach (var k in _streamCache.Keys)
                        if (k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                            toRemove.Add(k);
                    foreach (var k in toRemove)
                    {
                        _streamCache[k].Clear();
                        _streamCache.Remove(k);
                    }
                }
            }
        }

        /// <summary>
        /// Opens a file from within the archive ZIP as a read-only Stream (streamed via HTTP range requests).
        /// </summary>
        public Stream OpenFileStream(S3BackupItem archive, string? zipEntryKey, KeyValuePair<string, IndexInformation>? indexItem = null)
        {
            // Create a dedicated S3 client for this request to avoid multi-thread conflicts
            using var s3 = new Amazon.S3.AmazonS3Client(_credential.ui, _credential.getSecret, _credential.AWSRegion);
            var metaData = GetOrCreateMetaData(s3, archive.S3_Key);

            // All three are disposed on return, which is why the entry is copied out first.
            using var seekStream = new SeekableS3Stream(s3, metaData);
            using var zipArchive = new ZipArchive(seekStream, ZipArchiveMode.Read);
            var entry = ResolveZipEntry(zipArchive, zipEntryKey, indexItem);
            if (entry == null)
                throw new FileNotFoundException($"Entry '{zipEntryKey ?? archive.S3_Key}' not found in archive.");

            // Materialise the entry so the zip can be disposed immediately.
            // Small entries stay in a MemoryStream; anything larger than SpillToDiskThreshold is
            // spooled to a temp file that is deleted when the stream is disposed.
            // Caller is responsible for disposing the returned stream.
            var ms = CreateEntryBuffer(entry.Length);
            try
            {
                using var entryStream = entry.Open();
                entryStream.CopyTo(ms);
                // Rewound so the caller reads from the start.
                ms.Position = 0;
                return ms;
            }
            catch
            {
                // Disposing a temp-file buffer deletes it, so a failed copy leaves no file behind.
                ms.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns a writable, seekable buffer for one file's bytes: an in-memory stream for the
        /// common case, a temp file once the entry exceeds <see cref="SpillToDiskThreshold"/>.
        /// Exposed for tests.
        /// </summary>
        public static Stream CreateEntryBuffer(long entryLength)
        {
            // 64 MiB and below stay in memory; the capacity is preset to the entry size, and a
            // zero or negative length gets the default.
            if (entryLength <= SpillToDiskThreshold)
                return new MemoryStream(entryLength > 0 ? (int)entryLength : 0);

            // DeleteOnClose removes the file when the stream is disposed (the caller always disposes
            // the provider stream once it has been copied out).
            var path = Path.Combine(Path.GetTempPath(), "dve-entry-" + Guid.NewGuid().ToString("N") + ".tmp");
            var options = FileOptions.DeleteOnClose | FileOptions.SequentialScan;
            // CreateNew with a random GUID name never opens an existing file.
            return new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 81920, options);
        }

        /// <summary>
        /// Locate the ZIP entry for one file reached through the archive index. The ZIP entry is
        /// the file's Windows path with its root dropped, so the strip uses the index's Source
        /// (setroot), not the index key itself. Tries, in order: the primary key, the
        /// root-stripped path (forward-slash), the same with a leading slash, the whole path,
        /// then the bare filename. A miss is logged to <see cref="ResolveLogPath"/>.
        /// Returns null when no candidate is found.
        /// </summary>
        public static System.IO.Compression.ZipArchiveEntry? ResolveZipEntry(System.IO.Compression.ZipArchive archive, string? primaryKey, System.Collections.Generic.KeyValuePair<string, Archive.Recovery.Core.Models.IndexInformation>? indexItem)
        {
            if (primaryKey is not null)
            {
                // An exact entry-name lookup, tried before any derived path.
                var direct = archive.GetEntry(primaryKey);
                if (direct is not null)
                    return direct;
            }

            if (indexItem.HasValue)
            {
                // Strip the archive setroot, not the truncated Windows path.
                var setroot = indexItem.Value.Value.Source ?? "";
                // The index key is a Windows path; long-path prefixes are removed before prefix
                // comparison.
                var winPath = indexItem.Value.Key
                    .Replace(@"\\?\", "").Replace(@"\?\", "");   // drop both .NET long-path prefix forms
                var parentRoot = setroot.TrimEnd('\\');
                // Two computations of the expected ZIP entry name:
                //  A) SourceRoot = parent of setroot -> strip SourceRoot\ from winPath
                //  B) Original: strip setroot itself (treats it as the volume root)
                var sourceRoot = Utilities.WindowsPath.GetDirectoryName(parentRoot) ?? "";
                string key;
                if (!string.IsNullOrEmpty(sourceRoot) && winPath.StartsWith(sourceRoot, StringComparison.OrdinalIgnoreCase))
                    key = winPath[sourceRoot.Length..].TrimStart('\\').Replace('\\', '/');
                else if (winPath.StartsWith(parentRoot, StringComparison.OrdinalIgnoreCase) && winPath.Length > parentRoot.Length)
                    key = winPath[parentRoot.Length..].TrimStart('\\').Replace('\\', '/');
                else
                    key = winPath.Replace('\\', '/').TrimStart('/');    // bare path: just remove leading slash
                var byKey = archive.GetEntry(key);
                if (byKey is not null)
                    return byKey;

                var byLeadingSlash = archive.GetEntry("/" + key);
                if (byLeadingSlash is not null)
                    return byLeadingSlash;

                // The whole path as an entry name, without any root stripped.
                var whole = winPath.Replace("\\", "/").TrimStart('/');
                var byWhole = archive.GetEntry(whole);
                if (byWhole is not null)
                    return byWhole;

                // Last-resort match on the filename alone; it can return a different file with the
                // same name elsewhere in the zip.
                var fileName = key.Contains('/') ? key[(key.LastIndexOf('/') + 1)..] : key;
                var byName = archive.GetEntry(fileName);
                if (byName is not null)
                    return byName;

                // One line per MISS, its sample capped so a full-directory refresh does not spam it.
                try
                {
                    // Capped at ResolveLogSampleEntries names, with the rest counted, so a large
                    // zip adds one bounded line per miss.
                    var sample = archive.Entries.Take(ResolveLogSampleEntries).Select(e => e.FullName).ToList();
                    var sampleText = string.Join(" | ", sample);
                    if (archive.Entries.Count > sample.Count)
                        sampleText += $" | ... +{archive.Entries.Count - sample.Count:N0} more";
                    Utilities.LogFile.Append(ResolveLogPath,
                        $"[{DateTime.Now:HH:mm:ss.fff}] MISS tried='{key}' indexKey='{indexItem.Value.Key}' source='{setroot}' totalEntries={archive.Entries.Count} sample=[{sampleText}]\n",
                        ResolveLogMaxBytes);
                }
                catch { /* diagnostics must never poison resolution */ }
            }

            return null;
        }
    }
}
