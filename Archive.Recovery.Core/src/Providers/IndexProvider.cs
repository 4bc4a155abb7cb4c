/*
 * Presents a shared dictionary of index entries as a folder tree by splitting each key into '/'
 * segments after normalizing separators. GetListing scans every entry and keeps those deeper than
 * the requested path, turning the next segment into a file or a directory. TryResolve scans the
 * same dictionary for a case-insensitive match on the whole normalized path, and GetFileInfo
 * builds on it.
 */
using System.Collections.Concurrent;
using Archive.Recovery.Core.Models;

namespace Archive.Recovery.Core.Providers;

/// <summary>
/// Serves the repository index as a virtual file tree.
/// <para/>
/// Every operation below is a pure lookup over the in-memory index; none of
/// them touch S3.
/// </summary>
public class IndexProvider
{
    /// <summary>
    /// Held by reference, so entries the caller adds or removes later appear in subsequent lookups.
    /// </summary>
    private readonly ConcurrentDictionary<string, IndexInformation> _index;
    private readonly string _machineId;
    private readonly string _repoName;

    public IndexProvider(string repoName, string machineId, ConcurrentDictionary<string, IndexInformation> index)
    {
        _repoName = repoName;
        _machineId = machineId;
        _index = index;
    }

    /// <summary>Returns the immediate children of a virtual directory.</summary>
    public List<VirtualEntry> GetListing(string virtualPath)
    {
        var normalized = NormalizePath(virtualPath);
        // An empty or "/" path gives zero segments, so every entry matches and the root listing
        // shows the top-level names.
        var segments = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var results = new List<VirtualEntry>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var kv in _index)
        {
            var entryPath = NormalizePath(kv.Key);
            var entrySegments = entryPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (!PathStartsWith(entrySegments, segments)) continue;
            // Listing "a": key "a/d.txt" has 2 segments, so it becomes file "d.txt"; key
            // "a/b/c.txt" has 3, so it becomes directory "b".
            if (entrySegments.Length == segments.Length + 1)
            {
                var name = entrySegments[^1];
                // One case-insensitive set covers files and directories, so names differing only
                // by case appear once, in dictionary enumeration order.
                if (!seen.Add(name)) continue;
                results.Add(VirtualEntry.File(name, $"{virtualPath.TrimEnd('/')}/{name}", kv.Key, kv.Value.SizeOnDisk, kv.Value.LastUpdate));
            }
            else if (entrySegments.Length > segments.Length + 1)
            {
                var dirName = entrySegments[segments.Length];
                if (!seen.Add(dirName)) continue;
                results.Add(VirtualEntry.Directory(dirName, $"{virtualPath.TrimEnd('/')}/{dirName}"));
            }
        }

        return results;
    }

    /// <summary>Resolves a full virtual path to its index entry; false when absent.</summary>
    public bool TryResolve(string virtualPath, out KeyValuePair<string, IndexInformation>? result)
    {
        var normalized = NormalizePath(virtualPath);
        // Linear scan per lookup; if two keys normalize to the same path, whichever is enumerated
        // first wins.
        foreach (var kv in _index)
        {
            if (string.Equals(NormalizePath(kv.Key), normalized, StringComparison.OrdinalIgnoreCase))
            {
                result = kv;
                return true;
            }
        }
        result = null;
        return false;
    }

    /// <summary>Resolves a virtual file path to its size/modified metadata for read/prepare operations.</summary>
    public VirtualEntry? GetFileInfo(string virtualPath)
    {
        if (!TryResolve(virtualPath, out var entry) || entry is null) return null;
        var (key, ind) = entry.Value;
        var name = key.LastIndexOf('/') is >= 0 and var i ? key[(i + 1)..] : key;
        return VirtualEntry.File(name, virtualPath, key, ind.SizeOnDisk, ind.LastUpdate);
    }

    /// <summary>
    /// Example: "\\?\C:\x\" loses its prefix, becomes "C:/x/", then trims to "C:/x".
    /// </summary>
    private static string NormalizePath(string path)
        => path.Replace(@"\\?\", "").Replace(@"\", "/").Trim('/');

    private static bool PathStartsWith(string[] entrySegments, string[] prefixSegments)
    {
        // An entry equal to the prefix itself is excluded, so a listing never includes the listed
        // path.
        if (entrySegments.Length <= prefixSegments.Length) return false;
        for (var i = 0; i < prefixSegments.Length; i++)
        {
            if (!string.Equals(entrySegments[i], prefixSegments[i], StringComparison.OrdinalIgnoreCase))
                return false;
        }
        return true;
    }
}
