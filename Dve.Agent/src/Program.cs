using System.Runtime.InteropServices;
using Archive.Recovery.Core.Api;
using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Platform;
using Archive.Recovery.Core.Providers;
using Archive.Recovery.Core.Utilities;
using Archive.Recovery.WebDav;
using Archive.Recovery.WebDav.AspNetCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dve.Agent;

/// <summary>
/// Headless Data Vault Explorer agent: sign in with the TorreVik user name and password, store
/// the returned API key and secret, and serve the archive repositories over WebDAV until stopped.
/// </summary>
public static class Program
{
    private const string AccountKey = "AgentAccount";

    public static async Task<int> Main(string[] args)
    {
        // The first argument is the command only when it is not an option (the help options
        // aside), so "dve-agent --url x" still means run.
        var command = args.Length > 0 && (!args[0].StartsWith("-") || args[0] is "-h" or "--help") ? args[0].ToLowerInvariant() : "run";
        try
        {
            switch (command)
            {
                case "login":
                    return await LoginAsync(args);
                case "run":
                    return await RunAsync(args);
                case "status":
                    return Status();
                case "logout":
                    return Logout();
                case "--help" or "help" or "-h":
                    PrintUsage();
                    return 0;
                default:
                    Console.Error.WriteLine($"Unknown command: {command}");
                    PrintUsage();
                    return 2;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("error: " + ex.Message);
            // Only a run can need a dialog: the other commands are meant for a terminal.
            if (command == "run" && UseDialogs(args))
                Archive.Recovery.Platform.Mac.MacDialogs.Alert("Data Vault Explorer could not start.\n\n" + ex.Message, "Data Vault Explorer", 120);
            return 1;
        }
    }

    private static void PrintUsage()
    {
        Console.WriteLine("Data Vault Explorer agent");
        Console.WriteLine();
        Console.WriteLine("usage:");
        Console.WriteLine("  dve-agent login --username <name> [--password <password>]");
        Console.WriteLine("  dve-agent run [--url http://127.0.0.1:8480] [--api-base <url>]");
        Console.WriteLine("                [--no-mount] [--no-open] [--volume-name <name>]   (macOS: Finder volume)");
        Console.WriteLine("                [--no-eject-exit]  keep running after the volume is ejected (default: stop)");
        Console.WriteLine("                [--no-dialogs]     never show macOS dialogs (shown when there is no terminal)");
        Console.WriteLine("                [--no-write-behind] upload each file before answering the client (slow; the old behaviour)");
        Console.WriteLine("                [--upload-parallelism <n>]  concurrent uploads of the write-behind queue (default 4)");
        Console.WriteLine("                [--finder-quota]   diagnostic: send quota properties to Finder (90 s mount stall)");
        Console.WriteLine("                [--no-index-cache] do not keep backup-set indexes on disk");
        Console.WriteLine("  dve-agent status");
        Console.WriteLine("  dve-agent logout");
    }

    private static string? GetArg(string[] args, string name)
    {
        // The bound stops one short so args[i + 1] always exists; a name given as the last
        // argument yields null.
        for (var i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        return null;
    }

    private static bool HasFlag(string[] args, string name)
    {
        foreach (var a in args)
            if (string.Equals(a, name, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    private static ISecureStore CreateStore()
    {
        var paths = new DefaultAppPaths();
        return new FileSecureStore(Path.Combine(paths.DataDirectory, "agent-secrets.json"));
    }

    /// <summary>
    /// LaunchServices starts a second instance when the double-clicked app is already running (even
    /// for an app that never quits), and that instance then sees port 8480 occupied. It writes a
    /// reveal request instead, so the running agent shows the volume in Finder - which also brings a
    /// Finder window for it to the foreground, which is what "double-click does nothing" wants.
    /// Only used when the port is occupied by a dve-agent with a pid file.
    /// </summary>
    private static string PidFilePath => Path.Combine(new DefaultAppPaths().DataDirectory, "dve-agent.pid");

    private static void WritePidFile()
    {
        try
        {
            File.WriteAllText(PidFilePath, Environment.ProcessId.ToString());
        }
        catch
        {
        }
    }

    private static void DeletePidFile()
    {
        try
        {
            if (File.Exists(PidFilePath))
                File.Delete(PidFilePath);
        }
        catch
        {
        }
    }

    private static bool SignalRunningAgent()
    {
        try
        {
            if (!OperatingSystem.IsMacOS() || !File.Exists(PidFilePath))
                return false;
            // Rejects pid 0, 1 and our own pid so a stale or rewritten file cannot make us signal
            // init or ourselves.
            if (!int.TryParse(File.ReadAllText(PidFilePath).Trim(), out var pid) || pid <= 1 || pid == Environment.ProcessId)
                return false;
            using (var process = System.Diagnostics.Process.GetProcessById(pid))
            {
                if (process.HasExited)
                    return false;
                // The name check guards against a reused pid now belonging to another program.
                if (!process.ProcessName.StartsWith("dve-agent", StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return Archive.Recovery.Platform.Mac.RevealRequest.Write(new DefaultAppPaths().DataDirectory);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// macOS gives Terminal users Terminal output and windowless app launches dialogs; headless
    /// Linux and interactive terminals never use dialogs.
    /// </summary>
    private static bool UseDialogs(string[] args)
    {
        if (HasFlag(args, "--no-dialogs"))
            return false;
        if (!Archive.Recovery.Platform.Mac.MacDialogs.IsAvailable)
            return false;
        // A redirected stdin is taken as "no terminal", which is how a launch from the app bundle
        // looks.
        return HasFlag(args, "--dialogs") || Console.IsInputRedirected;
    }

    /// <summary>
    /// Tees Console stdout/stderr to dve-agent.log in the data directory (capped, previous run kept
    /// as dve-agent.log.1). macOS only: the app launched from its .app bundle has no terminal. Tee,
    /// not a redirect: a terminal run still shows output live.
    /// </summary>
    private static void StartLogFile()
    {
        try
        {
            var paths = new DefaultAppPaths();
            Directory.CreateDirectory(paths.DataDirectory);
            var logPath = Path.Combine(paths.DataDirectory, "dve-agent.log");
            // The shared log writer is not thread-safe: it is wrapped once, so writes to stdout and
            // stderr take one lock; both console streams are wrapped too because background tasks
            // and Kestrel write concurrently.
            var writer = TextWriter.Synchronized(new CappedLogWriter(logPath));
            writer.WriteLine($"# dve-agent {DateTime.Now:yyyy-MM-dd HH:mm:ss}  pid {Environment.ProcessId}");
            Console.SetOut(TextWriter.Synchronized(new TeeWriter(Console.Out, writer)));
            Console.SetError(TextWriter.Synchronized(new TeeWriter(Console.Error, writer)));
            Console.WriteLine($"Log:         {logPath}");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"(could not open the log file: {ex.Message})");
        }
    }

    private static async Task<int> LoginAsync(string[] args)
    {
        var username = GetArg(args, "--username");
        // An explicit --password wins over DVE_PASSWORD; with neither, the password is read from
        // stdin.
        var password = GetArg(args, "--password") ?? Environment.GetEnvironmentVariable("DVE_PASSWORD");
        var apiBase = GetArg(args, "--api-base") ?? TorreVikApiClient.DefaultApiBase;

        if (string.IsNullOrEmpty(username))
        {
            Console.Error.WriteLine("login requires --username");
            return 2;
        }
        if (string.IsNullOrEmpty(password))
        {
            Console.Write($"Password for {username}: ");
            password = Console.ReadLine();
            if (string.IsNullOrEmpty(password))
            {
                Console.Error.WriteLine("login requires a password (--password or DVE_PASSWORD)");
                return 2;
            }
        }

        var result = await LoginCoreAsync(username, password, apiBase);
        if (result.Error != null)
        {
            Console.Error.WriteLine(result.Error);
            return 1;
        }
        Console.WriteLine($"Logged in as {username} ({result.Repositories} repositories).");
        return 0;
    }

    /// <summary>
    /// Validates the credentials, fetches the repository list and stores the account only when the
    /// account is usable. Returns the error text, or null on success (with the repository count).
    /// Shared by the terminal prompt and the macOS dialog prompt, which must never store a login
    /// that the next run would reject.
    /// </summary>
    private static async Task<(string? Error, int Repositories)> LoginCoreAsync(string username, string password, string apiBase)
    {
        var api = new TorreVikApiClient(null, apiBase);
        var auth = await api.GetApiKeyAsync(username, password);
        // A 2xx response is not enough: the body's response_code must also be true.
        if (!auth.IsSuccessStatusCode || auth.Response == null || !auth.Response.response_code)
            return ("Login failed: invalid credentials or the account is suspended.", 0);

        var data = auth.Response.data as JObject;
        if (data == null)
            return ("Login failed: unexpected getApiKey response.", 0);

        var account = new StoredAccount
        {
            Username = username,
            ApiKey = (string?)data["key"]!,
            ApiSecret = (string?)data["secret"]!
        };

        var archive = await api.GetArchiveAccountAsync(account.ApiKey, account.Username, account.ApiSecret);
        // The account is validated against the archive before saving, so a key that cannot list
        // repositories is never stored.
        if (!archive.IsSuccessStatusCode || archive.Response == null || !archive.Response.isValid)
            return ("Login failed: account has no accessible repositories.", 0);

        var store = CreateStore();
        store.Save(AccountKey, JsonConvert.SerializeObject(account));
        return (null, archive.Response.credentials.Count);
    }

    /// <summary>
    /// macOS launch without a terminal: show a password dialog and store the account with the same
    /// storage and API as `dve-agent login`; the caller then continues into run. Keeps asking until
    /// a dialog succeeds or the user cancels (a counter instead of recursion, so cancel can never
    /// spin an unbounded dialog loop).
    /// </summary>
    private static async Task<int> LoginWithDialogsAsync(string apiBase)
    {
        const int MaxAttempts = 5;
        var username = string.Empty;
        // Empty entries also use up an attempt, so at most five rounds of dialogs are shown before
        // giving up with 1.
        for (var attempt = 0; attempt < MaxAttempts; attempt++)
        {
            // The previous user name is passed back as the default, so a retry only needs the
            // password again.
            username = Archive.Recovery.Platform.Mac.MacDialogs.AskText(
                "Sign in to TorreVik to mount your Data Vault in Finder.\n\nUser name:",
                username, false, "Data Vault Explorer");
            if (username == null)
            {
                Console.WriteLine("Sign-in cancelled; nothing stored.");
                return 2;
            }
            username = username.Trim();
            if (username.Length == 0)
                continue;
            var password = Archive.Recovery.Platform.Mac.MacDialogs.AskText(
                $"Password for {username}:", string.Empty, true, "Data Vault Explorer");
            if (password == null)
            {
                Console.WriteLine("Sign-in cancelled; nothing stored.");
                return 2;
            }
            if (password.Length == 0)
                continue;

            Console.WriteLine($"Signing in as {username} ...");
            var result = await LoginCoreAsync(username, password, apiBase);
            if (result.Error == null)
            {
                Console.WriteLine($"Logged in as {username} ({result.Repositories} repositories).");
                return 0;
            }

            Console.WriteLine(result.Error);
            var choice = Archive.Recovery.Platform.Mac.MacDialogs.Choose(
                result.Error, new[] { "Quit", "Try Again" }, defaultButton: "Try Again");
            if (choice != "Try Again")
                return 1;
        }
        return 1;
    }

    /// <summary>
    /// True when something already answers an OPTIONS request with a success status on the URL we
    /// are about to bind.
    /// </summary>
    private static async Task<bool> IsAgentAnsweringAsync(string url)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            using var request = new HttpRequestMessage(HttpMethod.Options, url.TrimEnd('/') + "/");
            using var response = await http.SendAsync(request);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private static async Task<int> RunAsync(string[] args)
    {
        var url = GetArg(args, "--url") ?? KestrelWebDavHost.DefaultUrl;
        var apiBase = GetArg(args, "--api-base") ?? TorreVikApiClient.DefaultApiBase;
        var dialogs = UseDialogs(args);

        // An app launched from Finder runs with cwd "/" and the console app writes state and
        // backup downloads there; use the per-user data directory instead when cwd is a filesystem
        // root. A terminal launch from a real directory keeps that directory.
        try
        {
            var cwd = Directory.GetCurrentDirectory();
            // True only when cwd is a filesystem root, e.g. "/" on a Finder launch; any other
            // directory is kept.
            if (cwd == Path.GetPathRoot(cwd))
            {
                var dataDir = new DefaultAppPaths().DataDirectory;
                Directory.CreateDirectory(dataDir);
                Directory.SetCurrentDirectory(dataDir);
            }
        }
        catch
        {
        }

        var wantMount = OperatingSystem.IsMacOS() && !HasFlag(args, "--no-mount");
        // The Finder volume name (macOS only), taken from --volume-name when given.
        var volumeName = OperatingSystem.IsMacOS()
            ? Archive.Recovery.Platform.Mac.MacDriveMounter.SanitizeVolumeName(GetArg(args, "--volume-name"))
            : null;

        // LaunchServices starts a second instance when the running app is "opened" again, and that
        // instance used to die on the port. Instead it asks the running agent to show the volume in
        // Finder (which also brings a Finder window forward); if no agent is runnable, exit quietly.
        if (await IsAgentAnsweringAsync(url))
        {
            var existingMount = Archive.Recovery.Platform.Mac.MacDriveMounter.FindMountedPath(url, volumeName);
            var runningMessage = $"Data Vault Explorer is already running at {url}/{(existingMount != null ? $" and mounted at {existingMount}" : string.Empty)}.";
            Console.WriteLine(runningMessage);
            if (SignalRunningAgent())
            {
                // The running agent re-mounts a dead mount before revealing it, so the request is
                // forwarded even if a hang made the cheap pre-check say otherwise.
                Console.WriteLine("Asked the running agent to show the volume in Finder (re-mounting it if it is stale).");
            }
            else if (dialogs)
            {
                // Without a running agent to signal, a known mount is opened directly; otherwise
                // only a message is shown.
                if (existingMount != null)
                    RunTool("/usr/bin/open", existingMount);
                else
                    Archive.Recovery.Platform.Mac.MacDialogs.Alert(runningMessage);
            }
            return 0;
        }

        if (OperatingSystem.IsMacOS())
            StartLogFile();

        var store = CreateStore();
        var storedAccount = store.Load(AccountKey);
        if (string.IsNullOrEmpty(storedAccount))
        {
            if (!dialogs)
            {
                Console.Error.WriteLine("Not logged in. Run: dve-agent login --username <name>");
                return 2;
            }
            var loginResult = await LoginWithDialogsAsync(apiBase);
            if (loginResult != 0)
                return loginResult;
            // LoginWithDialogsAsync returns 0 only after LoginCoreAsync saved the account, so this
            // reload is non-empty.
            storedAccount = store.Load(AccountKey);
        }
        var account = JsonConvert.DeserializeObject<StoredAccount>(storedAccount!)!;

        Console.WriteLine($"Retrieving repository list for {account.Username} ...");
        var client = new TorreVikApiClient(null, apiBase);
        var archive = await client.GetArchiveAccountAsync(account.ApiKey, account.Username, account.ApiSecret);
        if (!archive.IsSuccessStatusCode || archive.Response == null || !archive.Response.isValid)
        {
            Console.Error.WriteLine("Could not retrieve repositories; check the stored account with 'dve-agent status'.");
            if (dialogs)
            {
                Archive.Recovery.Platform.Mac.MacDialogs.Alert(
                    $"Could not retrieve the repository list for {account.Username}.\n\nCheck the network connection. To sign in again, run in Terminal:\n\"{Environment.ProcessPath}\" logout");
            }
            return 1;
        }
        var credentials = archive.Response.credentials;

        var lockManager = new LockManager(
            apiBase,
            account.ApiKey,
            account.Username,
            account.ApiSecret,
            store);
        var router = new RepositoryRouter(credentials, lockManager);
        var pendingUploads = new PendingUploadStore();
        var engine = new WebDavEngine(router, lockManager, pendingUploads);
        engine.VolumeName = volumeName;
        // Write-behind: a save is committed to the local queue and acknowledged before the upload,
        // so a save or close in the client is not stalled by the upload round trips.
        if (!HasFlag(args, "--no-write-behind") && Environment.GetEnvironmentVariable("DVE_WRITE_BEHIND") != "0")
        {
            // An unparsable, zero or negative value, from either the option or
            // DVE_UPLOAD_PARALLELISM, falls back to 4.
            if (!int.TryParse(GetArg(args, "--upload-parallelism") ?? Environment.GetEnvironmentVariable("DVE_UPLOAD_PARALLELISM") ?? "", out var uploadParallelism) || uploadParallelism < 1)
                uploadParallelism = 4;
            engine.EnableWriteBehind(message => Console.WriteLine(message), uploadParallelism);
            Console.WriteLine($"Write-behind: on (uploads {uploadParallelism} at a time; queue in {pendingUploads.StoreDirectory})");
        }
        else
        {
            Console.WriteLine("Write-behind: off");
        }
        SaveFailureNotifier.SaveFailed += (entry, error) =>
        {
            Console.WriteLine($"[Save failed] {entry.S3Key}: {error}  (your copy: {entry.LocalTempPath})");
            if (dialogs)
                Archive.Recovery.Platform.Mac.MacDialogs.Alert($"A file could not be saved to the vault:\n\n{entry.S3Key}\n\n{error}\n\nYour copy is kept at:\n{entry.LocalTempPath}", "Data Vault Explorer", 60);
        };
        if (HasFlag(args, "--no-index-cache"))
            IndexDiskCache.Enabled = false;
        Console.WriteLine(IndexDiskCache.Enabled
            ? $"Backup index cache: {IndexDiskCache.Default.RootDirectory} ({IndexDiskCache.Default.SizeBytes / (1024.0 * 1024):0.0} MB)"
            : "Backup index cache: off");
        // Diagnostic only: send quota properties to Finder, which stalls the mount for about 90 s.
        if (HasFlag(args, "--finder-quota"))
        {
            engine.ProfileSelector.FinderQuota = true;
            Console.WriteLine("Diagnostic: quota properties ARE sent to Finder (expect a 90 s stall while mounting).");
        }
        MessageHelper.MessageReceived += (message, forceRefresh, silent) =>
        {
            if (!silent)
                Console.WriteLine(message);
        };

        using var host = new KestrelWebDavHost(engine, url);
        using var cts = new CancellationTokenSource();
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx =>
        {
            // Cancelling the default SIGTERM action keeps the process alive long enough to run the
            // shutdown below: eject, flush, stop.
            ctx.Cancel = true;
            cts.Cancel();
        });
        Console.CancelKeyPress += (sender, e) =>
        {
            e.Cancel = true;
            cts.Cancel();
        };

        try
        {
            await host.StartAsync(cts.Token);
        }
        catch (Exception ex)
        {
            var startMessage = $"Could not start the WebDAV server at {url}/: {ex.Message}";
            Console.Error.WriteLine(startMessage);
            if (dialogs)
                Archive.Recovery.Platform.Mac.MacDialogs.Alert(startMessage + "\n\nIs another program using that port?");
            return 1;
        }
        // Persisted locks are loaded only after the host started; a start failure returns before
        // touching them.
        await lockManager.LoadPersistedLocksAsync(cts.Token);

        // The pid file is written only once the port is bound, so a second instance never signals
        // an agent that failed to start.
        WritePidFile();
        Console.WriteLine();
        Console.WriteLine($"WebDAV server running at {host.BaseUrl}/");
        foreach (var credential in credentials)
            Console.WriteLine($"  {credential.repo_type}  {credential.repo_name}  ({credential.access_descriptor})");
        Console.WriteLine();

        Archive.Recovery.Platform.Mac.MacDriveMounter? mounter = null;
        if (wantMount)
        {
            // Mount state is kept under the data directory, outside the bundle.
            var mountDataDirectory = Path.Combine(new DefaultAppPaths().DataDirectory, "Volumes");
            mounter = new Archive.Recovery.Platform.Mac.MacDriveMounter(host.BaseUrl, volumeName, mountDataDirectory, message => Console.WriteLine(message));
            Console.WriteLine($"Mounting \"{mounter.VolumeName}\" in Finder ...");
            // Mounting can take a while; run it off the main thread so the host keeps serving.
            var mountError = await Task.Run(() => mounter.Mount());
            if (mountError != null)
            {
                Console.WriteLine(mountError);
                Console.WriteLine($"Finder:      Cmd-K -> {host.BaseUrl}/   (connect as Guest)");
                if (dialogs)
                    Archive.Recovery.Platform.Mac.MacDialogs.Alert($"The Data Vault could not be mounted in Finder.\n\n{mountError}\n\nThe server is running; connect by hand with Finder > Go > Connect to Server: {host.BaseUrl}/");
            }
            else
            {
                Console.WriteLine($"Finder:      mounted at {mounter.RootPath}  (sidebar -> Locations)");
                if (!HasFlag(args, "--no-open"))
                    mounter.Reveal();
            }
        }
        else
        {
            Console.WriteLine($"Finder:      Cmd-K -> {host.BaseUrl}/");
            Console.WriteLine($"GNOME Files: dav://{new Uri(host.BaseUrl).Authority}/");
        }

        // Watching for eject only makes sense when a mount actually succeeded and has a root path.
        var exitOnEject = mounter != null && mounter.RootPath != null && !HasFlag(args, "--no-eject-exit");
        Console.WriteLine(exitOnEject
            ? $"Press Ctrl+C, or eject \"{mounter!.VolumeName}\" in Finder, to stop."
            : "Press Ctrl+C to stop.");
        var remounting = 0;
        if (exitOnEject)
        {
            _ = Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(3000, cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    // The remount path unmounts briefly; without this pause the watcher would see
                    // that gap as an eject and stop the agent.
                    if (Volatile.Read(ref remounting) == 1)
                        continue;
                    if (!mounter!.IsMounted())
                    {
                        Console.WriteLine("The Finder volume was ejected; stopping.");
                        cts.Cancel();
                        return;
                    }
                }
            });
        }
        if (mounter != null)
        {
            // A second launch of the already-running app (it never quits) leaves a reveal request:
            // show the volume again (and bring up the Finder window), re-mounting first when the
            // mount does not answer. A request left over from before this start is discarded.
            var dataDirForReveal = new DefaultAppPaths().DataDirectory;
            // Drained once before the loop so a request written before this start does not trigger
            // an immediate reveal.
            Archive.Recovery.Platform.Mac.RevealRequest.TryConsume(dataDirForReveal);
            _ = Task.Run(async () =>
            {
                while (!cts.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(1000, cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }
                    if (!Archive.Recovery.Platform.Mac.RevealRequest.TryConsume(dataDirForReveal))
                        continue;
                    // Sets the flag that pauses the eject watcher; if already set, this request is
                    // skipped rather than waited on.
                    if (Interlocked.CompareExchange(ref remounting, 1, 0) != 0) // the eject watcher pauses while this runs
                        continue;
                    try
                    {
                        if (mounter.IsHealthy())
                            Console.WriteLine("The app was opened again; showing the volume in Finder.");
                        else
                        {
                            Console.WriteLine("The app was opened again and the volume does not answer; re-mounting it ...");
                            var revealError = mounter.Remount(true);
                            if (revealError != null)
                                Console.WriteLine(revealError);
                            else
                                Console.WriteLine($"Finder:      re-mounted at {mounter.RootPath}");
                        }
                        mounter.Reveal();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Showing the volume failed: {ex.Message}");
                    }
                    finally
                    {
                        // Always cleared, even when remount or reveal throws, or the eject watcher
                        // would stay paused for good.
                        Volatile.Write(ref remounting, 0);
                    }
                }
            });
        }

        try
        {
            await host.RunUntilCancelledAsync(cts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // The pid file goes first so a launch during the long shutdown does not signal an
            // agent that is stopping.
            DeletePidFile();
        }

        if (mounter != null)
        {
            Console.WriteLine("Ejecting the Finder volume ...");
            // The volume is ejected before flushing so no new saves arrive while the queue drains.
            await Task.Run(() => mounter.Unmount());
        }
        // Finish queued uploads/deletes before the server stops, so nothing the user saved is
        // left only in the local pending store.
        if (engine.WriteBehindEnabled && engine.PendingWriteBehindCount > 0)
        {
            Console.WriteLine($"Finishing {engine.PendingWriteBehindCount} queued upload(s)/delete(s) ...");
            // CancellationToken.None because cts is already cancelled; only the 5-minute limit
            // bounds the flush.
            var flushed = await engine.FlushWriteBehindAsync(TimeSpan.FromMinutes(5), CancellationToken.None);
            Console.WriteLine(flushed ? "Queue flushed." : $"Queue not empty after 5 minutes; {engine.PendingWriteBehindCount} item(s) resume at the next start.");
        }
        // The host is stopped last; uploads that did not finish stay in the pending store.
        await host.StopAsync();
        return 0;
    }

    /// <summary>
    /// Runs a short external tool (open) with arguments passed as argv, never through a shell.
    /// </summary>
    private static void RunTool(string file, string argument)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo(file) { UseShellExecute = false };
            psi.ArgumentList.Add(argument);
            using var process = System.Diagnostics.Process.Start(psi);
            // Waits at most 15 s so a hung tool cannot block the caller; the process is not
            // killed.
            process!.WaitForExit(15000);
        }
        catch
        {
        }
    }

    private static int Status()
    {
        var store = CreateStore();
        var storedAccount = store.Load(AccountKey);
        if (string.IsNullOrEmpty(storedAccount))
        {
            Console.WriteLine("Not logged in.");
            return 1;
        }
        var account = JsonConvert.DeserializeObject<StoredAccount>(storedAccount!)!;
        Console.WriteLine($"Logged in as {account.Username}");
        try
        {
            // Accepted-but-not-yet-uploaded saves (write-behind) and a delete that has not reached S3
            // yet are nobody's problem until the next run, but they are the user's data.
            var pending = new PendingUploadStore();
            var uploads = pending.LoadAll().Count;
            var deletes = pending.LoadDeletes().Count;
            Console.WriteLine(uploads == 0 && deletes == 0
                ? "Write-behind queue: empty"
                : $"Write-behind queue: {uploads} upload(s), {deletes} delete(s) pending in {pending.StoreDirectory}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Write-behind queue: unreadable ({ex.Message})");
        }
        return 0;
    }

    private static int Logout()
    {
        var store = CreateStore();
        store.Delete(AccountKey);
        // Cached indexes belong to the account being removed, so they are cleared with it.
        var removed = IndexDiskCache.Default.Clear();
        Console.WriteLine(removed > 0
            ? $"Logged out; removed {removed} cached backup index(es)."
            : "Logged out.");
        // Best-effort: leave no Login Item running for an account that is gone.
        var executable = Path.Combine(AppContext.BaseDirectory, "Data Vault Explorer");
        if (OperatingSystem.IsMacOS() && File.Exists(executable))
        {
            try
            {
                // The bundle executable sits next to this binary; exit code 0 within 15 s is taken
                // as removed, anything else is silent.
                var psi = new System.Diagnostics.ProcessStartInfo(executable, "--unregister-login-item") { UseShellExecute = false };
                using var p = System.Diagnostics.Process.Start(psi);
                if (p != null && p.WaitForExit(15000) && p.ExitCode == 0)
                    Console.WriteLine("Removed from Login Items.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"(could not remove the Login Item: {ex.Message})");
            }
        }
        return 0;
    }

    private sealed class StoredAccount
    {
        public string Username = null!;
        public string ApiKey = null!;
        public string ApiSecret = null!;
    }
}

/// <summary>
/// Writes every call to both writers in order; a failure in the first skips the second.
/// </summary>
internal sealed class TeeWriter : TextWriter
{
    private readonly TextWriter _first;
    private readonly TextWriter _second;

    public TeeWriter(TextWriter first, TextWriter second)
    {
        _first = first;
        _second = second;
    }

    /// <summary>
    /// Reports the console's encoding, which can differ from the UTF-8 log writer it also feeds.
    /// </summary>
    public override System.Text.Encoding Encoding => _first.Encoding;

    public override void Write(char value)
    {
        _first.Write(value);
        _second.Write(value);
    }

    public override void Write(string? value)
    {
        _first.Write(value);
        _second.Write(value);
    }

    public override void WriteLine(string? value)
    {
        _first.WriteLine(value);
        _second.WriteLine(value);
    }

    public override void Flush()
    {
        _first.Flush();
        _second.Flush();
    }
}
