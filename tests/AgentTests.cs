using System.Diagnostics;
using System.Net;
using System.Text;
using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Providers;
using Archive.Recovery.Platform.Mac;
using Dve.Agent;
using Xunit;

namespace Archive.Recovery.Tests;

/// <summary>Runs the built dve-agent as a child process, its data under a temp XDG_DATA_HOME.</summary>
public class AgentTests
{
    private readonly TempPaths _home = new();
    private string Data => Path.Combine(_home.DataDirectory, "DataVaultExplorer");

    private Process Start(params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "dve-agent"))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            UseShellExecute = false, WorkingDirectory = Path.GetTempPath()
        };
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        psi.Environment["XDG_DATA_HOME"] = _home.DataDirectory;
        var p = Process.Start(psi)!;
        p.StandardInput.Close();
        return p;
    }

    private async Task<(int Code, string Out)> RunAsync(params string[] args)
    {
        using var p = Start(args);
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        return (p.ExitCode, await output + await error);
    }

    private Task<(int Code, string Out)> LoginAsync(string password = "alice-pass")
        => RunAsync("login", "--username", "alice", "--password", password, "--api-base", StandIns.ApiBase);

    [Fact]
    public async Task Login_Status_Logout()
    {
        Assert.Equal((1, "Not logged in.\n"), await RunAsync("status"));
        var wrong = await LoginAsync("wrong");
        Assert.Equal(1, wrong.Code);
        Assert.Contains("Login failed", wrong.Out);
        Assert.Equal(2, (await RunAsync("login", "--password", "x")).Code);
        Assert.Equal(2, (await RunAsync("login", "--username", "alice", "--api-base", StandIns.ApiBase)).Code);

        Assert.Equal((0, "Logged in as alice (4 repositories).\n"), await LoginAsync());
        Assert.Equal((0, "Logged in as alice\nWrite-behind queue: empty\n"), await RunAsync("status"));
        Saved.Entry(new PendingUploadStore(new FixedPaths(Data)), "Team Files", "left.txt", new byte[1]);
        Assert.Contains("Write-behind queue: 1 upload(s), 0 delete(s) pending", (await RunAsync("status")).Out);

        Directory.CreateDirectory(Path.Combine(Data, "IndexCache"));
        File.WriteAllText(Path.Combine(Data, "IndexCache", "cached.idx.gz"), "x");
        Assert.Equal((0, "Logged out; removed 1 cached backup index(es).\n"), await RunAsync("logout"));
        Assert.False(Directory.Exists(Path.Combine(Data, "IndexCache")));
        Assert.Equal(1, (await RunAsync("status")).Code);
    }

    private sealed class FixedPaths(string dir) : Archive.Recovery.Core.Platform.IAppPaths
    {
        public string DataDirectory => dir;
        public string Downloads => dir;
        public string Documents => dir;
    }

    [Fact]
    public async Task Help_AndAnUnknownCommand()
    {
        var help = await RunAsync("help");
        Assert.Equal(0, help.Code);
        Assert.Contains("dve-agent login --username <name>", help.Out);
        var unknown = await RunAsync("frobnicate");
        Assert.Equal(2, unknown.Code);
        Assert.Contains("Unknown command: frobnicate", unknown.Out);
    }

    [Fact]
    public async Task Run_ServesTheRepositories_AndFlushesTheQueueOnSigterm()
    {
        var url = "http://127.0.0.1:" + StandIns.FreePort();
        var notLoggedIn = await RunAsync("run", "--url", url, "--api-base", StandIns.ApiBase);
        Assert.Equal(2, notLoggedIn.Code);
        Assert.Contains("Not logged in", notLoggedIn.Out);

        var alice = await StandIns.SignInAsync("alice");
        await LoginAsync();
        using var agent = Start("run", "--url", url, "--api-base", StandIns.ApiBase);
        var shown = new StringBuilder();
        var error = agent.StandardError.ReadToEndAsync();
        string? line;
        while ((line = await agent.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60))) != null && line != "Press Ctrl+C to stop.")
            shown.AppendLine(line);
        Assert.Contains($"WebDAV server running at {url}/", shown.ToString());
        Assert.Contains("S3Direct  Team Files  (read/write)", shown.ToString());
        Assert.Contains("SevenZip  Backups  (read only)", shown.ToString());
        var rest = agent.StandardOutput.ReadToEndAsync();

        using var http = new HttpClient();
        var propfind = new HttpRequestMessage(new HttpMethod("PROPFIND"), url + "/");
        propfind.Headers.Add("Depth", "1");
        Assert.Contains("<D:href>/Archive/</D:href>", await (await http.SendAsync(propfind)).Content.ReadAsStringAsync());
        var key = "agent-" + Guid.NewGuid().ToString("N") + ".txt";
        var put = await http.PutAsync(url + "/Team%20Files/" + key, new StringContent("saved through the agent"));
        Assert.Equal(HttpStatusCode.Created, put.StatusCode);

        var second = await RunAsync("run", "--url", url, "--api-base", StandIns.ApiBase);
        Assert.Equal(0, second.Code);
        Assert.Contains("already running", second.Out);

        Process.Start("kill", new[] { "-TERM", agent.Id.ToString() })!.WaitForExit();
        await agent.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(60));
        Assert.Equal(0, agent.ExitCode);
        Assert.Equal("", await error);
        Assert.Equal("saved through the agent", await Dav.InS3(alice.Repo(Credential.RepositoryType.S3Direct), key));
        Assert.Contains("[WebDAV] >> PUT /Team%20Files/" + key, await rest);
        Assert.False(File.Exists(Path.Combine(Data, "dve-agent.pid")));
    }

    [Fact]
    public void CappedLogWriter_RotatesAtItsCap_AndKeepsTheLastRun()
    {
        var path = Path.Combine(_home.DataDirectory, "agent.log");
        Directory.CreateDirectory(_home.DataDirectory);
        File.WriteAllText(path, "last run\n");
        using (var log = new CappedLogWriter(path, 100))
        {
            Assert.Equal("last run\n", File.ReadAllText(path + ".1"));
            log.WriteLine(new string('a', 120));
            log.WriteLine("after the cap");
        }
        Assert.Equal(new string('a', 120) + "\n", File.ReadAllText(path + ".1"));
        Assert.Equal("# log restarted after reaching 0 MB; the earlier part is in agent.log.1\nafter the cap\n", File.ReadAllText(path));
    }

    [Fact]
    public void TeeWriter_WritesToBoth()
    {
        var first = new StringWriter();
        var second = new StringWriter();
        var tee = new TeeWriter(first, second);
        tee.Write('a');
        tee.Write("bc");
        tee.WriteLine("d");
        Assert.Equal("abcd" + Environment.NewLine, first.ToString());
        Assert.Equal(first.ToString(), second.ToString());
    }

    [Fact]
    public void MacDialogs_ScriptsAndQuoting()
    {
        Assert.Equal("\"say \\\"hi\\\" C:\\\\x\"", MacDialogs.Quote("say \"hi\" C:\\x"));
        Assert.Equal("\"\"", MacDialogs.Quote(null!));
        var ask = MacDialogs.BuildAskScript("Password for \"bob\":", null!, true, "T", 0);
        Assert.StartsWith("set r to display dialog \"Password for \\\"bob\\\":\" default answer \"\" with hidden answer with title \"T\"", ask);
        Assert.Contains("giving up after 1\nif gave up of r then error number -128\nreturn text returned of r\n", ask);
        Assert.DoesNotContain("hidden", MacDialogs.BuildAskScript("m", "d", false, "T", 5));
        var choose = MacDialogs.BuildChooseScript("m", new[] { "Quit", "Try Again" }, null!, "T", 60);
        Assert.Contains("buttons {\"Quit\", \"Try Again\"} default button \"Try Again\" giving up after 60\n", choose);
        Assert.EndsWith("return button returned of r\n", choose);
        Assert.Throws<ArgumentException>(() => MacDialogs.BuildChooseScript("m", Array.Empty<string>(), "x", "T", 1));
        Assert.False(MacDialogs.IsAvailable);
        Assert.Null(MacDialogs.AskText("not on macOS"));
    }

    [Fact]
    public void MacDriveMounter_VolumeNamesAndTheMountTable()
    {
        Assert.Equal("a-b-c", MacDriveMounter.SanitizeVolumeName(" a/b:c "));
        Assert.Equal("hidden", MacDriveMounter.SanitizeVolumeName("..hidden"));
        Assert.Equal(MacDriveMounter.DefaultVolumeName, MacDriveMounter.SanitizeVolumeName("..."));
        Assert.Equal(MacDriveMounter.DefaultVolumeName, MacDriveMounter.SanitizeVolumeName(null!));
        Assert.Equal("abcdefghijklmnopqrstuvwxyz", MacDriveMounter.SanitizeVolumeName("abcdefghijklmnopqrstuvwxyz zz"));

        const string table = "/dev/disk1s1 on / (apfs, local)\n" +
            "http://127.0.0.1:8480/TorreVik%20Data/ on /Volumes/TorreVik Data (webdav, nodev)\r\n" +
            "http://127.0.0.1:8480/ on /Users/x/mnt/share\n";
        Assert.Equal("/Volumes/TorreVik Data", MacDriveMounter.FindMountPoint(table, "http://127.0.0.1:8480/TorreVik Data"));
        Assert.Equal("/Users/x/mnt/share", MacDriveMounter.FindMountPoint(table, "HTTP://127.0.0.1:8480"));
        Assert.Null(MacDriveMounter.FindMountPoint(table, "http://127.0.0.1:9999/"));
        Assert.Null(MacDriveMounter.FindMountPoint(null, "http://127.0.0.1:8480/"));

        using var mounter = new MacDriveMounter("http://127.0.0.1:8480", "", _home.DataDirectory);
        Assert.Equal("http://127.0.0.1:8480/TorreVik%20Data/", mounter.VolumeUrl);
        Assert.Equal("Finder mounting is only available on macOS.", mounter.Mount());
        Assert.Null(mounter.RootPath);
    }

    [Fact]
    public void RevealRequest_IsConsumedOnce()
    {
        Assert.False(RevealRequest.TryConsume(_home.DataDirectory));
        Assert.True(RevealRequest.Write(_home.DataDirectory));
        Assert.True(RevealRequest.TryConsume(_home.DataDirectory));
        Assert.False(RevealRequest.TryConsume(_home.DataDirectory));
    }
}
