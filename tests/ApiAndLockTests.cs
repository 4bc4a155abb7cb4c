/*
 * Tests for the remote API client, the credential provider and LockManager, run against the API
 * that StandIns serves at StandIns.ApiBase. Most tests sign in alice and bob, take an S3Direct
 * credential, and lock an object key from NewKey so that no test meets another test's lock. The
 * tests cover key exchange, stored credentials, lock request, renewal and release, conflicts
 * between users, offline checks of signed tokens, and locks reloaded from a shared secure store.
 * They also cover a stopped API, a write-behind upload under an auto lock, and the lease
 * properties of LockEntry.
 */
using System.Diagnostics;
using System.Text;
using Archive.Recovery.Core.Api;
using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Platform;
using Archive.Recovery.Core.Providers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Archive.Recovery.Tests;

public class ApiAndLockTests
{
    /// <summary>
    /// A fresh GUID in "N" format (32 hex digits, no hyphens) gives each test its own object key.
    /// </summary>
    private static string NewKey() => "locks/" + Guid.NewGuid().ToString("N") + ".docx";

    /// <summary>
    /// Builds a manager from the account's key, user and secret. The apiBase parameter lets the
    /// offline test point the manager at an API that has been stopped.
    /// </summary>
    private static LockManager ManagerFor(StandIns.Account a, ISecureStore? store = null, string? apiBase = null)
        => new(apiBase ?? StandIns.ApiBase, a.Key, a.User, a.Secret, store);

    [Fact]
    public async Task ApiClient_KeyExchange_Account_AndArchiveRequests()
    {
        // The base ends in "/". The check at the end of this test expects CreateUri to put exactly
        // one character between ApiBase and "getApiKey?".
        var api = new TorreVikApiClient(null, StandIns.ApiBase + "/");

        // A wrong password comes back as response_code false, not as an exception.
        var wrong = await api.GetApiKeyAsync("alice", "nope");
        Assert.False(wrong.Response!.response_code);
        var right = await api.GetApiKeyAsync("alice", "alice-pass");
        // The data object carries the key and secret that every later call in this test sends.
        var data = (JObject)right.Response!.data!;
        Assert.True(right.Response.response_code);

        var account = await api.GetArchiveAccountAsync((string)data["key"]!, "alice", (string)data["secret"]!);
        Assert.True(account.Response!.isValid);
        // The repo types are sorted before comparing, so the order of the credential list does not
        // matter.
        Assert.Equal(new[] { "Archive", "S3Compatible", "S3Direct", "SevenZip" }, account.Response.credentials.Select(c => c.repo_type.ToString()).OrderBy(t => t));
        Assert.Equal("us-east-1", account.Response.credentials[0].AWSRegion.SystemName);
        Assert.False((await api.GetArchiveAccountAsync((string)data["key"]!, "alice", "wrong secret")).Response!.isValid);

        // Submitting an archive request returns a token in data. Completing with that token
        // succeeds once and fails the second time.
        var submitted = await api.SubmitArchiveRequestAsync((string)data["key"]!, "alice", (string)data["secret"]!, "team-files", "a/b", 10, 1);
        var token = (string)((JObject)submitted.Response!.data!)["token"]!;
        Assert.True((await api.CompleteArchiveRequestAsync((string)data["key"]!, "alice", (string)data["secret"]!, "team-files", "a/b", 10, true, token, 1)).Response!.response_code);
        Assert.False((await api.CompleteArchiveRequestAsync((string)data["key"]!, "alice", (string)data["secret"]!, "team-files", "a/b", 10, true, token, 1)).Response!.response_code);
        Assert.Equal("getApiKey?", api.CreateUri("getApiKey")[(api.ApiBase.Length + 1)..]);
    }

    [Fact]
    public async Task CredentialProvider_StoresTheAnswer_InMemoryAndInAFile()
    {
        // The path sits in a fresh temp directory. The file store in the loop and the checks after
        // it use the same path.
        var file = Path.Combine(new TempPaths().DataDirectory, "secrets.json");
        // The same assertions run against both kinds of store.
        foreach (var store in new ISecureStore[] { new InMemorySecureStore(), new FileSecureStore(file) })
        {
            var provider = new CredentialProvider(StandIns.ApiBase + "/", store);
            var answer = await provider.GetChallengeAsync("bob", "bob-pass");
            Assert.True(answer!.isValid);
            Assert.False((await provider.GetChallengeAsync("bob", "wrong"))!.isValid);
            // Load returns null until Save has been called.
            Assert.Null(provider.Load());

            provider.Save(answer);
            // A second provider, given the base without the trailing slash, reads what the first
            // one saved through the shared store.
            Assert.Equal("team-files", new CredentialProvider(StandIns.ApiBase, store).Load()!.credentials.Single().repo);
            provider.ClearStored();
            Assert.Null(provider.Load());
        }
        // After the loop, the secrets file must be readable and writable by its owner only.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(file));
        // A fresh store over the same file returns null for a name that was never saved.
        Assert.Null(new FileSecureStore(file).Load("missing"));
    }

    [Fact]
    public async Task LockManager_Request_Status_Renew_Release()
    {
        var alice = await StandIns.SignInAsync("alice");
        var bob = await StandIns.SignInAsync("bob");
        var cred = alice.Repo(Credential.RepositoryType.S3Direct);
        var key = NewKey();
        var manager = ManagerFor(alice);

        var entry = await manager.RequestLockAsync(cred, key);
        manager.RegisterLock(entry);
        Assert.Equal("alice", entry.UserId);
        Assert.False(entry.IsAutoLock);
        // The lock lasts about 1800 seconds. The range allows for the time the request takes.
        Assert.InRange((entry.ExpiresAt - DateTime.UtcNow).TotalSeconds, 1790, 1801);
        // For its holder, the manager returns the very entry that was registered. Bob's manager
        // sees a separate entry that names alice.
        Assert.Same(entry, await manager.GetLockStatusAsync(cred, key));
        Assert.Equal("alice", (await ManagerFor(bob).GetLockStatusAsync(bob.Repo(Credential.RepositoryType.S3Direct), key))!.HolderUsername);

        var first = entry.LockToken!;
        // The test waits just over a second before renewing and then expects a token different
        // from the first.
        await Task.Delay(1100);
        await manager.RenewLockAsync(entry);
        Assert.NotEqual(first, entry.LockToken);
        // Tokens arrive in If-header form "(<token>)". Both the renewed token and the previous one
        // are accepted, and an unrelated one is refused.
        Assert.True(manager.ValidateLockToken(cred.repo, key, "(<" + entry.LockToken + ">)", out _));
        Assert.True(manager.ValidateLockToken(cred.repo, key, "(<" + first + ">)", out _));
        Assert.False(manager.ValidateLockToken(cred.repo, key, "(<opaquelocktoken:other>)", out _));

        await manager.ReleaseLockAsync(entry);
        Assert.Null(manager.GetHeldLock(cred.repo, key));
        Assert.Null(await ManagerFor(bob).GetLockStatusAsync(bob.Repo(Credential.RepositoryType.S3Direct), key));
        // Once released, the lock is gone for both users, but the activity log still records the
        // renewal.
        Assert.Contains(manager.GetActivityLog(), a => a.Action == "Renewed" && a.S3Key == key);
    }

    [Fact]
    public async Task AnotherUser_MeetsTheLock_AndGivesUpOnAnAutoLockAfterRetrying()
    {
        var alice = await StandIns.SignInAsync("alice");
        var bob = ManagerFor(await StandIns.SignInAsync("bob"));
        var cred = alice.Repo(Credential.RepositoryType.S3Direct);
        var userLockKey = NewKey();
        var autoLockKey = NewKey();
        await ManagerFor(alice).RequestLockAsync(cred, userLockKey);
        // The extra argument 120 makes this lock the one bob later meets as an auto lock.
        await ManagerFor(alice).RequestLockAsync(cred, autoLockKey, 120);

        // A plain request by bob throws LockConflictException, which carries alice's lock entry.
        var conflict = await Assert.ThrowsAsync<LockConflictException>(() => bob.RequestLockAsync(cred, userLockKey));
        Assert.Equal("alice", conflict.LockEntry.HolderUsername);
        Assert.False(conflict.LockEntry.IsAutoLock);

        var clock = Stopwatch.StartNew();
        // With maxRetries 2, the waits of 500 and 750 ms add up to 1250 ms, above the 1200 ms
        // floor asserted below.
        var autoConflict = await Assert.ThrowsAsync<LockConflictException>(() => bob.TryAcquireAutoLockAsync(cred, autoLockKey, maxRetries: 2));
        Assert.True(autoConflict.LockEntry.IsAutoLock);
        Assert.True(clock.ElapsedMilliseconds >= 1200, "two retries wait 500 and 750 ms");

        clock.Restart();
        // Against a user lock the call throws at once, without retrying, well under one second.
        await Assert.ThrowsAsync<LockConflictException>(() => bob.TryAcquireAutoLockAsync(cred, userLockKey));
        Assert.True(clock.ElapsedMilliseconds < 1000, "a user lock is not retried");
    }

    [Fact]
    public async Task SignedTokens_ValidateOffline_UnlessTampered()
    {
        var alice = await StandIns.SignInAsync("alice");
        var cred = alice.Repo(Credential.RepositoryType.S3Direct);
        var manager = ManagerFor(alice);
        var key = NewKey();
        var entry = await manager.RequestLockAsync(cred, key);

        // The signed token is checked without calling the API. The entry recovered from it must
        // match the key, user and jti of the real lock, with state Offline.
        Assert.True(manager.ValidateSignedTokenOffline(entry.LockToken!, cred, out var offline));
        Assert.Equal((key, "alice", entry.Jti, LockState.Offline), (offline.S3Key, offline.UserId, offline.Jti, offline.State));
        Assert.Equal(entry.OfflineLeaseExpiresAt, offline.OfflineLeaseExpiresAt);

        var parts = entry.LockToken!.Split('.');
        // Decodes the base64url payload. It swaps "-" and "_" back and pads with "=" to a multiple
        // of 4: a length of 10 gets (4-2)%4 = 2 pads, and a length of 12 gets none.
        var payload = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1].Replace('-', '+').Replace('_', '/') + new string('=', (4 - parts[1].Length % 4) % 4)));
        // The payload is re-encoded with a different user but keeps the original signature, so
        // validation has to fail.
        var forged = Convert.ToBase64String(Encoding.UTF8.GetBytes(payload.Replace("alice", "mallory"))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.False(manager.ValidateSignedTokenOffline(parts[0] + "." + forged + "." + parts[2], cred, out _));
        // The same token, checked against another credential, also fails.
        Assert.False(manager.ValidateSignedTokenOffline(entry.LockToken!, alice.Repo(Credential.RepositoryType.S3Compatible), out _));
    }

    [Fact]
    public async Task PersistedLock_IsReconnectedByTheNextStart()
    {
        var alice = await StandIns.SignInAsync("alice");
        var cred = alice.Repo(Credential.RepositoryType.S3Direct);
        var store = new InMemorySecureStore();
        var key = NewKey();
        // Both managers share one InMemorySecureStore. The second picks up the registered lock
        // when it loads the persisted locks.
        var first = ManagerFor(alice, store);
        var entry = await first.RequestLockAsync(cred, key);
        first.RegisterLock(entry);

        var next = ManagerFor(alice, store);
        LockEntry? reconnected = null;
        // LockReconnected must hand over the very entry the manager then holds.
        next.LockReconnected += (_, e) => reconnected = e;
        await next.LoadPersistedLocksAsync();

        var held = next.GetHeldLock(cred.repo, key);
        Assert.Same(held, reconnected);
        Assert.Equal(LockState.Locked, held!.State);
        Assert.Equal(entry.Jti, held.Jti);
        Assert.True(held.IsLocalHolder);
        Assert.True(next.ValidateLockToken(cred.repo, key, "(<" + held.LockToken + ">)", out _));
    }

    [Fact]
    public async Task WithTheApiStopped_AnAutoLockIsHandedBackOffline()
    {
        var alice = await StandIns.SignInAsync("alice");
        // The API is started and then stopped, which yields a base address that nothing answers.
        var (app, apiBase) = await StandIns.StartApiAsync();
        await app.StopAsync();
        var manager = ManagerFor(alice, apiBase: apiBase);
        string? apiError = null;
        manager.LockApiError += (_, m) => apiError = m;

        // With no service answering, the auto lock is granted locally with a "urn:uuid:" token,
        // and LockApiError reports the outage.
        using var context = await manager.TryAcquireAutoLockAsync(alice.Repo(Credential.RepositoryType.S3Direct), NewKey());

        Assert.StartsWith("urn:uuid:", context.Entry.LockToken);
        Assert.True(context.Entry.IsAutoLock && context.Entry.IsLocalHolder);
        Assert.Equal(LockState.Locked, context.Entry.State);
        Assert.StartsWith("Lock service unavailable", apiError);

        // A running API that refuses the lock (not bob's repository) gives no offline lock.
        var bob = ManagerFor(await StandIns.SignInAsync("bob"));
        // A running API that answers with a refusal produces InvalidOperationException instead of
        // a local lock.
        await Assert.ThrowsAsync<InvalidOperationException>(() => bob.TryAcquireAutoLockAsync(alice.Repo(Credential.RepositoryType.S3Compatible), NewKey()));
    }

    [Fact]
    public async Task WriteBehindUpload_RunsUnderAnAutoLock_ReleasedAfterwards()
    {
        var alice = await StandIns.SignInAsync("alice");
        var cred = alice.Repo(Credential.RepositoryType.S3Direct);
        var manager = ManagerFor(alice);
        var provider = new S3DirectProvider(cred);
        var store = new PendingUploadStore(new TempPaths());
        // Write-behind uploads for this provider now go through the lock manager.
        provider.EnableWriteBehind(store, manager);
        var key = NewKey();

        provider.WriteBehind!.QueueWrite(Saved.Entry(store, cred.repo_name, key, Encoding.UTF8.GetBytes("locked save")), knownNew: false);
        // Waits up to 30 seconds for the queued write to reach storage.
        Assert.True(await provider.WriteBehind.FlushAsync(key, TimeSpan.FromSeconds(30), default));

        // "locked save" is 11 UTF-8 bytes.
        Assert.Equal(11, (await new S3DirectProvider(cred).GetMetadataAsync(key))!.Size);
        // Polls for up to 50 × 100 ms = 5 s, because the test expects the release to be logged
        // after the flush returns.
        for (var i = 0; i < 50 && !manager.GetActivityLog().Any(a => a.Action == "Released" && a.S3Key == key); i++)
            await Task.Delay(100);
        // The log lists the newest entry first, so reversing it gives the order in which the
        // actions happened.
        Assert.Equal(new[] { "Auto-Lock", "Released" }, manager.GetActivityLog().Where(a => a.S3Key == key).Reverse().Select(a => a.Action));
        Assert.Null(manager.GetHeldLock(cred.repo, key));
    }

    [Fact]
    public void LockEntry_LeaseRules()
    {
        var now = DateTime.UtcNow;
        // Acquired one minute ago, with 29 minutes left and an offline lease seven days ahead,
        // this lock needs no renewal and is still valid offline.
        var fresh = new LockEntry { AcquiredAt = now.AddMinutes(-1), ExpiresAt = now.AddMinutes(29), OfflineLeaseExpiresAt = now.AddDays(7) };
        // Last renewed 16 minutes ago with only 4 minutes left, this lock needs renewal and is
        // near expiry. Its offline lease is left unset, so it is not valid offline.
        var old = new LockEntry { AcquiredAt = now.AddMinutes(-20), LastRenewedAt = now.AddMinutes(-16), ExpiresAt = now.AddMinutes(4) };

        Assert.Equal((false, false, false, true), (fresh.IsExpired, fresh.NeedsRenewal, fresh.IsNearExpiry, fresh.IsOfflineValid));
        Assert.Equal((false, true, true, false), (old.IsExpired, old.NeedsRenewal, old.IsNearExpiry, old.IsOfflineValid));
        // An expiry one second in the past already counts as expired.
        Assert.True(new LockEntry { ExpiresAt = now.AddSeconds(-1) }.IsExpired);
    }
}
