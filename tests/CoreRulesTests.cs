/*
 * Checks core rules that need no S3 server: which repository kinds a router serves and what each
 * credential permits, and lock handling by repository kind. It also covers how the pending upload
 * store treats damaged records, when the index disk cache counts as a hit, the string and
 * collection helpers, and loading an index from a JSON file. Each test builds its own objects,
 * with files under a new temporary data directory.
 */
using System.Collections.Concurrent;
using System.Text;
using Archive.Recovery.Core.Extensions;
using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Providers;
using Newtonsoft.Json;
using Xunit;

namespace Archive.Recovery.Tests;

public class CoreRulesTests
{
    /// <summary>
    /// Builds a credential with every permission on except those switched off, so each assertion
    /// changes one flag.
    /// </summary>
    private static Credential Cred(Credential.RepositoryType type, bool add = true, bool delete = true, bool overwrite = true)
        => new() { repo = "bucket", repo_name = type.ToString(), repo_type = type, ui = "k", getSecret = "s", allow_add = add, allow_delete = delete, allow_overwrite = overwrite, allow_download = true };

    [Fact]
    public void Router_Capabilities_AndProvidersPerKind()
    {
        var creds = Enum.GetValues<Credential.RepositoryType>().Select(t => Cred(t)).ToList();
        // One credential of every repository kind is registered, so each lookup below succeeds or
        // fails by kind alone.
        var router = new RepositoryRouter(creds, new LockManager("http://127.0.0.1:9"));

        // A move needs both delete and overwrite; lacking either one refuses it.
        Assert.False(router.SupportsCapability(Cred(Credential.RepositoryType.S3Direct, delete: false), RepositoryCapability.Move));
        Assert.False(router.SupportsCapability(Cred(Credential.RepositoryType.S3Direct, overwrite: false), RepositoryCapability.Move));
        Assert.True(router.SupportsCapability(Cred(Credential.RepositoryType.S3Direct), RepositoryCapability.Move));
        // A copy needs only add, so it is allowed with delete and overwrite off and refused
        // without add.
        Assert.True(router.SupportsCapability(Cred(Credential.RepositoryType.S3Direct, delete: false, overwrite: false), RepositoryCapability.Copy));
        Assert.False(router.SupportsCapability(Cred(Credential.RepositoryType.S3Direct, add: false), RepositoryCapability.Copy));

        // Three kinds get a direct provider and the two archive formats get an archive provider.
        // The lowercase lookups show that names match case-insensitively.
        Assert.Equal(new[] { "Archive", "S3Compatible", "S3Direct" }, creds.Where(c => router.GetDirectProvider(c.repo_name) != null).Select(c => c.repo_name).OrderBy(n => n));
        Assert.Equal(new[] { "SevenZip", "Tar" }, creds.Where(c => router.GetArchiveProvider(c.repo_name.ToLowerInvariant()) != null).Select(c => c.repo_name).OrderBy(n => n));
        Assert.True(router.TryGetCredential("s3direct", out var found));
        Assert.Equal(Credential.RepositoryType.S3Direct, found.repo_type);
    }

    [Fact]
    public async Task ExecuteWithLock_BypassesLocksOutsideS3Direct_AndRefusesAForeignToken()
    {
        var router = new RepositoryRouter(new List<Credential>(), new LockManager("http://127.0.0.1:9"));
        var ran = 0;
        // For each kind other than S3Direct the action runs even though the lock token is unknown,
        // so locks are not checked there.
        foreach (var type in new[] { Credential.RepositoryType.S3Compatible, Credential.RepositoryType.Archive, Credential.RepositoryType.SevenZip })
            await router.ExecuteWithLockAsync(Cred(type), "k", "(<opaquelocktoken:x>)", () => { ran++; return Task.CompletedTask; }, new RecordingResponse());
        Assert.Equal(3, ran);

        var resp = new RecordingResponse();
        // For S3Direct the same unknown token stops the action: the counter stays at 3, and the
        // response gets status 423 with a lock-token-submitted error.
        await router.ExecuteWithLockAsync(Cred(Credential.RepositoryType.S3Direct), "k", "(<opaquelocktoken:x>)", () => { ran++; return Task.CompletedTask; }, resp);
        Assert.Equal(3, ran);
        Assert.Equal(423, resp.StatusCode);
        Assert.Contains("lock-token-submitted", Encoding.UTF8.GetString(resp.Body.ToArray()));
    }

    [Fact]
    public void PendingUploadStore_KeepsGoodRecords_AndDropsOrSkipsBrokenOnes()
    {
        var store = new PendingUploadStore(new TempPaths());
        var good = Saved.Entry(store, "r", "good.txt", new byte[1]);
        var orphan = Saved.Entry(store, "r", "orphan.txt", new byte[1]);
        // Removing the temp file makes this record an orphan, whose JSON the store must discard.
        File.Delete(orphan.LocalTempPath);
        // An unparsable record, and below it a leftover .json.new file; neither may show up as an
        // entry.
        File.WriteAllText(Path.Combine(store.StoreDirectory, "corrupt.json"), "{ not json");
        File.WriteAllText(Path.Combine(store.StoreDirectory, "half.json.new"), "{}");
        store.AddDelete(new PendingDelete { Id = "d", RepoName = "r", S3Key = "x.txt" });
        // A delete with an empty key is invalid and must be discarded on load.
        store.AddDelete(new PendingDelete { Id = "empty", RepoName = "r", S3Key = "" });

        // Only the good upload survives. The orphan's record file is removed, while the corrupt
        // one is left in place.
        Assert.Equal(new[] { good.Id }, store.LoadAll().Select(e => e.Id));
        Assert.False(File.Exists(Path.Combine(store.StoreDirectory, orphan.Id + ".json")));
        Assert.True(File.Exists(Path.Combine(store.StoreDirectory, "corrupt.json")));
        Assert.Equal(new[] { "x.txt" }, store.LoadDeletes().Select(d => d.S3Key));
        // The invalid delete's record file is gone after loading.
        Assert.False(File.Exists(Path.Combine(store.StoreDirectory, "empty.del.json")));

        store.Remove(good.Id);
        store.RemoveDelete("d");
        Assert.Empty(store.LoadAll());
        Assert.Empty(store.LoadDeletes());
        // Removing an upload also deletes its local temp file.
        Assert.False(File.Exists(good.LocalTempPath));
    }

    [Fact]
    public void IndexDiskCache_HitMissAndCorrupt()
    {
        var cache = new IndexDiskCache(new TempPaths().DataDirectory);
        // An entry is keyed by bucket and object key and stamped with the ETag and size it was
        // cached from.
        cache.Write("b", "m/a.bli", "\"e1\"", 100, "{\"k\":1}");

        Assert.True(cache.TryRead("b", "m/a.bli", "\"e1\"", 100, out var json));
        Assert.Equal("{\"k\":1}", json);
        // A different ETag is a miss, and the stale file is deleted.
        Assert.False(cache.TryRead("b", "m/a.bli", "\"e2\"", 100, out _));
        Assert.False(File.Exists(cache.PathFor("b", "m/a.bli")));

        cache.Write("b", "m/a.bli", "\"e1\"", 100, "{\"k\":1}");
        // A size that differs by one byte is also a miss.
        Assert.False(cache.TryRead("b", "m/a.bli", "\"e1\"", 101, out _));
        cache.Write("b", "m/a.bli", "\"e1\"", 100, "{\"k\":1}");
        // Overwriting the cached file with garbage makes the read fail with null output and
        // removes the file.
        File.WriteAllBytes(cache.PathFor("b", "m/a.bli"), new byte[] { 1, 2, 3 });
        Assert.False(cache.TryRead("b", "m/a.bli", "\"e1\"", 100, out json));
        Assert.Null(json);
        Assert.False(File.Exists(cache.PathFor("b", "m/a.bli")));
        // A key that was never written is a plain miss.
        Assert.False(cache.TryRead("b", "other.bli", "\"e1\"", 100, out _));

        cache.Write("b", "m/a.bli", "\"e1\"", 100, "{\"k\":1}");
        Assert.True(cache.SizeBytes > 0);
        // Clear returns the number of files removed, one here, and leaves the cache empty.
        Assert.Equal(1, cache.Clear());
        Assert.Equal(0, cache.SizeBytes);
    }

    [Fact]
    public void StringExtensions()
    {
        Assert.Equal("0 bytes", 0L.ConvertToSize());
        // Sizes use 1024-based units: 1536 is 1.5 KB, and 12,884,901,888 is 12 × 1024³, shown as
        // 12 GB. Negative sizes throw.
        Assert.Equal("1.5 KB", 1536L.ConvertToSize());
        Assert.Equal("12 GB", 12884901888L.ConvertToSize());
        Assert.Throws<ArgumentException>(() => (-1L).ConvertToSize());
        Assert.Equal("900150983CD24FB0D6963F7D28E17F72", "abc".CreateMD5());
        // TrimStart takes a string prefix and removes it only when present.
        Assert.Equal("b/c", "a/b/c".TrimStart("a/"));
        Assert.Equal("a/b", "a/b".TrimStart("x"));
        // Five items in batches of two give sizes 2, 2 and 1.
        Assert.Equal(new[] { 2, 2, 1 }, Enumerable.Range(0, 5).Batch(2).Select(b => b.Count()));
    }

    [Fact]
    public async Task IndexExtensions_LoadFromDisk_AndReferencedArchives()
    {
        var path = Path.Combine(new TempPaths().DataDirectory, "index.json");
        var index = new ConcurrentDictionary<string, IndexInformation>();
        index["keep"] = new IndexInformation();
        // Loading from a file that does not exist leaves the existing entries untouched.
        index.DeserializeFromDisk(path);
        Assert.Equal(new[] { "keep" }, index.Keys);

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonConvert.SerializeObject(new Dictionary<string, IndexInformation>
        {
            ["a"] = new() { ContainedInArchive = "x/1.zip", LastUpdate = new DateTime(2024, 1, 2) },
            ["b"] = new() { ContainedInArchive = "x/2.zip" },
            ["c"] = new() { ContainedInArchive = "x/1.zip" },
        }));
        // With the file present, its contents replace the entries: "keep" is gone and only a, b
        // and c remain.
        index.DeserializeFromDisk(path);
        Assert.Equal(new[] { "a", "b", "c" }, index.Keys.OrderBy(k => k));
        // Each archive name is reported once, though a and c share x/1.zip.
        Assert.Equal(new[] { "x/1.zip", "x/2.zip" }, index.GetReferencedArchives().OrderBy(a => a));

        var loaded = new ConcurrentDictionary<string, IndexInformation>();
        var stages = new List<string>();
        // The async loader reports its progress through the callback, ending with a success
        // message.
        await loaded.DeserializeFromDiskAsync(path, stages.Add);
        Assert.Equal(new DateTime(2024, 1, 2), loaded["a"].LastUpdate);
        Assert.Equal("Index loaded successfully", stages.Last());
    }
}
