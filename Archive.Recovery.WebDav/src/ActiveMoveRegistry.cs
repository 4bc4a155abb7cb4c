namespace Archive.Recovery.WebDav;

/// <summary>
/// Tracks prefixes of S3 keys that are the source of an in-flight move, so that other
/// requests can tell whether a key lies under one. Registering returns a handle whose
/// disposal removes the prefix again.
///
/// Keyed by normalised S3 key prefix (slashes trimmed, one trailing slash added),
/// compared case-insensitively.
/// </summary>
internal static class ActiveMoveRegistry
{
    /// <summary>
    /// A prefix registered twice is stored once, so the first disposal ends both registrations.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> _prefixes = new(
        System.StringComparer.OrdinalIgnoreCase);
    private static readonly object _sync = new();

    public static System.IDisposable Register(string s3Key)
    {
        var normalized = Normalize(s3Key);
        lock (_sync)
        {
            _prefixes.Add(normalized);
        }
        return new Registration(normalized);
    }

    public static bool IsUnderActiveMove(string s3Key)
    {
        if (string.IsNullOrEmpty(s3Key)) return false;
        var normalized = Normalize(s3Key);
        lock (_sync)
        {
            foreach (var p in _prefixes)
            {
                // Both sides carry a trailing slash, so "a/b/" matches "a/b/c/" but not "a/bc/".
                if (normalized.StartsWith(p, System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// "/photos/2020" and "photos/2020/" both become "photos/2020/"; an empty key becomes "/".
    /// </summary>
    private static string Normalize(string s3Key)
        => s3Key.Trim('/') + "/";

    private sealed class Registration : System.IDisposable
    {
        private readonly string _key;
        /// <summary>
        /// Not synchronised; concurrent Dispose calls on one handle may both remove, which is
        /// harmless for a set.
        /// </summary>
        private bool _disposed;
        public Registration(string key)
        {
            _key = key;
        }
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            lock (_sync)
            {
                _prefixes.Remove(_key);
            }
        }
    }
}
