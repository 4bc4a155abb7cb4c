/*
 * Provides shared setup for the tests. Before any test runs, it points XDG_DATA_HOME at a
 * per-process temp folder. On demand, it starts a local S3 server process and an in-process API
 * host, each once per run on a free loopback port. Credentials for new buckets or signed-in
 * accounts are built on top of those servers, and every started process is killed at process exit.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Amazon.S3;
using Archive.Recovery.Core.Api;
using Archive.Recovery.Core.Models;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json.Linq;

namespace Archive.Recovery.Tests;

/// <summary>
/// Starts the stand-ins once per test run on free ports of 127.0.0.1 (moto's S3 server and the
/// TorreVik API from stubs/) and keeps every test away from the real home through XDG_DATA_HOME.
/// </summary>
public static class StandIns
{
    /// <summary>
    /// Processes to kill at exit; Start adds to this list under a lock.
    /// </summary>
    private static readonly List<Process> Started = new();
    /// <summary>
    /// Lazy values start each server only on first use, and only once even if several tests ask at
    /// the same time.
    /// </summary>
    private static readonly Lazy<string> S3 = new(StartS3);
    /// <summary>
    /// Blocks on the async start and keeps only the base URL; the host stays running for the rest
    /// of the run.
    /// </summary>
    private static readonly Lazy<string> Api = new(() => StartApiAsync().GetAwaiter().GetResult().Base);

    /// <summary>
    /// Runs when the test assembly is loaded, before any test.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // The folder is named by process id, so separate test processes get separate data homes.
        var home = Path.Combine(Path.GetTempPath(), "dve-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // Errors from processes that already exited are ignored, so the remaining processes
            // are still killed.
            foreach (var p in Started)
                try { p.Kill(true); } catch { }
        };
    }

    public static string RepoRoot
    {
        get
        {
            // Walks up from the test binaries' folder until it finds one holding stubs.
            var dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir)!;
            return dir;
        }
    }

    /// <summary>The S3 stand-in's URL; AWS_ENDPOINT_URL_S3 points the SDK at it.</summary>
    public static string S3Endpoint => S3.Value;

    public static int FreePort()
    {
        // Port 0 lets the system choose a free port, which is read back and released for the
        // caller to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static Process Start(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        // The child's output is read asynchronously and discarded so its pipes keep draining.
        p.OutputDataReceived += (_, _) => { };
        p.ErrorDataReceived += (_, _) => { };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        lock (Started)
            Started.Add(p);
        return p;
    }

    public static void WaitUntilAnswers(string url)
    {
        using var http = new HttpClient();
        // Makes up to 300 tries 100 ms apart, about 30 seconds in all. Any HTTP response counts as
        // answering, and only connection failures are retried.
        for (var i = 0; i < 300; i++)
        {
            try
            {
                http.GetAsync(url).GetAwaiter().GetResult();
                return;
            }
            catch (HttpRequestException)
            {
                Thread.Sleep(100);
            }
        }
        throw new TimeoutException(url + " did not answer");
    }

    private static string StartS3()
    {
        var port = FreePort();
        Start("python3", Path.Combine(RepoRoot, "stubs", "moto_server.py"), port.ToString());
        var url = "http://127.0.0.1:" + port;
        WaitUntilAnswers(url);
        // Set only after the server answers, so S3 clients created afterwards connect to it.
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", url);
        return url;
    }

    /// <summary>The API stand-in's base, as --api-base takes it.</summary>
    public static string ApiBase => Api.Value;

    /// <summary>Starts an API stand-in of its own (with the shipped accounts file) on a free port.</summary>
    public static async Task<(WebApplication App, string Base)> StartApiAsync()
    {
        var url = "http://127.0.0.1:" + FreePort();
        // Builds the API host in-process, listening on the chosen URL.
        var app = TorreVikApi.Program.Create(new[] { "--urls", url });
        await app.StartAsync();
        return (app, url + "/api");
    }

    public sealed record Account(string User, string Key, string Secret, List<Credential> Credentials)
    {
        /// <summary>
        /// Throws if the account has no credential of that kind.
        /// </summary>
        public Credential Repo(Credential.RepositoryType type) => Credentials.First(c => c.repo_type == type);
    }

    /// <summary>Signs in through the project's client, as `dve-agent login` does; the account's buckets exist in the S3 stand-in.</summary>
    public static async Task<Account> SignInAsync(string user)
    {
        var api = new TorreVikApiClient(null, ApiBase);
        // The password is the user name followed by -pass.
        var data = (JObject)(await api.GetApiKeyAsync(user, user + "-pass")).Response!.data!;
        var key = (string)data["key"]!;
        var secret = (string)data["secret"]!;
        var credentials = (await api.GetArchiveAccountAsync(key, user, secret)).Response!.credentials;
        // Reading the endpoint starts the S3 server and sets its environment variable before any
        // client is made.
        _ = S3Endpoint;
        foreach (var cred in credentials)
        {
            using var s3 = new AmazonS3Client(cred.ui, cred.getSecret, cred.AWSRegion);
            // An AmazonS3Exception, such as for a bucket that already exists, is ignored.
            try { await s3.PutBucketAsync(cred.repo); } catch (AmazonS3Exception) { }
        }
        return new Account(user, key, secret, credentials);
    }

    /// <summary>A credential over a new, empty bucket of the S3 stand-in.</summary>
    public static Credential NewBucket(Credential.RepositoryType type = Credential.RepositoryType.S3Direct)
    {
        _ = S3Endpoint;
        // The bucket name is "b" plus 32 lowercase hex digits, unique per call and valid as a
        // bucket name. repo_name adds six hex digits to the kind so names differ between
        // credentials.
        var cred = new Credential
        {
            repo = "b" + Guid.NewGuid().ToString("N"),
            repo_name = type + " " + Guid.NewGuid().ToString("N")[..6],
            repo_type = type,
            ui = "test",
            getSecret = "test",
            allow_download = true,
            allow_add = true,
            allow_delete = true,
            allow_overwrite = true
        };
        using var s3 = new AmazonS3Client(cred.ui, cred.getSecret, cred.AWSRegion);
        // Creates the bucket synchronously so the credential is usable at once.
        s3.PutBucketAsync(cred.repo).GetAwaiter().GetResult();
        return cred;
    }
}
