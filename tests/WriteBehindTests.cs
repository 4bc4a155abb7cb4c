/*
 * Tests the write-behind queue of S3DirectProvider directly, without HTTP. Queue() builds a
 * provider over a new bucket whose uploads and deletes go through GatedBackend, which holds all
 * work until a test opens its Gate; this lets the test inspect what the provider shows while
 * entries are still queued. Entries are saved into a PendingUploadStore by Saved.Entry, queued
 * with QueueWrite or QueueDelete, and FlushAsync is awaited before storage is read through a plain
 * provider. Later tests use the built-in backend with a LockManager, resume from a store left on
 * disk, or make the backend throw to reach the failure path.
 */
using System.Text;
using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Providers;
using Xunit;

namespace Archive.Recovery.Tests;

public class WriteBehindTests
{
    /// <summary>Uploads and deletes through a plain provider once the gate opens; or always fails.</summary>
    private sealed class GatedBackend : IWriteBehindBackend
    {
        /// <summary>
        /// A separate provider over the same credential with no write-behind enabled, so its puts
        /// and deletes go straight to the bucket.
        /// </summary>
        private readonly S3DirectProvider _provider;
        /// <summary>
        /// RunContinuationsAsynchronously keeps SetResult from running the waiting upload inline on
        /// the test's own thread.
        /// </summary>
        public readonly TaskCompletionSource Gate = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Checked only after the gate opens, so with Fail set every upload attempt throws the same
        /// IOException.
        /// </summary>
        public bool Fail;
        public GatedBackend(S3DirectProvider provider) => _provider = new S3DirectProvider(provider.Credential);

        /// <summary>
        /// Waits for the gate but can still be cancelled through ct, then uploads the temp file
        /// with the entry's stored MD5 and returns the provider's result.
        /// </summary>
        public async Task<string> UploadAsync(PendingUploadEntry entry, CancellationToken ct)
        {
            await Gate.Task.WaitAsync(ct);
            if (Fail) throw new IOException("storage unreachable");
            return (await _provider.PutFromFileAsync(entry.S3Key, entry.LocalTempPath, entry.ContentMd5!, ct: ct))!;
        }

        /// <summary>
        /// Unlike uploads, this waits on the gate without the token, so cancelling does not end the
        /// wait.
        /// </summary>
        public async Task DeleteKeysAsync(IList<string> keys, CancellationToken ct)
        {
            await Gate.Task;
            await _provider.BatchDeleteAsync(keys, ct);
        }

        /// <summary>
        /// Listing is not gated, so keys under a folder can be listed while uploads and deletes are
        /// still held.
        /// </summary>
        public Task<List<string>> ListKeysUnderAsync(string folderKey, CancellationToken ct) => _provider.ListKeysUnderAsync(folderKey, ct);
    }

    /// <summary>
    /// Reads storage through a plain provider; null means the key has not reached the bucket.
    /// </summary>
    private static Task<string?> InS3(Credential cred, string key) => Dav.InS3(cred, key);

    /// <summary>A provider over a new bucket, its write-behind going through a gated backend.</summary>
    private static (Credential, S3DirectProvider, PendingUploadStore, GatedBackend) Queue()
    {
        // Each call gets a new bucket, so tests cannot see one another's keys.
        var provider = new S3DirectProvider(StandIns.NewBucket());
        var store = new PendingUploadStore(new TempPaths());
        var backend = new GatedBackend(provider);
        provider.EnableWriteBehind(backend, store, null);
        return (provider.Credential, provider, store, backend);
    }

    [Fact]
    public async Task QueuedFile_IsListedAndReadBeforeUpload_AndInS3AfterFlush()
    {
        var (cred, provider, store, backend) = Queue();

        // The save is queued without any upload; the ETag is the quoted MD5 hex of the body.
        var write = provider.WriteBehind!.QueueWrite(Saved.Entry(store, cred.repo_name, "dir/new.txt", Encoding.UTF8.GetBytes("saved")), knownNew: true);

        Assert.Equal("\"" + write.Entry.ContentMd5 + "\"", write.ETag);
        // The queued key alone is enough to make "dir" show as a folder, with new.txt inside it
        // sized 5 bytes for "saved".
        Assert.Contains(await provider.GetListingAsync(""), e => e.IsDirectory && e.Name == "dir");
        Assert.Equal(5, (await provider.GetListingAsync("dir")).Single(e => e.Name == "new.txt").Size);
        using (var read = await provider.OpenReadAsync("dir/new.txt"))
            Assert.Equal("saved", await new StreamReader(read).ReadToEndAsync());
        // Reading from offset 1 returns "av" from "saved", served from the local copy.
        Assert.Equal("av", await new StreamReader(await provider.OpenReadRangeAsync("dir/new.txt", 1, 2)).ReadToEndAsync());
        // With the gate closed, nothing is in the bucket yet and exactly one write is pending.
        Assert.Null(await InS3(cred, "dir/new.txt"));
        Assert.Equal(1, provider.WriteBehind.PendingWrites);

        backend.Gate.SetResult();
        // A null key flushes everything. Once the upload ends, the store entry, the temp file and
        // the pending write are all gone.
        Assert.True(await provider.WriteBehind.FlushAsync(null, TimeSpan.FromSeconds(30), default));

        Assert.Equal("saved", await InS3(cred, "dir/new.txt"));
        Assert.Empty(store.LoadAll());
        Assert.False(File.Exists(write.Entry.LocalTempPath));
        Assert.Null(provider.WriteBehind.GetPendingWrite("dir/new.txt"));
    }

    [Fact]
    public async Task QueuedFile_MovedToAnotherRepository_GoesThereAndNotUp()
    {
        var (cred, provider, store, backend) = Queue();
        var other = new S3DirectProvider(StandIns.NewBucket());
        provider.WriteBehind!.QueueWrite(Saved.Entry(store, cred.repo_name, "m.txt", Encoding.UTF8.GetBytes("pending")), knownNew: true);

        // The move returns false here, yet after the flush the queued body is found in the other
        // bucket and never in the source.
        Assert.False(await provider.CrossRepoMoveAsync(other, "m.txt", "m.txt"));

        backend.Gate.SetResult();
        Assert.True(await provider.WriteBehind.FlushAsync(null, TimeSpan.FromSeconds(30), default));
        Assert.Equal("pending", await InS3(other.Credential, "m.txt"));
        Assert.Null(await InS3(cred, "m.txt"));
        Assert.Empty(store.LoadAll());
    }

    [Fact]
    public async Task NewerWrite_SupersedesTheOlder()
    {
        var (cred, provider, store, backend) = Queue();

        // Both saves target "f.txt". After the flush, only "two" is in storage, and the first
        // save's temp file is deleted even though it was never uploaded.
        var first = provider.WriteBehind!.QueueWrite(Saved.Entry(store, cred.repo_name, "f.txt", Encoding.UTF8.GetBytes("one")), true);
        provider.WriteBehind.QueueWrite(Saved.Entry(store, cred.repo_name, "f.txt", Encoding.UTF8.GetBytes("two")), true);
        backend.Gate.SetResult();
        Assert.True(await provider.WriteBehind.FlushAsync("f.txt", TimeSpan.FromSeconds(30), default));

        Assert.Equal("two", await InS3(cred, "f.txt"));
        Assert.False(File.Exists(first.Entry.LocalTempPath));
        Assert.Empty(store.LoadAll());
    }

    [Fact]
    public async Task QueuedDelete_HidesTheKeyAtOnce_ThenDeletes()
    {
        var (cred, provider, store, backend) = Queue();
        // These keys are seeded before the deletes are queued.
        await provider.PutAsync("keep.txt", new MemoryStream(new byte[1]));
        await provider.PutAsync("gone.txt", new MemoryStream(new byte[1]));
        await provider.PutAsync("folder/x.txt", new MemoryStream(new byte[1]));
        // A save inside the folder that the delete overtakes.
        provider.WriteBehind!.QueueWrite(Saved.Entry(store, cred.repo_name, "folder/y.txt", new byte[2]), true);

        // The second argument marks "folder" as a folder, so everything under it is deleted.
        provider.WriteBehind.QueueDelete("gone.txt", false);
        provider.WriteBehind.QueueDelete("folder", true);

        // Queued deletes hide keys at once: existence checks, metadata, listings and key lists all
        // act as if the keys were already gone.
        Assert.False(await provider.ExistsAsync("gone.txt"));
        Assert.Null(await provider.GetMetadataAsync("folder/x.txt"));
        Assert.Equal(new[] { "keep.txt" }, (await provider.GetListingAsync("")).Select(e => e.Name));
        Assert.Empty(await provider.ListKeysUnderAsync("folder"));

        backend.Gate.SetResult();
        // Waits until the delete covering a key inside the folder has run, before the flush of
        // everything else.
        Assert.True(await provider.WriteBehind.WaitForDeletesAsync("folder/x.txt", TimeSpan.FromSeconds(30), default));
        Assert.True(await provider.WriteBehind.FlushAsync(null, TimeSpan.FromSeconds(30), default));
        // Only keep.txt is left in storage, so folder/y.txt, queued before the folder delete, was
        // never uploaded.
        Assert.Equal(new[] { "keep.txt" }, (await new S3DirectProvider(cred).GetListingAsync("")).Select(e => e.Name));
        Assert.Empty(store.LoadDeletes());
        Assert.Empty(store.LoadAll());
    }

    [Fact]
    public async Task QueuedDelete_OfAKeyWithoutItsSlash_TakesEverythingUnderIt()
    {
        var (cred, provider, _, backend) = Queue();
        // Writes an empty "Old/" marker plus a key under it.
        await provider.PutAsync("Old/", Stream.Null);
        await provider.PutAsync("Old/o.txt", new MemoryStream(new byte[1]));

        // Queued without the folder flag and without a slash, the delete still hides both the
        // marker and the child, and the flush removes both.
        provider.WriteBehind!.QueueDelete("Old", false);
        Assert.Empty(await provider.GetListingAsync(""));
        Assert.False(await provider.ExistsAsync("Old/o.txt"));

        backend.Gate.SetResult();
        Assert.True(await provider.WriteBehind.FlushAsync(null, TimeSpan.FromSeconds(30), default));
        Assert.Empty(await new S3DirectProvider(cred).ListKeysUnderAsync("Old"));
    }

    [Fact]
    public async Task QueuedDelete_StoppedByAnotherUsersLock_IsDropped_AndTheFilesStay()
    {
        var alice = await StandIns.SignInAsync("alice");
        var bob = await StandIns.SignInAsync("bob");
        var cred = bob.Repo(Credential.RepositoryType.S3Direct);
        var dir = "t" + Guid.NewGuid().ToString("N")[..8];
        var provider = new S3DirectProvider(cred);
        foreach (var name in new[] { "/notes.txt", "/sub/a.txt", "/sub/b.txt" })
            await provider.PutAsync(dir + name, new MemoryStream(Encoding.UTF8.GetBytes(name)));
        // The first account locks two of the three files.
        var aliceLocks = new LockManager(StandIns.ApiBase, alice.Key, alice.User, alice.Secret);
        await aliceLocks.RequestLockAsync(alice.Repo(Credential.RepositoryType.S3Direct), dir + "/notes.txt");
        await aliceLocks.RequestLockAsync(alice.Repo(Credential.RepositoryType.S3Direct), dir + "/sub/b.txt");
        var store = new PendingUploadStore(new TempPaths());
        // The queue uses the built-in backend with the second account's LockManager, so deletes of
        // files the first account has locked are stopped.
        provider.EnableWriteBehind(store, new LockManager(StandIns.ApiBase, bob.Key, bob.User, bob.Secret));

        provider.WriteBehind!.QueueDelete(dir + "/notes.txt", false);
        provider.WriteBehind.QueueDelete(dir + "/sub", true);
        // The flush succeeds even though neither delete runs.
        Assert.True(await provider.WriteBehind.FlushAsync(null, TimeSpan.FromSeconds(30), default));

        // The whole folder delete is dropped because sub/b.txt is locked, so sub/a.txt stays even
        // though nobody locked it.
        Assert.Equal("/notes.txt", await InS3(cred, dir + "/notes.txt"));
        Assert.Equal("/sub/a.txt", await InS3(cred, dir + "/sub/a.txt"));
        // Dropped deletes are removed from the store and not retried.
        Assert.Empty(store.LoadDeletes());
        Assert.Equal(new[] { "notes.txt", "sub" }, (await provider.GetListingAsync(dir)).Select(e => e.Name).Order());
    }

    [Fact]
    public async Task NewQueue_ResumesWhatTheLastRunLeftInTheStore()
    {
        var cred = StandIns.NewBucket();
        var paths = new TempPaths();
        var store = new PendingUploadStore(paths);
        // Leaves an upload for this bucket, an upload for another repository and a pending delete
        // in the store, as an earlier run would have left them.
        Saved.Entry(store, cred.repo_name, "left.txt", Encoding.UTF8.GetBytes("from last run"));
        Saved.Entry(store, "another repo", "not-mine.txt", new byte[1]);
        await new S3DirectProvider(cred).PutAsync("old.txt", new MemoryStream(new byte[1]));
        store.AddDelete(new PendingDelete { Id = "d1", RepoName = cred.repo_name, S3Key = "old.txt", QueuedAt = DateTime.UtcNow });

        var provider = new S3DirectProvider(cred);
        // A fresh store over the same directory loads what is on disk; this provider's queue takes
        // up only entries whose repo name matches its own.
        provider.EnableWriteBehind(new PendingUploadStore(paths), null);
        Assert.True(await provider.WriteBehind!.FlushAsync(null, TimeSpan.FromSeconds(30), default));

        Assert.Equal("from last run", await InS3(cred, "left.txt"));
        Assert.Null(await InS3(cred, "old.txt"));
        // The other repository's entry stays in the store, untouched by this queue.
        Assert.Equal(new[] { "not-mine.txt" }, store.LoadAll().Select(e => e.S3Key));
    }

    [Fact]
    public async Task UploadThatKeepsFailing_RaisesSaveFailed_AndKeepsTheLocalCopy()
    {
        var cred = StandIns.NewBucket();
        var provider = new S3DirectProvider(cred);
        var store = new PendingUploadStore(new TempPaths());
        // The gate is opened up front, so every attempt fails at once.
        var backend = new GatedBackend(provider) { Fail = true };
        backend.Gate.SetResult();
        var failed = new TaskCompletionSource<string>();
        // SaveFailed is static, so the handler filters by repository name to ignore failures
        // raised by other queues.
        SaveFailureNotifier.SaveFailedHandler handler = (entry, error) =>
        {
            if (entry.RepoName == cred.repo_name) failed.TrySetResult(error);
        };
        SaveFailureNotifier.SaveFailed += handler;
        try
        {
            provider.EnableWriteBehind(backend, store, null);
            var write = provider.WriteBehind!.QueueWrite(Saved.Entry(store, cred.repo_name, "f.txt", new byte[3]), true);

            // Waits at most 30 seconds for the event. By then the write is marked failed after
            // MaxAttempts tries, and its temp file and store entry are kept.
            Assert.Equal("storage unreachable", await failed.Task.WaitAsync(TimeSpan.FromSeconds(30)));
            Assert.True(write.Failed);
            Assert.Equal(WriteBehindQueue.MaxAttempts, write.Attempts);
            Assert.True(File.Exists(write.Entry.LocalTempPath));
            Assert.Single(store.LoadAll());
            // The flush returns true within one second even though the failed write is still in
            // the store.
            Assert.True(await provider.WriteBehind.FlushAsync(null, TimeSpan.FromSeconds(1), default));
        }
        finally
        {
            // Unsubscribing in finally keeps the handler from staying on the static event after
            // this test ends.
            SaveFailureNotifier.SaveFailed -= handler;
        }
    }
}
