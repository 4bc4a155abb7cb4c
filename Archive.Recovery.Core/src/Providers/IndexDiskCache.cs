using System.Text;
using Archive.Recovery.Core.Platform;
using Newtonsoft.Json;

namespace Archive.Recovery.Core.Providers;

/// <summary>
/// On-disk cache of the decompressed repository index, one file per
/// bucket+key, keyed by the object's ETag.
///
/// A cache hit is accepted only when the recorded ETag, length, bucket, and
/// key all match the remote object. Any corrupt, truncated, or incompatible
/// cache file is treated as a miss and deleted, so the cache can only ever
/// degrade to the uncached behavior.
///
/// The format is one gzip stream holding a line of JSON metadata followed by
/// the verbatim JSON document.
/// </summary>
public sealed class IndexDiskCache
{
    /// <summary>
    /// Default size ceiling for the cache directory.
    /// <para>
    /// Pruning removes least-recently-used entries first and never runs
    /// concurrently.
    /// </para>
    /// </summary>
    public const long DefaultMaxBytes = 2L * 1024L * 1024L * 1024L;

    private const int FormatVersion = 1;
    private const string Extension = ".idx.gz";

    /// <summary>Process-wide default instance.</summary>
    private static IndexDiskCache? _default;
    private static readonly object DefaultLock = new();
    public static IndexDiskCache Default
    {
        get { lock (DefaultLock) return _default ??= new IndexDiskCache(
            Path.Combine(new DefaultAppPaths().DataDirectory, "IndexCache"), DefaultMaxBytes); }
        set { lock (DefaultLock) _default = value; }
    }

    /// <summary>Kill switch; when false every read misses and every write is a no-op.</summary>
    public static bool Enabled = true;

    private readonly object _pruneLock = new();
    private readonly string _root;
    private readonly long _maxBytes;

    public IndexDiskCache(string rootDirectory, long maxBytes = DefaultMaxBytes)
    {
        if (string.IsNullOrEmpty(rootDirectory)) throw new ArgumentNullException(nameof(rootDirectory));
        _root = rootDirectory;
        _maxBytes = maxBytes;
    }

    public string RootDirectory => _root;

    /// <summary>
    /// Returns true and sets <paramref name="json"/> to the cached document
    /// only when a cache file exists whose recorded ETag, length, bucket, and
    /// key exactly match the remote object. A successful hit refreshes the
    /// file's last-write time (LRU eviction order).
    /// </summary>
    public bool TryRead(string bucket, string key, string etag, long length, out string? json)
    {
        json = null;
        if (!Enabled || string.IsNullOrEmpty(etag)) return false;
        var path = PathFor(bucket, key);
        if (!File.Exists(path)) return false;
        try
        {
            // Cache file format: a gzip stream holding one JSON metadata line,
            // '\n', then the verbatim index JSON.
            bool valid;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var gz = new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionMode.Decompress))
            using (var reader = new StreamReader(gz, Encoding.UTF8))
            {
                // An empty or missing first line deserializes to null, which fails the check below
                // and counts as a miss.
                var header = JsonConvert.DeserializeObject<Header>(reader.ReadLine() ?? string.Empty);
                // The character count stored with the metadata is compared against
                // the rest of the file, so any truncation (crash mid-write, ENOSPC,
                // manual edit) is detected and treated as a miss rather than
                // silently serving a partial index.
                valid = header is not null
                    && header.v == FormatVersion
                    && string.Equals(header.bucket, bucket, StringComparison.Ordinal)
                    && string.Equals(header.key, key, StringComparison.Ordinal)
                    && string.Equals(header.etag, etag, StringComparison.Ordinal)
                    && header.length == length;
                if (valid)
                {
                    json = reader.ReadToEnd();
                    // Length is counted in UTF-16 chars on both sides, matching json.Length at
                    // write time, so a body cut short by truncation gives a smaller count and a
                    // miss.
                    valid = json.Length == header!.chars;
                }
            }
            // An empty body also counts as a miss, matching Write, which never stores an empty
            // document.
            if (!valid || string.IsNullOrEmpty(json))
            {
                json = null;
                TryDelete(path);
                return false;
            }
            // The hit is still served if the timestamp update fails; the entry just ages out
            // sooner under LRU pruning.
            try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); } catch { }
            return true;
        }
        catch
        {
            json = null;
            TryDelete(path);
            return false;
        }
    }

    /// <summary>
    /// Stores the document by writing a sibling temp file and moving it over
    /// the target, so a concurrent reader never observes a partially written
    /// cache entry. Never throws; a full or unwritable cache silently
    /// degrades to the uncached path.
    /// </summary>
    public void Write(string bucket, string key, string etag, long length, string json)
    {
        if (!Enabled || string.IsNullOrEmpty(etag) || string.IsNullOrEmpty(json)) return;
        try
        {
            EnsureRoot();
            var path = PathFor(bucket, key);
            // A unique temp name per call lets concurrent writers for the same key each build
            // their own file; the last move to complete wins.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            // The metadata header line and the JSON body are wrapped in a single
            // gzip stream to keep the on-disk footprint small.
            using (var fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // Restricted while still empty, before any index data is written into it.
                RestrictToOwner(temp, isDirectory: false);
                using (var gz = new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionLevel.Fastest))
                using (var writer = new StreamWriter(gz, new UTF8Encoding(false)))
                {
                    writer.Write(JsonConvert.SerializeObject(new Header
                    {
                        v = FormatVersion, bucket = bucket, key = key, etag = etag,
                        length = length, chars = json.Length,
                    }));
                    // The header must be a single line because TryRead splits it off with
                    // ReadLine; SerializeObject with default settings emits no raw newlines.
                    writer.Write('\n');
                    writer.Write(json);
                }
            }
            // File.Move without overwrite throws when the target exists; between this delete and
            // the move a reader sees a miss, never a partial file.
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
            // The rename may have replaced an existing file; re-restrict in
            // case the platform preserved the moved file's original mode.
            RestrictToOwner(path, isDirectory: false);
            // Pruning runs after every successful write, so the directory can exceed the ceiling
            // only until the next write.
            Prune();
        }
        catch
        {
            // Best-effort: a failed cache write never aborts index load.
        }
    }

    /// <summary>
    /// Deletes cache files by least-recently-used order until the directory is
    /// within the size ceiling. Also sweeps orphaned temp files from crashed
    /// writes. Never throws.
    /// </summary>
    public int Prune()
    {
        // This lock only serializes pruning within this instance; other processes sharing the
        // directory can still prune at the same time.
        lock (_pruneLock) // single pruner per process; never runs concurrently
        {
            try
            {
                if (!Directory.Exists(_root)) return 0;
                var info = new DirectoryInfo(_root);
                // Orphan temp files always go. The one-hour grace period keeps
                // a concurrent process (or a Write in progress elsewhere) from
                // having its temp file pulled out from under it.
                foreach (var temp in info.GetFiles("*.tmp"))
                    if (temp.LastWriteTimeUtc < DateTime.UtcNow.AddHours(-1)) TryDelete(temp.FullName);
                // Oldest last-write time first; TryRead refreshes that time on a hit, which gives
                // least-recently-used order.
                var files = info.GetFiles("*" + Extension).OrderBy(f => f.LastWriteTimeUtc).ToList();
                var total = files.Sum(f => f.Length);
                int removed = 0;
                foreach (var f in files)
                {
                    // A single entry larger than the ceiling is itself deleted, so the cache may
                    // end up empty.
                    if (total <= _maxBytes) break;
                    // Counted as freed even if the delete fails, so a locked file can leave the
                    // directory over the ceiling until a later prune.
                    total -= f.Length;
                    TryDelete(f.FullName);
                    removed++;
                }
                return removed;
            }
            catch { return 0; }
        }
    }

    /// <summary>Removes every cache file (and the directory when empty). Never throws.</summary>
    public int Clear()
    {
        try
        {
            if (!Directory.Exists(_root)) return 0;
            int removed = 0;
            // Temp files and any other files are removed too, not only cache entries, so the
            // non-recursive directory delete can succeed.
            foreach (var f in Directory.GetFiles(_root))
            {
                TryDelete(f);
                removed++;
            }
            // Fails and is ignored if a subdirectory or an undeletable file remains.
            try { Directory.Delete(_root, recursive: false); } catch { }
            return removed;
        }
        catch { return 0; }
    }

    /// <summary>Total bytes currently held by index json cache files.</summary>
    public long SizeBytes
    {
        get
        {
            try
            {
                // Counts only finished entries; orphaned temp files are not included.
                return Directory.Exists(_root)
                    ? new DirectoryInfo(_root).GetFiles("*" + Extension).Sum(f => f.Length)
                    : 0L;
            }
            catch { return 0L; }
        }
    }

    /// <summary>
    /// Deterministic cache file name for the given bucket+key. SHA-256 rather
    /// than the .NET string hash so the name is stable across processes and
    /// runtime versions; a collision can only ever cost a cache miss, since
    /// the stored bucket+key+ETag are re-verified.
    /// </summary>
    public string PathFor(string bucket, string key)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes((bucket ?? string.Empty) + "\n" + (key ?? string.Empty)));
        var sb = new StringBuilder(40);
        // Only the first 20 of the 32 hash bytes are used, giving a 40-character hex name.
        for (int i = 0; i < 20; i++) sb.Append(hash[i].ToString("x2"));
        return Path.Combine(_root, sb + Extension);
    }

    /// <summary>
    /// Creates the cache directory with owner-only POSIX permissions (rwx------):
    /// the cached documents are decompressed copies of the index, so other
    /// local users must not be able to read or plant files in them.
    /// </summary>
    private void EnsureRoot()
    {
        if (Directory.Exists(_root)) return;
        Directory.CreateDirectory(_root);
        // Created with the default mode first and restricted afterwards; a failure here is ignored
        // by RestrictToOwner.
        RestrictToOwner(_root, isDirectory: true);
    }

    /// <summary>
    /// Missing or locked files are ignored.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    /// <summary>
    /// Best-effort owner-only POSIX permissions for a cache directory or
    /// file; no-op on Windows, never throws.
    /// </summary>
    private static void RestrictToOwner(string path, bool isDirectory)
    {
        if (OperatingSystem.IsWindows()) return;
        try
        {
            // Files get rw------- and directories rwx------; execute is needed on a directory to
            // open files inside it.
            var mode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            if (isDirectory) mode |= UnixFileMode.UserExecute;
            File.SetUnixFileMode(path, mode);
        }
        catch { }
    }

    private sealed class Header
    {
        /// <summary>
        /// Field names are the JSON property names in existing cache files; renaming them turns
        /// every entry into a miss.
        /// </summary>
        public int v;
        public string? bucket;
        public string? key;
        public string? etag;
        public long length;
        public long chars;
    }
}
