/*
 * Builds a minimal Kestrel web application at construction whose single terminal handler wraps
 * each HttpContext in the request and response adapters and hands them to the engine. Call
 * StartAsync to begin listening, RunUntilCancelledAsync to wait, and StopAsync or Dispose to shut
 * down; _started records whether Dispose must stop the server first.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Archive.Recovery.Core.Http;
namespace Archive.Recovery.WebDav.AspNetCore
{
    /// <summary>
    /// Manages the lifecycle of an embedded Kestrel host serving a
    /// <see cref="WebDavEngine"/> over WebDAV.
    /// </summary>
    public sealed class KestrelWebDavHost : IDisposable
    {
        /// <summary>
        /// Loopback only, so the server is not reachable from other machines unless another URL is
        /// passed.
        /// </summary>
        public const string DefaultUrl = "http://127.0.0.1:8480";

        private readonly WebDavEngine _engine;
        private readonly WebApplication _app;

        private bool _started;
        public KestrelWebDavHost(WebDavEngine engine, string url = DefaultUrl)
        {
            if (engine == null)
            {
                throw new ArgumentNullException("engine");
            }

            _engine = engine;
            // The empty builder adds no default configuration sources, logging or services beyond
            // what is registered below.
            WebApplicationBuilder builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions
            {
                ContentRootPath = AppContext.BaseDirectory,
                EnvironmentName = "Production",
            });

            builder.WebHost.UseKestrelCore();
            builder.WebHost.ConfigureKestrel(options =>
            {
                // Needed because the response adapter's Write and Flush call the body stream
                // synchronously, which Kestrel otherwise rejects with an exception.
                options.AllowSynchronousIO = true;
                // Null removes Kestrel's request body size limit, so large uploads are not cut
                // off.
                options.Limits.MaxRequestBodySize = null;
            });
            builder.WebHost.UseUrls(url ?? DefaultUrl);
            _app = builder.Build();
            // Run adds terminal middleware: requests of every method and path go to the engine,
            // and the client-abort token lets it stop early.
            _app.Run(async context =>
            {
                var request = new AspNetCoreDavRequest(context.Request);
                var response = new AspNetCoreDavResponse(context.Response);
                await _engine.HandleRequestAsync(request, response, context.RequestAborted);
            });
        }
        public WebDavEngine Engine
        {
            get
            {
                return _engine;
            }
        }

        public string BaseUrl
        {
            get
            {
                // Returns the first configured address, or null when none is configured.
                foreach (string url in _app.Urls)
                {
                    return url;
                }

                return null;
            }
        }
        public async Task StartAsync(CancellationToken ct = default(CancellationToken))
        {
            await _app.StartAsync(ct);
            // Set only after startup succeeds, so after a failed start Dispose does not call
            // StopAsync.
            _started = true;
        }

        public Task StopAsync(CancellationToken ct = default(CancellationToken))
        {
            // Cleared before stopping, so Dispose will not try to stop again even if this stop
            // throws.
            _started = false;
            return _app.StopAsync(ct);
        }
        public Task RunUntilCancelledAsync(CancellationToken ct)
        {
            // Cancelling the token triggers application shutdown; the task completes once the host
            // has stopped.
            return _app.WaitForShutdownAsync(ct);
        }

        public void Dispose()
        {
            try
            {
                // Blocks on the stop task; any exception from stopping is discarded so the
                // application is still disposed below.
                if (_started)
                {
                    _app.StopAsync().GetAwaiter().GetResult();
                }
            }
            catch
            {
            }

            ((IDisposable)_app).Dispose();
        }
    }
}
