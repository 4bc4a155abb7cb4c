using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Providers;
using Archive.Recovery.Core.Utilities;

namespace Archive.Recovery.WebDav;

/// <summary>
/// Resolves the case of a requested path against the keys actually stored in S3.
///
/// S3 is case-sensitive while Windows and macOS clients are not, so a request whose case differs
/// from the stored key would otherwise miss with 404 even though the object is there.
///
/// The exact key stays a single existence check away, since it is the common case. Only a miss pays
/// for listings, and every listed name is remembered so later lookups underneath it reuse them.
/// </summary>
public static class CasePath
{
    /// <summary>
    /// Unit separator: it cannot occur in a repository name or key, so repo and path never run
    /// together.
    /// </summary>
    private static readonly char Sep = '\x1f';
    private static readonly ConcurrentDictionary<string, string> Cache = new(StringComparer.Ordinal);
    private const int CacheCapacity = 50000;

    private static string CacheKey(string repoName, string lowerPath)
        => repoName + Sep + lowerPath;

    private static void Remember(string repoName, string realPath)
    {
        // Crude bound: on reaching capacity the whole cache is dropped rather than evicting
        // entries.
        if (Cache.Count >= CacheCapacity)
            Cache.Clear();
        // Keyed by the lower-cased path, so any casing of a request finds the real stored
        // spelling.
        Cache[CacheKey(repoName, realPath.ToLowerInvariant())] = realPath;
    }

    /// <summary>
    /// Exact match wins. Only when there is none does the first case-insensitive match answer.
    /// The exact tier is checked on every entry, so it wins regardless of listing order.
    /// </summary>
    public static VirtualEntry MatchSegment(List<VirtualEntry> listing, string segment)
    {
        VirtualEntry ignoringCase = null;
        foreach (var entry in listing)
        {
            if (string.IsNullOrEmpty(entry.Name)) continue;
            if (string.Equals(entry.Name, segment, StringComparison.Ordinal))
                return entry;
            if (ignoringCase == null && string.Equals(entry.Name, segment, StringComparison.OrdinalIgnoreCase))
                ignoringCase = entry;
        }
        return ignoringCase;
    }

    /// <summary>Test seam: empties the process-wide cache.</summary>
    public static void ClearCacheForTests() => Cache.Clear();

    public static async Task<PathInfo> ResolveAsync(
        PathInfo pathInfo,
        RepositoryRouter router,
        string escapedRequestPath,
        CancellationToken ct)
    {
        // Root and repository-root paths have no key to correct.
        if (pathInfo == null || pathInfo.IsNotFound || pathInfo.IsRoot || pathInfo.IsRepoRoot)
            return pathInfo;
        if (pathInfo.Credential == null || string.IsNullOrEmpty(pathInfo.S3Key))
            return pathInfo;

        var provider = router.GetDirectProvider(pathInfo.RepoName);
        if (provider == null) return pathInfo;

        var requested = pathInfo.S3Key.TrimEnd('/');
        if (requested.Length == 0) return pathInfo;

        var lowerRequested = requested.ToLowerInvariant();
        var cacheKey = CacheKey(pathInfo.RepoName, lowerRequested);
        // A cached spelling equal to the request skips both the existence check and the listings.
        // Another spelling is taken only when the exact key is missing, since two keys may differ
        // only in case; the walk below then finds it in the cache again.
        if (Cache.TryGetValue(cacheKey, out var known) && string.Equals(known, requested, StringComparison.Ordinal))
            return pathInfo;

        try
        {
            if (await provider.ExistsAsync(pathInfo.S3Key, ct))
            {
                Remember(pathInfo.RepoName, requested);
                return pathInfo;
            }
        }
        catch
        {
            // A transient failure is not a miss, and it must not turn into one.
            return pathInfo;
        }

        // Walks one segment at a time, listing each real parent, so a mismatch at any depth is
        // corrected.
        var segments = requested.Split('/');
        var realPrefix = string.Empty;
        var lowerPrefix = string.Empty;
        var resolved = 0;

        for (int i = 0; i < segments.Length; i++)
        {
            var lowerCandidate = (lowerPrefix.Length == 0 ? "" : lowerPrefix + "/") + segments[i].ToLowerInvariant();
            // A prefix cached by an earlier listing resolves this segment with no provider call.
            if (!Cache.TryGetValue(CacheKey(pathInfo.RepoName, lowerCandidate), out var realSegment))
            {
                List<VirtualEntry> listing;
                try
                {
                    listing = await provider.GetListingAsync(realPrefix, ct);
                }
                catch
                {
                    // A failed listing ends the walk; the segments resolved so far are still used.
                    break;
                }

                foreach (var entry in listing)
                {
                    if (!string.IsNullOrEmpty(entry.Name))
                        Remember(
                            pathInfo.RepoName,
                            (realPrefix.Length == 0 ? "" : realPrefix + "/") + entry.Name);
                }

                var match = MatchSegment(listing, segments[i]);
                // No case-insensitive match: the rest of the path is kept as requested.
                if (match == null) break;
                realSegment = (realPrefix.Length == 0 ? "" : realPrefix + "/") + match.Name;
            }

            realPrefix = realSegment;
            lowerPrefix = lowerCandidate;
            resolved = i + 1;
        }

        // Nothing resolved means nothing can be rewritten.
        if (resolved == 0) return pathInfo;

        var realKey = realPrefix;
        // Unresolved tail segments keep their requested case, e.g. "Docs/x/y" with only "docs"
        // found gives "docs/x/y".
        for (int i = resolved; i < segments.Length; i++)
            realKey += "/" + segments[i];

        // Every segment matched exactly, yet the existence check missed; the request is left
        // unchanged.
        if (string.Equals(realKey, requested, StringComparison.Ordinal))
            return pathInfo;

        Remember(pathInfo.RepoName, realKey);
        // Also cache under the requested lower-case path, in case it differs from the real key
        // lowered.
        Cache[cacheKey] = realKey;
        return Apply(pathInfo, requested, realKey, escapedRequestPath);
    }

    private static PathInfo Apply(PathInfo pathInfo, string requested, string realKey, string escapedRequestPath)
    {
        if (string.Equals(realKey, requested, StringComparison.Ordinal))
            return pathInfo;

        MessageHelper.WriteMessage(
            $"[CasePath] {requested} -> {realKey}", false, true);
        DiagnosticLog.Add("WebDAV", "case-fix", $"{requested} -> {realKey}");
        return pathInfo.WithResolvedAlias(realKey, escapedRequestPath);
    }
}
