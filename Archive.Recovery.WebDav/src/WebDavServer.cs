/*
 * Runs an HttpListener on one URL prefix and feeds each accepted context to a WebDavEngine through
 * the HttpListener adapters. Start opens the listener and launches an accept loop on the thread
 * pool, and each request is then handled on its own pool task without waiting for earlier ones.
 * Stop cancels the shared token, stops the listener to break a pending accept, and waits up to
 * five seconds for the loop. WindowsPathLimit computes the path length budget the engine passes to
 * short-name resolution.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Archive.Recovery.WebDav.Hosting;
using Archive.Recovery.Core.Utilities;
using Archive.Recovery.Core.Http;
using Archive.Recovery.Core.Providers;

namespace Archive.Recovery.WebDav
{
    /// <summary>
    /// Self-hosting HttpListener shell around the embeddable <see cref="WebDavEngine"/>.
    /// </summary>
    public class WebDavServer : IDisposable
    {
        public const string DefaultPrefix = "http://localhost:8480/";

        private readonly HttpListener _listener;
        private readonly WebDavEngine _engine;
        private CancellationTokenSource? _cts;
        private Task? _listenTask;
        private bool _disposed;

        public WebDavServer(RepositoryRouter router, LockManager lockManager,
            PendingUploadStore? pendingUploadStore = null, string prefix = DefaultPrefix, IClientProfile? clientProfile = null)
        {
            _engine = new WebDavEngine(router, lockManager, pendingUploadStore, clientProfile);
            _listener = new HttpListener();
            // A null prefix falls back to DefaultPrefix.
            _listener.Prefixes.Add(prefix ?? DefaultPrefix);
        }

        public WebDavEngine Engine => _engine;

        public void Start()
        {
            _listener.Start();
            _cts = new CancellationTokenSource();
            // ListenLoop runs unawaited on the pool, and Stop waits for its end through
            // _listenTask.
            _listenTask = Task.Run(() => ListenLoop(_cts.Token));
            MessageHelper.WriteMessage(string.Format("WebDAV server started on {0}",
                _listener.Prefixes.Count > 0 ? string.Join(", ", _listener.Prefixes) : "(none)"));
        }

        public void Stop()
        {
            if (_cts != null) _cts.Cancel();
            try
            {
                // Stopping the listener makes a pending GetContextAsync fail, and that is how the
                // loop leaves its await. A listener that is already disposed is ignored.
                _listener.Stop();
            }
            catch (ObjectDisposedException) { }

            if (_listenTask != null)
            {
                // The wait is bounded: after five seconds Stop returns even if the loop has not
                // ended, and any fault from the loop task is swallowed.
                try { _listenTask.Wait(TimeSpan.FromSeconds(5)); } catch { }
            }

            MessageHelper.WriteMessage("WebDAV server stopped.");
        }

        public void Dispose()
        {
            // Guards against a second Dispose stopping and closing everything again.
            if (_disposed) return;
            _disposed = true;
            Stop();
            _listener.Close();
            if (_cts != null) _cts.Dispose();
        }

        private async Task ListenLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (HttpListenerException)
                {
                    // A listener error ends the loop only once cancellation was requested;
                    // otherwise the next accept is tried.
                    if (ct.IsCancellationRequested)
                    {
                        break;
                    }
                    continue;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    MessageHelper.WriteMessage(string.Format("WebDAV listener error: {0}", ex.Message));
                    continue;
                }

                // Each request runs concurrently, and its task is not observed here. The engine
                // catches exceptions inside its own try block.
                _ = Task.Run(() => HandleRequest(context, ct), ct);
            }
        }

        private Task HandleRequest(HttpListenerContext ctx, CancellationToken ct)
            => _engine.HandleRequestAsync(
                new HttpListenerDavRequest(ctx.Request),
                new HttpListenerDavResponse(ctx.Response),
                ct);

        /// <summary>Entry point for an external host.</summary>
        public Task HandleRequestAsync(IDavRequest req, IDavResponse resp, CancellationToken ct)
            => _engine.HandleRequestAsync(req, resp, ct);
    }

    /// <summary>
    /// Path budget for the Windows WebDAV redirector: a client profile's maximum path
    /// length minus the UNC prefix built from the request authority
    /// (see <see cref="UncPrefixLength"/>).
    /// </summary>
    public static class WindowsPathLimit
    {
        public const int MaxUncPath = 259;

        /// <summary>UNC prefix length: `\\` + host (':' written as '@') + `\DavWWWRoot`.</summary>
        public static int UncPrefixLength(string? authority)
        {
            // Without an authority, the host and port of DefaultPrefix are assumed.
            if (string.IsNullOrEmpty(authority))
            {
                authority = "localhost:8480";
            }
            // For "localhost:8480" the host becomes "localhost@8480" (14 characters), so the
            // prefix is 2 + 14 + 11 = 27.
            var host = authority!.Replace(':', '@');
            return 2 + host.Length + @"\DavWWWRoot".Length;
        }

        public static int BudgetFor(IClientProfile? profile, Uri? requestUrl)
        {
            // A missing profile or a non-positive limit yields 0, which FitsBudget reads as no
            // limit.
            if (profile == null || profile.MaxClientPathLength <= 0)
            {
                return 0;
            }
            var authority = requestUrl?.Authority;
            var budget = profile.MaxClientPathLength - UncPrefixLength(authority);
            // Clamped to at least 1 so a very small limit still enforces a budget instead of
            // becoming 0, which means unlimited. For example, a limit of 259 over "localhost:8480"
            // gives 259 - 27 = 232.
            return budget > 0 ? budget : 1;
        }

        public static bool FitsBudget(string? escapedHref, int budget)
        {
            if (budget <= 0)
            {
                return true;
            }
            // The unescaped length is compared without trailing slashes, so "/repo/a%20b/" counts
            // as "/repo/a b", which is 9 characters.
            var unescaped = Uri.UnescapeDataString(escapedHref ?? string.Empty).TrimEnd('/');
            return unescaped.Length <= budget;
        }
    }
}
