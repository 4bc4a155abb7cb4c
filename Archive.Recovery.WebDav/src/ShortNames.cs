using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Providers;
using Archive.Recovery.Core.Utilities;

namespace Archive.Recovery.WebDav;

/// <summary>
/// Short-name aliasing: a path-length fallback for clients that cannot open paths
/// longer than their path budget.
///
/// State-free: an alias is the leaf's stem cut to fit, a <c>~</c>, the first
/// <see cref="DigestLength"/> hex characters of an MD5 digest of the real leaf and
/// the original extension. It is derived from the real filename on demand, so it is
/// stable across restarts and machines with no alias table on disk.
///
/// A registry, populated while re-listing a parent, resolves an alias without a
/// provider call; on a registry miss the parent is listed again and the aliases
/// recomputed. A miss leaves the path as requested.
/// </summary>
public static class ShortNames
{
    /// <summary>Number of hex characters of the digest in an alias.</summary>
    public const int DigestLength = 8;

    // Floor: the digest plus the '~' plus one real character.
    public const int MinAliasLength = DigestLength + 2;

    // Beyond this length a trailing dot segment is treated as part of the name.
    private const int MaxExtensionLength = 12;

    // Cap on remembered aliases; when reached the registry is cleared, and a bare
    // GET then re-lists the parent and recomputes.
    private const int RegistryCapacity = 20000;

    private const char Sep = '\x1f';

    private static readonly ConcurrentDictionary<string, string> Registry = new(StringComparer.Ordinal);

    /// <summary>
    /// Alias for a leaf name under a length budget.
    ///
    /// Returns null when the budget is below <see cref="MinAliasLength"/> or cannot
    /// hold even the digest and punctuation.
    /// </summary>
    public static string BuildAlias(string realLeaf, int maxAliasLength)
    {
        // A budget under 10 cannot hold the digest, the '~' and one stem character.
        if (string.IsNullOrEmpty(realLeaf) || maxAliasLength < MinAliasLength)
            return null;

        var extension = ExtensionOf(realLeaf);
        // The digest covers the whole real leaf, extension included, so names that differ only in
        // extension get different aliases.
        var digest = Digest(realLeaf);

        // What is left after the '~', the digest and the extension goes to the stem.
        var budget = maxAliasLength - 1 - DigestLength - extension.Length;
        if (budget < 1)
        {
            // The extension alone overflows the budget: alias by the whole name.
            extension = string.Empty;
            budget = maxAliasLength - 1 - DigestLength;
            if (budget < 1) return null;
        }

        var stem = extension.Length > 0
            ? realLeaf.Substring(0, realLeaf.Length - extension.Length)
            : realLeaf;
        if (stem.Length > budget) stem = stem.Substring(0, budget);
        // Trailing spaces and dots are trimmed because Windows shells drop them from names.
        stem = stem.TrimEnd(' ', '.');
        // A stem trimmed to nothing becomes "_" so the alias never starts with '~'.
        if (stem.Length == 0) stem = "_";

        return stem + "~" + digest + extension;
    }

    public static bool LooksLikeAlias(string leaf)
    {
        if (string.IsNullOrEmpty(leaf)) return false;
        var extension = ExtensionOf(leaf);
        var bodyEnd = leaf.Length - extension.Length;
        var tilde = bodyEnd - DigestLength - 1;
        // Requires at least one character before '~', matching what BuildAlias produces.
        if (tilde < 1 || leaf[tilde] != '~') return false;
        for (int i = tilde + 1; i < bodyEnd; i++)
        {
            char c = leaf[i];
            // Upper-case hex only, as Digest emits "X2"; a lower-case digest is not treated as an
            // alias.
            if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F'))) return false;
        }
        return true;
    }

    /// <summary>
    /// The file's own extension, kept visible in the alias. Empty when there is no
    /// plausible one: no dot, a leading dot, or a segment too long or containing a space.
    /// </summary>
    private static string ExtensionOf(string name)
    {
        var dot = name.LastIndexOf('.');
        // A leading dot (".gitignore") is a name, not an extension.
        if (dot <= 0) return string.Empty;
        var extension = name.Substring(dot);
        if (extension.Length > MaxExtensionLength || extension.IndexOf(' ') >= 0)
            return string.Empty;
        return extension;
    }

    private static string Digest(string realLeaf)
    {
        using (var md5 = MD5.Create())
        {
            var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(realLeaf));
            var sb = new StringBuilder(DigestLength);
            // 8 hex characters come from the first 4 digest bytes.
            for (int i = 0; i < DigestLength / 2; i++) sb.Append(bytes[i].ToString("X2"));
            return sb.ToString();
        }
    }

    private static string RegistryKey(string repoName, string parentKey, string alias)
        => repoName + Sep + parentKey + Sep + alias;

    public static void Register(string repoName, string parentKey, string alias, string realLeaf)
    {
        // On reaching capacity the registry is cleared rather than evicted; lookups fall back to
        // re-listing.
        if (Registry.Count >= RegistryCapacity) Registry.Clear();
        Registry[RegistryKey(repoName, parentKey, alias)] = realLeaf;
    }

    public static bool TryGetReal(string repoName, string parentKey, string alias, out string realLeaf)
        => Registry.TryGetValue(RegistryKey(repoName, parentKey, alias), out realLeaf);

    /// <summary>Test seam: reset the process-global registry between cases.</summary>
    public static void ClearRegistryForTests() => Registry.Clear();

    /// <summary>
    /// In-memory lookup: rewrite an alias leaf to its real key from the registry
    /// without touching the provider.
    /// </summary>
    public static PathInfo ResolveFromRegistry(PathInfo pathInfo, string escapedRequestPath)
    {
        if (pathInfo == null || pathInfo.IsNotFound || pathInfo.IsRoot || pathInfo.IsRepoRoot)
            return pathInfo;
        if (pathInfo.Credential == null || string.IsNullOrEmpty(pathInfo.S3Key))
            return pathInfo;
        // Folder keys are never aliased; only file leaves are.
        if (pathInfo.S3Key.EndsWith("/", StringComparison.Ordinal)) return pathInfo;

        var key = pathInfo.S3Key;
        var slash = key.LastIndexOf('/');
        var leaf = slash >= 0 ? key.Substring(slash + 1) : key;
        if (!LooksLikeAlias(leaf)) return pathInfo;

        var parentKey = slash >= 0 ? key.Substring(0, slash) : string.Empty;
        if (!TryGetReal(pathInfo.RepoName, parentKey, leaf, out var realLeaf))
            return pathInfo;

        var realKey = string.IsNullOrEmpty(parentKey) ? realLeaf : parentKey + "/" + realLeaf;
        return pathInfo.WithResolvedAlias(realKey, escapedRequestPath);
    }

    public static async Task<PathInfo> ResolveAsync(PathInfo pathInfo, RepositoryRouter router, int pathBudget, string escapedRequestPath, CancellationToken ct)
    {
        // Profiles with budget 0 do no alias work at all.
        if (pathBudget <= 0) return pathInfo;
        if (pathInfo == null || pathInfo.IsNotFound || pathInfo.IsRoot || pathInfo.IsRepoRoot)
            return pathInfo;
        if (pathInfo.Credential == null || string.IsNullOrEmpty(pathInfo.S3Key))
            return pathInfo;
        if (pathInfo.S3Key.EndsWith("/", StringComparison.Ordinal)) return pathInfo;

        var key = pathInfo.S3Key;
        var slash = key.LastIndexOf('/');
        var leaf = slash >= 0 ? key.Substring(slash + 1) : key;
        if (!LooksLikeAlias(leaf)) return pathInfo;

        var parentKey = slash >= 0 ? key.Substring(0, slash) : string.Empty;
        string realLeaf;

        if (!TryGetReal(pathInfo.RepoName, parentKey, leaf, out realLeaf))
        {
            var provider = router.GetDirectProvider(pathInfo.RepoName);
            if (provider == null) return pathInfo;

            // An object stored under the alias name itself is served as is.
            try
            {
                // Checked before re-listing so a real object whose name merely looks like an alias
                // takes precedence.
                var aliasMeta = await provider.GetMetadataAsync(key, ct);
                if (aliasMeta != null)
                {
                    return pathInfo;
                }
            }
            catch
            {
                // A metadata failure leaves the path untouched rather than guessing at an alias.
                return pathInfo;
            }

            // List the parent and find the matching alias.
            realLeaf = await MatchByRelistingAsync(provider, pathInfo.RepoName, parentKey, leaf, pathBudget, ct);
            if (realLeaf == null) return pathInfo;
        }

        var realKey = string.IsNullOrEmpty(parentKey) ? realLeaf : parentKey + "/" + realLeaf;
        MessageHelper.WriteMessage($"[ShortName] {leaf} -> {realLeaf}", false, true);
        return pathInfo.WithResolvedAlias(realKey, escapedRequestPath);
    }

    /// <summary>Registry miss: list the parent and re-register, short-circuiting on match.</summary>
    private static async Task<string> MatchByRelistingAsync(
        S3DirectProvider provider, string repoName, string parentKey, string alias, int pathBudget, CancellationToken ct)
    {
        try
        {
            // E.g. repo "r", parent "a/b" gives "/r/a/b/", length 7; a budget of 259 leaves 252
            // for the alias.
            var parentDecodedLength = ("/" + repoName + "/" + (string.IsNullOrEmpty(parentKey) ? "" : parentKey + "/")).Length;
            var maxAliasLength = pathBudget - parentDecodedLength;
            if (maxAliasLength < MinAliasLength) return null;

            var listing = await provider.GetListingAsync(parentKey, ct);
            foreach (var entry in listing)
            {
                if (entry.IsDirectory || string.IsNullOrEmpty(entry.Name)) continue;
                // Names that already fit the budget were never aliased, so they are skipped.
                if (parentDecodedLength + entry.Name.Length <= pathBudget) continue;
                var candidate = BuildAlias(entry.Name, maxAliasLength);
                if (candidate == null) continue;
                // Every alias built is registered, not only the match, so later requests in this
                // folder skip the listing.
                Register(repoName, parentKey, candidate, entry.Name);
                if (string.Equals(candidate, alias, StringComparison.Ordinal))
                    return entry.Name;
            }
        }
        catch (Exception ex)
        {
            // A failed listing is logged and treated as no match.
            MessageHelper.WriteMessage($"[ShortName] Alias resolution failed for '{alias}': {ex.Message}", false, true);
        }
        return null;
    }
}
