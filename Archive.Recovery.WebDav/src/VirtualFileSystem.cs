using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Providers;
using Archive.Recovery.Core.Http;
using System;
using System.Text;
using System.Threading;

namespace Archive.Recovery.WebDav
{
    /// <summary>
    /// Maps a user-visible WebDAV virtual path to an S3 object key in the current repo.
    /// </summary>
    public class VirtualFileSystem
    {
        private readonly RepositoryRouter _router;

        public const string ServerRoot = "/";

        public VirtualFileSystem(RepositoryRouter router)
        {
            _router = router;
        }

        public PathInfo Parse(string urlPath)
        {
            // Leading and trailing slashes are dropped and empty segments skipped, so "/", "" and
            // "//" all parse as the server root and "/repo//a" reads as "/repo/a".
            var segments = urlPath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);

            if (segments.Length == 0)
            {
                return new PathInfo { IsRoot = true };
            }

            // First segment MUST be a repo_name — it must exist in credentials.
            var repoSegment = Uri.UnescapeDataString(segments[0]);
            // An unknown first segment is answered as not-found rather than as a folder, so the
            // root lists only repositories with credentials.
            if (!_router.TryGetCredential(repoSegment, out var cred))
            {
                return new PathInfo { IsNotFound = true };
            }

            // A bare repo segment is the repo root; S3Key and Segments stay null, and IsDirectory
            // still holds through IsRepoRoot.
            if (segments.Length == 1)
            {
                return new PathInfo
                {
                    Credential = cred,
                    IsRepoRoot = true,
                    RepoName = repoSegment,
                };
            }

            // Remaining segments form the S3 key (with leading '/' conceptually).
            var s3Segments = new string[segments.Length - 1];
            Array.Copy(segments, 1, s3Segments, 0, s3Segments.Length);
            for (int i = 0; i < s3Segments.Length; i++)
            {
                // One unescape only — URLs arrive single-encoded (%20).
                s3Segments[i] = Uri.UnescapeDataString(s3Segments[i]);
            }

            // A trailing slash is lost by the split, so a key parsed here never ends in "/" and
            // IsDirectory stays false for it.
            var s3Key = string.Join("/", s3Segments);
            return new PathInfo
            {
                Credential = cred,
                RepoName = repoSegment,
                S3Key = s3Key,
                Segments = s3Segments,
            };
        }

        /// <summary>
        /// An empty or null key yields the repo folder href with a trailing slash, e.g. ("my repo",
        /// "") gives "/my%20repo/".
        /// </summary>
        public string BuildHref(string repoName, string s3Key)
        {
            if (string.IsNullOrEmpty(s3Key))
            {
                return "/" + Uri.EscapeDataString(repoName) + "/";
            }

            // The repo name and each key segment are escaped separately, so "/" in the key stays a
            // path separator while "/" inside the repo name becomes %2F.
            return "/" + Uri.EscapeDataString(repoName) + "/" + EscapePath(s3Key);
        }

        /// <summary>Escape a repo/S3 path for use as a URI segment path (reused by engine + multistatus).</summary>
        public static string EscapePath(string s3Key)
        {
            // Splitting on '/' keeps empty segments, so leading, trailing and doubled slashes pass
            // through unchanged; "a b/c#" gives "a%20b/c%23".
            var escaped = s3Key.Split('/');
            for (int i = 0; i < escaped.Length; i++)
            {
                escaped[i] = Uri.EscapeDataString(escaped[i]);
            }
            return string.Join("/", escaped);
        }

        public RepositoryRouter Router => _router;
    }

    public class PathInfo
    {
        public bool IsRoot { get; set; }
        public bool IsRepoRoot { get; set; }
        public bool IsNotFound { get; set; }
        public string? RepoName { get; set; }
        public Credential? Credential { get; set; }
        public string? S3Key { get; set; }
        public string[]? Segments { get; set; }

        /// <summary>The request's href as it appeared on the wire, for echoing in MULTISTATUS. Null ⇒ build canonically.</summary>
        public string? RequestHref { get; private set; }

        /// <summary>
        /// A copy naming a resolved short-name alias: the routing position moves to the real
        /// key (uploads must land on the long name, not regrow the alias) while the href stays
        /// the request's own text — Windows matches responses against what it asked for.
        /// </summary>
        public PathInfo WithResolvedAlias(string realS3Key, string escapedRequestPath)
        {
            // With an empty real key the routing segments fall back to the current key, while
            // S3Key itself still takes the empty value.
            var segments = (string.IsNullOrEmpty(realS3Key) ? S3Key : realS3Key)
                .Split('/', StringSplitOptions.RemoveEmptyEntries);
            return new PathInfo
            {
                Credential = Credential,
                RepoName = RepoName,
                S3Key = realS3Key,
                Segments = segments,
                RequestHref = escapedRequestPath,
            };
        }

        /// <summary>
        /// Only the roots and keys ending in "/" count as directories; Parse never yields such a
        /// key, so a plain parsed path reads as a file.
        /// </summary>
        public bool IsDirectory => IsRoot || IsRepoRoot || (Segments != null && S3Key != null && S3Key.EndsWith("/"));
    }

    /// <summary>
    /// Client-visible volume path prefix. Per request: AsyncLocal, never a server property.
    /// </summary>
    public static class VolumePath
    {
        /// <summary>
        /// AsyncLocal keeps the prefix per request flow, so concurrent requests in different
        /// volumes never see each other's prefix.
        /// </summary>
        private static readonly AsyncLocal<string?> CurrentNameLocal = new AsyncLocal<string?>();
        private static readonly AsyncLocal<string?> CurrentPrefixLocal = new AsyncLocal<string?>();

        public static string? CurrentName => CurrentNameLocal.Value;

        /// <summary>
        /// Unprefixed requests read an empty string, never null, which lets Emit test the length
        /// directly.
        /// </summary>
        public static string CurrentPrefix => CurrentPrefixLocal.Value ?? string.Empty;

        /// <summary>Begin a request in the given volume; (null, null) for an unprefixed request.</summary>
        public static void BeginRequest(string? volumeName, string? escapedPrefix)
        {
            CurrentNameLocal.Value = volumeName;
            // A null prefix is stored as empty, matching what CurrentPrefix reports.
            CurrentPrefixLocal.Value = escapedPrefix ?? string.Empty;
        }

        public static string EscapedPrefixFor(string volumeName)
            => "/" + Uri.EscapeDataString(volumeName);

        /// <summary>
        /// Request side. "/<volume>", "/<volume>/", or "/<volume>/..." ⇒ the remainder with
        /// the unprefixed root at "/". Any other first segment (a repo browse) is
        /// not-ours + false, so the flat surface keeps working. Input is escaped and the
        /// stripped output stays escaped. The volume name is compared case-insensitively.
        /// </summary>
        public static bool TryStrip(string? volumeName, string? escapedPath,
            out string? stripped, out string? escapedPrefix)
        {
            stripped = null;
            escapedPrefix = null;
            if (string.IsNullOrEmpty(volumeName)
                || string.IsNullOrEmpty(escapedPath)
                || escapedPath![0] != '/')
            {
                return false;
            }

            var next = escapedPath.IndexOf('/', 1);
            // With no second slash the whole remainder is the first segment, e.g. "/vol" gives
            // "vol" and "/vol/a" gives "vol".
            var firstEscaped = next < 0 ? escapedPath.Substring(1) : escapedPath.Substring(1, next - 1);
            // A path starting "//" has an empty first segment and is never taken for the volume.
            if (firstEscaped.Length == 0)
            {
                return false;
            }
            string first;
            try
            {
                // Malformed escapes make the unescape throw; such a path is treated as not in the
                // volume rather than failing the request.
                first = Uri.UnescapeDataString(firstEscaped);
            }
            catch
            {
                return false;
            }
            if (!string.Equals(first, volumeName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The remainder keeps its leading slash and stays escaped: "/vol/a%20b" becomes
            // "/a%20b", and "/vol" or "/vol/" becomes "/".
            stripped = next < 0 ? "/" : escapedPath.Substring(next);
            escapedPrefix = EscapedPrefixFor(volumeName);
            return true;
        }

        /// <summary>Response side: absolute path -> client form with the current prefix; relative paths pass unchanged.</summary>
        public static string Emit(string? path)
        {
            var prefix = CurrentPrefix;
            if (prefix.Length == 0 || string.IsNullOrEmpty(path))
            {
                // With no prefix, or an empty or null path, the value is returned as given, null
                // included.
                return path!;
            }

            if (path![0] != '/')
            {
                return path;
            }

            // Prefix and path are concatenated as they are, so both must already be escaped;
            // "/vol" + "/repo/a" gives "/vol/repo/a".
            return prefix + path;
        }

        /// <summary>
        /// Strips the current volume prefix from an escaped path such as a Destination header.
        /// Pass-through when unprefixed.
        /// </summary>
        public static string StripIfPrefixed(string escapedPath)
        {
            var name = CurrentName;
            if (string.IsNullOrEmpty(name))
            {
                return escapedPath;
            }
            // A Destination outside the current volume passes through unchanged and is then parsed
            // as a flat repo path.
            return TryStrip(name, escapedPath, out var stripped, out _) ? stripped! : escapedPath;
        }

        /// <summary>Hands the handler a copy with the volume stripped from its URL.</summary>
        public sealed class StrippedRequest : IDavRequest
        {
            private readonly IDavRequest _inner;
            private readonly Uri _url;

            public StrippedRequest(IDavRequest inner, string strippedEscapedPath)
            {
                _inner = inner;
                var original = inner.Url;
                // Scheme and authority come from the original URL and the query is kept; only the
                // path is swapped for the stripped one.
                _url = new Uri(original.GetLeftPart(UriPartial.Authority) + strippedEscapedPath + original.Query,
                    UriKind.Absolute);
            }

            public string HttpMethod => _inner.HttpMethod;
            public Uri Url => _url;
            public System.Collections.Specialized.NameValueCollection Headers => _inner.Headers;
            public System.IO.Stream InputStream => _inner.InputStream;
            public string? ContentType => _inner.ContentType;
            public System.Text.Encoding? ContentEncoding => _inner.ContentEncoding;
            public long ContentLength64 => _inner.ContentLength64;
        }
    }

}
