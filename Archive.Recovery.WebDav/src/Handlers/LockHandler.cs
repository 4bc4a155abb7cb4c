using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Archive.Recovery.Core.Http;
using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Providers;

namespace Archive.Recovery.WebDav.Handlers
{
    /// <summary>
    /// Static handler for LOCK. On S3Direct repositories the lock is taken on the server through
    /// the lock manager (an auto-lock, or the user's own held lock borrowed) and handed to the
    /// client as an opaquelocktoken, which UNLOCK and the If header checks honour. Other
    /// repositories have no locks and get the same answer without one.
    /// </summary>
    public static class LockHandler
    {
        /// <summary>Timeout given for repositories without server locks.</summary>
        private const int UnmanagedTimeoutSeconds = 600;

        public static async Task HandleAsync(IDavRequest req, IDavResponse resp, PathInfo pathInfo, LockManager lockManager, CancellationToken ct)
        {
            if (pathInfo.IsNotFound || pathInfo.Credential == null)
            {
                resp.StatusCode = 404;
                return;
            }

            string body;
            using (var reader = new StreamReader(req.InputStream))
            {
                body = await reader.ReadToEndAsync(ct);
            }
            var ifHeader = req.Headers["If"];
            // A LOCK without a body but with the token in If is a refresh.
            var refresh = string.IsNullOrWhiteSpace(body) && !string.IsNullOrEmpty(ifHeader);
            var cred = pathInfo.Credential;

            if (cred.repo_type != Credential.RepositoryType.S3Direct || string.IsNullOrEmpty(pathInfo.S3Key))
            {
                var token = refresh ? UnlockHandler.ExtractLockToken(ifHeader)! : NewToken();
                WriteLockAnswer(resp, token, UnmanagedTimeoutSeconds);
                return;
            }

            LockEntry? entry;
            if (refresh)
            {
                if (!lockManager.ValidateLockToken(cred.repo, pathInfo.S3Key, ifHeader!, out entry))
                {
                    resp.StatusCode = 412;
                    return;
                }
                await lockManager.RenewLockAsync(entry, ct);
            }
            else
            {
                try
                {
                    // Kept (not disposed) until UNLOCK: disposing would release it now.
                    entry = (await lockManager.TryAcquireAutoLockAsync(cred, pathInfo.S3Key, 3, ct)).Entry;
                }
                catch (LockConflictException ex)
                {
                    RepositoryRouter.WriteLockConflictResponse(resp, ex.LockEntry);
                    return;
                }
                // A lock handed back while the lock service is unreachable is kept here, so the
                // client's token is honoured until UNLOCK.
                if (lockManager.GetHeldLock(cred.repo, pathInfo.S3Key) == null)
                    lockManager.RegisterLock(entry);
                entry.WebDavLockToken ??= NewToken();
                ShellNotifier.NotifyFileLockChanged(pathInfo.RepoName!, pathInfo.S3Key);
            }

            var remaining = (int)Math.Max(0, (entry.ExpiresAt - DateTime.UtcNow).TotalSeconds);
            WriteLockAnswer(resp, entry.WebDavLockToken ?? UnlockHandler.ExtractLockToken(ifHeader)!, remaining);
        }

        private static string NewToken() => "opaquelocktoken:" + Guid.NewGuid().ToString();

        /// <summary>A 200 answer holding the lock: Lock-Token header and lockdiscovery body carry the same token.</summary>
        internal static void WriteLockAnswer(IDavResponse resp, string token, int timeoutSeconds)
        {
            var xml =
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<D:prop xmlns:D=\"DAV:\">" +
                  "<D:lockdiscovery>" +
                    "<D:activelock>" +
                      "<D:locktype><D:write/></D:locktype>" +
                      "<D:lockscope><D:exclusive/></D:lockscope>" +
                      "<D:depth>0</D:depth>" +
                      "<D:timeout>Second-" + timeoutSeconds + "</D:timeout>" +
                      "<D:locktoken><D:href>" + Core.Utilities.XmlText.Escape(token) + "</D:href></D:locktoken>" +
                    "</D:activelock>" +
                  "</D:lockdiscovery>" +
                "</D:prop>";
            resp.StatusCode = 200;
            resp.AddHeader("Lock-Token", "<" + token + ">");
            resp.ContentType = "application/xml; charset=utf-8";
            var bytes = System.Text.Encoding.UTF8.GetBytes(xml);
            resp.ContentLength64 = bytes.Length;
            resp.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
