using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Providers;
using Archive.Recovery.Core.Utilities;
using Archive.Recovery.Core.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Archive.Recovery.WebDav.Handlers
{
    public static class CopyHandler
    {
        public static async Task HandleAsync(IDavRequest req, IDavResponse resp, PathInfo pathInfo,
            VirtualFileSystem vfs, RepositoryRouter router, CancellationToken ct)
        {
            // Checked first because IsNotFound comes with a null credential, which the steps below
            // would dereference.
            if (pathInfo.IsNotFound || pathInfo.Credential == null)
            {
                resp.StatusCode = 404; return;
            }
            // The server root and repository roots are never copied.
            if (pathInfo.IsRoot || pathInfo.IsRepoRoot)
            {
                resp.StatusCode = 403; return;
            }

            var cred = pathInfo.Credential;

            if (!router.SupportsCapability(cred, RepositoryCapability.Copy))
            {
                resp.StatusCode = 403; return;
            }

            var destHeader = req.Headers["Destination"];
            if (string.IsNullOrEmpty(destHeader))
            {
                resp.StatusCode = 400; return;
            }

            // An unparsable Destination is a bad request, the same as a missing one.
            if (!DavDestination.TryParse(destHeader, out var destAbsolutePath))
            {
                resp.StatusCode = 400; return;
            }

            var destPath = vfs.Parse(destAbsolutePath);
            // Resolve the destination like the source: the server-side copy needs the real object key.
            destPath = await CasePath.ResolveAsync(destPath, router, destAbsolutePath, ct);
            // The destination may not exist yet, so only already-registered short names are
            // resolved, with no lookup in the store.
            destPath = ShortNames.ResolveFromRegistry(destPath, destAbsolutePath);

            // Destination repo unknown.
            if (destPath.IsNotFound || destPath.Credential == null)
            {
                // An unknown destination repo is a conflict, not a missing source.
                resp.StatusCode = 409; return;
            }
            // Copies across repositories are refused; the repo name match ignores case. A
            // repository root is no object key, so it is never a destination either.
            if (!string.Equals(destPath.RepoName, pathInfo.RepoName, System.StringComparison.OrdinalIgnoreCase)
                || destPath.IsRepoRoot)
            {
                resp.StatusCode = 403; return;
            }

            // The copy runs through the repo's direct provider.
            var directProvider = vfs.Router.GetDirectProvider(cred.repo_name);
            if (directProvider == null)
            {
                resp.StatusCode = 409; return;
            }

            // S3 CopyObject is server-side: a source written moments ago may still sit in the
            // write-behind queue, not in the object store yet. Flush first.
            if (directProvider.WriteBehind != null)
            {
                // Waits up to 10 minutes for pending uploads; cancellation of the request ends the
                // wait.
                await directProvider.WriteBehind.FlushAsync(null, System.TimeSpan.FromMinutes(10), ct);
            }

            var srcKey = pathInfo.S3Key!;
            var dstKey = destPath.S3Key!;
            var dstRepo = pathInfo.RepoName!;
            // Copy, answer 201 and close the response, then notify the shell.
            await directProvider.CopyAsync(srcKey, dstKey, ct);
            resp.StatusCode = 201;
            // The client gets its answer before the shell notification, so a slow notifier does
            // not delay it; the engine's later close is ignored if it throws.
            try { resp.Close(); } catch { }
            ShellNotifier.NotifyCopyComplete(dstRepo, dstKey);
        }

    }

    /// <summary>
    /// Resolves a request's <c>Destination</c> header — an absolute http(s) URL or a
    /// root-relative server path — to the root-relative path a route handler sees.
    /// Unencoded spaces and <c>#</c> (which .NET URI parsing truncates) are escaped first.
    /// </summary>
    public static class DavDestination
    {
        public static bool TryParse(string? destinationHeader, out string? absolutePath)
        {
            absolutePath = null;
            if (string.IsNullOrEmpty(destinationHeader))
            {
                return false;
            }

            var value = destinationHeader!.Trim();

            // Names with spaces or '#' may arrive raw and would truncate or fail strict URI parsing.
            value = value.Replace("#", "%23").Replace(" ", "%20");
            if (System.Uri.TryCreate(value, System.UriKind.Absolute, out var abs))
            {
                // Other absolute schemes fall through; on Unix a bare "/path" parses as a file URI
                // and is handled by the root-relative branch.
                if (abs.Scheme == System.Uri.UriSchemeHttp || abs.Scheme == System.Uri.UriSchemeHttps)
                {
                    // Strip the volume prefix, as was done for the request URL.
                    absolutePath = VolumePath.StripIfPrefixed(abs.AbsolutePath);
                    return true;
                }
            }

            if (value.Length > 0 && value[0] == '/')
            {
                var q = value.IndexOf('?');
                // The query is cut off so that only the path reaches routing.
                absolutePath = VolumePath.StripIfPrefixed(q >= 0 ? value.Substring(0, q) : value);
                return true;
            }

            return false;
        }
    }
}
