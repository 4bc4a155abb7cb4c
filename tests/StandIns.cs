using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Amazon.S3;
using Archive.Recovery.Core.Models;

namespace Archive.Recovery.Tests;

/// <summary>
/// Starts the stand-ins once per test run on free ports of 127.0.0.1 (moto's S3 server from
/// stubs/) and keeps every test away from the real home through XDG_DATA_HOME.
/// </summary>
public static class StandIns
{
    private static readonly List<Process> Started = new();
    private static readonly Lazy<string> S3 = new(StartS3);

    [ModuleInitializer]
    internal static void Init()
    {
        var home = Path.Combine(Path.GetTempPath(), "dve-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            foreach (var p in Started)
                try { p.Kill(true); } catch { }
        };
    }

    public static string RepoRoot
    {
        get
        {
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
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL_S3", url);
        return url;
    }

    /// <summary>A credential over a new, empty bucket of the S3 stand-in.</summary>
    public static Credential NewBucket(Credential.RepositoryType type = Credential.RepositoryType.S3Direct)
    {
        _ = S3Endpoint;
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
        s3.PutBucketAsync(cred.repo).GetAwaiter().GetResult();
        return cred;
    }
}
