using Archive.Recovery.Core.Http;
using Archive.Recovery.Core.Providers;
using System.Threading;
using System.Threading.Tasks;

namespace Archive.Recovery.WebDav.Handlers
{
    /// <summary>
    /// Static handler for MOVE: a rename within a repository (server-side copy, then the source is
    /// deleted) or a move to another repository. Checks as <see cref="CopyHandler"/> does, with
    /// the Move capability.
    /// </summary>
    public static class MoveHandler
    {
        public static async Task HandleAsync(IDavRequest req, IDavResponse resp, PathInfo pathInfo,
            VirtualFileSystem vfs, RepositoryRouter router, LockManager lockManager, CancellationToken ct)
        {
            if (pathInfo.IsNotFound || pathInfo.Credential == null)
            {
                resp.StatusCode = 404; return;
            }
            // The server root and repository roots are never moved.
            if (pathInfo.IsRoot || pathInfo.IsRepoRoot)
            {
                resp.StatusCode = 403; return;
            }

            var cred = pathInfo.Credential;
            if (!router.SupportsCapability(cred, RepositoryCapability.Move))
            {
                resp.StatusCode = 403; return;
            }

            var destHeader = req.Headers["Destination"];
            if (string.IsNullOrEmpty(destHeader) || !DavDestination.TryParse(destHeader, out var destAbsolutePath))
            {
                resp.StatusCode = 400; return;
            }

            var destPath = vfs.Parse(destAbsolutePath!);
            destPath = await CasePath.ResolveAsync(destPath, router, destAbsolutePath!, ct);
            destPath = ShortNames.ResolveFromRegistry(destPath, destAbsolutePath!);
            if (destPath.IsNotFound || destPath.Credential == null)
            {
                resp.StatusCode = 409; return;
            }
            // A repository root is no object key, so nothing is moved onto it.
            if (destPath.IsRepoRoot)
            {
                resp.StatusCode = 403; return;
            }

            var directProvider = vfs.Router.GetDirectProvider(cred.repo_name);
            var crossRepo = !string.Equals(destPath.RepoName, pathInfo.RepoName, System.StringComparison.OrdinalIgnoreCase);
            // Another repository must take new files.
            if (crossRepo && !router.SupportsCapability(destPath.Credential, RepositoryCapability.Write))
            {
                resp.StatusCode = 403; return;
            }
            var destProvider = crossRepo ? vfs.Router.GetDirectProvider(destPath.Credential.repo_name) : directProvider;
            if (directProvider == null || destProvider == null)
            {
                resp.StatusCode = 409; return;
            }

            var srcKey = pathInfo.S3Key!;
            var dstKey = destPath.S3Key!;
            var isFolder = false;
            // Other requests see the source as absent while it moves.
            using (ActiveMoveRegistry.Register(srcKey))
            {
                // The move copies what is in the object store: saves still in the write-behind
                // queue go up first.
                if (directProvider.WriteBehind != null)
                {
                    await directProvider.WriteBehind.FlushAsync(null, System.TimeSpan.FromMinutes(10), ct);
                }

                await router.ExecuteWithLockAsync(cred, srcKey, req.Headers["If"], async () =>
                {
                    if (crossRepo)
                    {
                        isFolder = await directProvider.CrossRepoMoveAsync(destProvider, srcKey, dstKey, ct);
                    }
                    else
                    {
                        // Phase 1 moves a single object outright; a folder's keys are copied, and
                        // only when every copy succeeded are the sources deleted.
                        var sourceKeys = await directProvider.PrepareMoveAsync(srcKey, dstKey, ct);
                        isFolder = sourceKeys != null;
                        if (sourceKeys != null)
                        {
                            await directProvider.CopyAllForMoveAsync(sourceKeys, srcKey, dstKey, ct);
                            await directProvider.DeleteSourceAsync(sourceKeys, ct);
                        }
                    }
                    directProvider.ForgetExistence(srcKey);
                    destProvider.ForgetExistence(dstKey);
                    resp.StatusCode = 201;
                }, resp, ct);
            }
            if (resp.StatusCode != 201)
                return;

            var srcRepo = pathInfo.RepoName!;
            var dstRepo = destPath.RepoName!;
            // The client gets its answer before the shell notifications.
            try { resp.Close(); } catch { }
            if (isFolder)
                ShellNotifier.NotifyFolderMoved(srcRepo, srcKey, dstRepo, dstKey);
            else
                ShellNotifier.NotifyFileMoved(srcRepo, srcKey, dstRepo, dstKey);
            ShellNotifier.NotifyMoveComplete(srcRepo, srcKey, dstRepo, dstKey);
        }
    }
}
