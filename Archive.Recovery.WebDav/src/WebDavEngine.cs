/*
 * Takes each WebDAV request from a host adapter and strips an optional client-visible volume
 * prefix from its path. It then logs the request, selects a client profile, resolves the path to a
 * repository and object key, and dispatches by HTTP method to one static handler. The response is
 * wrapped in a CountingResponse so the completion log can report bytes sent, and the finally block
 * logs status, duration and size and closes the response. The VolumePath state set per request is
 * AsyncLocal, so it flows into the handlers awaited within the same call. Write-behind control and
 * the log helpers forward to the RepositoryRouter and LogFile.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Http;
using Archive.Recovery.Core.Providers;
using Archive.Recovery.Core.Utilities;
using Archive.Recovery.WebDav.Handlers;

namespace Archive.Recovery.WebDav
{
    /// <summary>
    /// Embeddable WebDAV engine: one handler set behind any HTTP host (HttpListener,
    /// ASP.NET Core, ...). Host code adapts its native context to the request/response
    /// abstractions and calls <see cref="HandleRequestAsync"/>.
    /// </summary>
    public class WebDavEngine
    {
        /// <summary>
        /// Created in the constructor on the same router, so path parsing and the handlers resolve
        /// credentials against one RepositoryRouter.
        /// </summary>
        private readonly VirtualFileSystem _vfs;
        private readonly RepositoryRouter _router;
        private readonly LockManager _lockManager;
        /// <summary>
        /// May be null. EnableWriteBehind then throws, and PutHandler receives the null as it is.
        /// </summary>
        private readonly PendingUploadStore? _pendingUploadStore;
        private readonly ClientProfileSelector _profileSelector;

        /// <summary>
        /// Debug log growth cap.
        /// </summary>
        public const long MaxLogBytes = 64 * 1024 * 1024;

        public WebDavEngine(RepositoryRouter router, LockManager lockManager, PendingUploadStore? pendingUploadStore = null,
            IClientProfile? windowsProfile = null)
        {
            _router = router;
            _lockManager = lockManager;
            _pendingUploadStore = pendingUploadStore;
            _profileSelector = new ClientProfileSelector(windowsProfile);
            _vfs = new VirtualFileSystem(router);
        }

        public RepositoryRouter Router => _router;

        public ClientProfileSelector ProfileSelector => _profileSelector;

        /// <summary>Turn on write-behind uploads (fail-fast if the PendingUploadStore is missing).</summary>
        public void EnableWriteBehind(Action<string>? log = null, int parallelism = 4)
        {
            // Checked before the router is called, so a missing store throws without the router
            // ever being asked to start write-behind.
            if (_pendingUploadStore == null)
            {
                throw new InvalidOperationException("write-behind needs a PendingUploadStore");
            }
            _router.EnableWriteBehind(_pendingUploadStore, log, parallelism);
        }

        /// <summary>True when write-behind is active.</summary>
        public bool WriteBehindEnabled => _router.WriteBehindEnabled;

        public int PendingWriteBehindCount => _router.PendingWriteBehindCount;

        public Task<bool> FlushWriteBehindAsync(TimeSpan timeout, CancellationToken ct = default)
            => _router.FlushWriteBehindAsync(timeout, ct);

        /// <summary>Client-visible volume; see <see cref="VolumePath"/>.</summary>
        public string? VolumeName { get; set; }

        /// <summary>
        /// Just the client's product token, capped at 48 characters, for log lines.
        /// </summary>
        public static string ShortUserAgent(string? userAgent)
        {
            // Null, empty or whitespace-only agents are logged as "-".
            if (string.IsNullOrWhiteSpace(userAgent))
            {
                return "-";
            }
            var value = userAgent!.Trim();
            var space = value.IndexOf(' ');
            // The product token is the text before the first space: "Agent/2 (extra)" yields
            // "Agent/2". A trimmed value with no space is kept whole, and a token longer than 48
            // characters keeps only its first 48.
            var token = space > 0 ? value.Substring(0, space) : value;
            return token.Length <= 48 ? token : token.Substring(0, 48);
        }

        /// <summary>
        /// A fixed file name under Path.GetTempPath(), shared by FileLog and by callers of
        /// RotateIfLarge.
        /// </summary>
        public static string LogPath =>
            System.IO.Path.Combine(System.IO.Path.GetTempPath(), "webdav_debug.log");

        /// <summary>
        /// Each line gets a local-time stamp with milliseconds and a CRLF ending. MaxLogBytes is
        /// handed to LogFile.Append as the growth cap.
        /// </summary>
        private static void FileLog(string message)
            => LogFile.Append(LogPath, DateTime.Now.ToString("HH:mm:ss.fff") + " " + message + "\r\n", MaxLogBytes);

        /// <summary>Rotate the debug log aside if it has grown past <paramref name="maxBytes"/>.</summary>
        public static bool RotateIfLarge(string path, long maxBytes = MaxLogBytes)
            => LogFile.RotateIfLarge(path, maxBytes);

        public async Task HandleRequestAsync(IDavRequest req, IDavResponse resp, CancellationToken ct)
        {
            // Placeholders so the catch and finally log lines still have something to print if
            // reading the method or URL itself throws.
            var method = "?";
            var path = "?";
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Wrap so the completion log can report bytes actually put on the wire.
            var counted = new CountingResponse(resp);
            // From here on, resp is the counting wrapper, so the handlers, the error paths and the
            // final Close all go through it.
            resp = counted;
            try
            {
                // Upper-cased invariantly so the switch below matches "get" and "GET" alike.
                method = req.HttpMethod.ToUpperInvariant();
                path = req.Url.AbsolutePath;

                // Strip the client-visible volume; handlers strip it from Destination themselves (COPY/MOVE).
                string? strippedPath = null;
                string? escapedPrefix = null;
                // With VolumeName "Backups", "/Backups/repo/a.txt" becomes "/repo/a.txt" with the
                // prefix "/Backups". A path such as "/repo/a.txt" does not match and runs
                // unprefixed.
                if (VolumePath.TryStrip(VolumeName, path, out strippedPath, out escapedPrefix))
                {
                    req = new VolumePath.StrippedRequest(req, strippedPath!);
                    path = strippedPath!;
                    VolumePath.BeginRequest(VolumeName, escapedPrefix);
                }
                else
                {
                    // Set even when unprefixed, so VolumePath.Emit and StripIfPrefixed see no
                    // volume for this request rather than any value flowed in from the caller's
                    // context.
                    VolumePath.BeginRequest(null, null);
                }

                var ifHeader = req.Headers["If"];
                var lockToken = req.Headers["Lock-Token"];
                var depth = req.Headers["Depth"];
                var destination = req.Headers["Destination"];
                var range = req.Headers["Range"];
                var logLine = string.Format(">> {0} {1}{2}{3}{4}{5}{6}  UA:{7}",
                    method, path,
                    string.IsNullOrEmpty(destination) ? "" : "  Dest:" + destination,
                    string.IsNullOrEmpty(ifHeader) ? "" : "  If:" + ifHeader,
                    string.IsNullOrEmpty(lockToken) ? "" : "  LockToken:" + lockToken,
                    string.IsNullOrEmpty(depth) ? "" : "  Depth:" + depth,
                    string.IsNullOrEmpty(range) ? "" : "  Range:" + range,
                    ShortUserAgent(req.Headers["User-Agent"]));
                FileLog(logLine);
                MessageHelper.WriteMessage("[WebDAV] " + logLine);
                // The diagnostic entry carries the Destination header if present, otherwise the If
                // header, otherwise null.
                DiagnosticLog.Add("WebDAV", method + " " + path,
                    string.IsNullOrEmpty(destination) ? (string.IsNullOrEmpty(ifHeader) ? null : "If:" + ifHeader) : "Dest:" + destination);

                // One profile per request, selected once and read by the handlers.
                var profile = _profileSelector.Select(req);

                // Finder metadata junk is answered before routing.
                if (FinderMetadataPolicy.IsJunkPath(path) && await FinderMetadataPolicy.TryHandleAsync(method, req, resp, ct, _vfs))
                {
                    // Junk paths are cut short only when TryHandleAsync reports that it answered;
                    // otherwise they go on to normal parsing. Returning here still runs the
                    // finally block, so the request is logged and closed like any other.
                    return;
                }

                // Parsing, case resolution and short-name resolution run in this order, each
                // refining the PathInfo the step before produced. The short-name budget is 0 (no
                // limit) unless the profile chosen above sets a positive path length.
                var pathInfo = _vfs.Parse(path);
                pathInfo = await CasePath.ResolveAsync(pathInfo, _router, path, ct);
                // Resolve short-name aliases to the real object keys.
                pathInfo = await ShortNames.ResolveAsync(pathInfo, _router,
                    WindowsPathLimit.BudgetFor(profile, req.Url), path, ct);

                // Any method not listed falls to the default branch.
                switch (method)
                {
                    case "OPTIONS":
                        OptionsHandler.Handle(req, resp, pathInfo, profile);
                        break;
                    case "PROPFIND":
                        await PropFindHandler.HandleAsync(req, resp, pathInfo, _vfs, ct, _lockManager, profile);
                        break;
                    case "HEAD":
                        await HeadHandler.HandleAsync(req, resp, pathInfo, _vfs, ct, profile);
                        break;
                    case "GET":
                        await GetHandler.HandleAsync(req, resp, pathInfo, _vfs, ct, profile);
                        break;
                    case "PUT":
                        // PUT alone receives the pending upload store, which may be null.
                        await PutHandler.HandleAsync(req, resp, pathInfo, _vfs, _router, _lockManager, _pendingUploadStore, ct);
                        break;
                    case "DELETE":
                        await DeleteHandler.HandleAsync(req, resp, pathInfo, _vfs, _router, _lockManager, ct, profile);
                        break;
                    case "COPY":
                        // COPY gets the vfs and router but no lock manager, unlike DELETE and
                        // MOVE.
                        await CopyHandler.HandleAsync(req, resp, pathInfo, _vfs, _router, ct);
                        break;
                    case "MOVE":
                        await MoveHandler.HandleAsync(req, resp, pathInfo, _vfs, _router, _lockManager, ct);
                        break;
                    case "MKCOL":
                        await MkColHandler.HandleAsync(req, resp, pathInfo, _vfs, ct);
                        break;
                    case "PROPPATCH":
                        await PropPatchHandler.HandleAsync(req, resp, pathInfo, _vfs, ct);
                        break;
                    case "LOCK":
                        await LockHandler.HandleAsync(req, resp, pathInfo, _lockManager, ct);
                        break;
                    case "UNLOCK":
                        await UnlockHandler.HandleAsync(req, resp, pathInfo, _lockManager, ct, _vfs);
                        break;
                    default:
                        // Answers 405 with an Allow header listing the methods OptionsHandler
                        // advertises.
                        resp.StatusCode = 405;
                        resp.AddHeader("Allow", OptionsHandler.AllowedMethods);
                        break;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation can surface at any await point; log it once, plainly, with no stack.
                FileLog(string.Format("-- {0} {1}: client closed the connection", method, path));
                // An OperationCanceledException raised while ct is not cancelled skips this branch
                // and is logged as a 500 below. 499 is a nonstandard status that the finally block
                // does not flag as an error, and setting it may throw once headers are out, hence
                // the empty catch.
                try { resp.StatusCode = 499; } catch { }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack.
                FileLog(string.Format("!! {0} {1}: {2}", method, path, ex.Message));
                DiagnosticLog.Add("WebDAV", "!! " + method + " " + path, ex.Message, isError: true);
                try { resp.StatusCode = 500; } catch { }
            }
            finally
            {
                sw.Stop();
                // If reading the status throws, 0 is logged instead.
                var status = 0;
                try { status = resp.StatusCode; } catch { }
                // Bytes asked for are only meaningful where the request body carries them; a GET's Content-Length is the download size.
                var contentLength = 0L;
                try
                {
                    // For methods whose request body is the payload, the request's Content-Length
                    // is reported, and an unknown (-1) or zero length becomes 0.
                    if (method == "PUT" || method == "PROPPATCH" || method == "PROPFIND" || method == "LOCK")
                    {
                        contentLength = req.ContentLength64 > 0 ? req.ContentLength64 : 0;
                    }
                    if (method == "GET" || method == "HEAD")
                    {
                        // A known length is best; a chunked GET body declares none — fall back to what actually left.
                        if (resp.ContentLength64 > 0)
                        {
                            // HEAD reports only a declared Content-Length and never falls back to
                            // counted bytes.
                            contentLength = resp.ContentLength64;
                        }
                    }
                    if (method == "GET" && contentLength == 0)
                    {
                        // A chunked GET that streamed 10000 bytes without a Content-Length logs
                        // 10000 here.
                        contentLength = counted.BytesSent;
                    }
                }
                catch { }
                // Both the derived size and the raw counted bytes are printed, so for a PUT the
                // upload size and the small response size appear side by side.
                FileLog(string.Format("<< {0} {1} -> {2}  {3}ms  {4}B  sent={5}",
                    method, path, status, sw.ElapsedMilliseconds, contentLength, counted.BytesSent));
                // 404 and 499 are kept out of the error flag, so not-found probes and client
                // disconnects are not counted as failures, while every other status of 400 or
                // above is.
                DiagnosticLog.Add("WebDAV",
                    method + " " + path + " -> " + status.ToString(),
                    sw.ElapsedMilliseconds.ToString() + "ms",
                    isError: status >= 400 && status != 404 && status != 499,
                    durationMs: sw.ElapsedMilliseconds);

                // Runs after early returns and errors alike. The try/catch covers a response that
                // a handler has already closed, as CopyHandler does.
                try { resp.Close(); } catch { }
            }
        }
    }
}
