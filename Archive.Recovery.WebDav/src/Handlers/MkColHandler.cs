using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Archive.Recovery.Core.Http;
using Archive.Recovery.Core.Providers;

namespace Archive.Recovery.WebDav.Handlers
{
    /// <summary>
    /// Static handler for MKCOL. An object store has no folders, so a folder is made by writing
    /// its marker object "key/".
    /// </summary>
    public static class MkColHandler
    {
        public static async Task HandleAsync(IDavRequest req, IDavResponse resp, PathInfo pathInfo, VirtualFileSystem vfs, CancellationToken ct)
        {
            if (pathInfo.IsNotFound || pathInfo.Credential == null)
            {
                resp.StatusCode = 404;
                return;
            }
            // The server root and repository roots always exist.
            if (pathInfo.IsRoot || pathInfo.IsRepoRoot)
            {
                resp.StatusCode = 405;
                return;
            }

            var cred = pathInfo.Credential;
            var provider = vfs.Router.GetDirectProvider(cred.repo_name);
            if (provider == null || !vfs.Router.SupportsCapability(cred, RepositoryCapability.CreateCollection))
            {
                resp.StatusCode = 403;
                return;
            }

            var folderKey = pathInfo.S3Key!.TrimEnd('/');
            // A queued delete of this folder would remove the new marker once it runs.
            if (provider.WriteBehind != null
                && !await provider.WriteBehind.WaitForDeletesAsync(folderKey, WriteBehindQueue.CreateWaitLimit, ct))
            {
                resp.StatusCode = 503;
                resp.AddHeader("Retry-After", "5");
                return;
            }

            // A folder exists when its marker does or when anything is stored under it; a file at
            // the key itself is an existing resource too.
            if (await provider.ExistsAsync(folderKey + "/", ct) || await provider.ExistsAsync(folderKey, ct)
                || (await provider.GetListingAsync(folderKey, ct)).Count > 0)
            {
                resp.StatusCode = 405;
                return;
            }

            await provider.PutAsync(folderKey + "/", Stream.Null, "application/x-directory", ct);
            resp.StatusCode = 201;
            ShellNotifier.NotifyFolderCreated(pathInfo.RepoName!, folderKey);
        }
    }
}
