/*
 * Exercises the archive side of the recovery code against a new bucket in the local S3 server. A
 * backup set is uploaded, made of a zipped JSON index and a data zip. The provider then lists
 * machines and archive sets, loads and validates the index, and streams one file back out of its
 * zip. Further cases check that a later provider reuses the index from the disk cache, how zip
 * entries are found from index keys, which cached indexes get evicted, and how an index is browsed
 * as a folder tree.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text;
using Amazon.S3;
using Amazon.S3.Model;
using Archive.Recovery.Core.Extensions;
using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Providers;
using Archive.Recovery.Core.Utilities;
using Newtonsoft.Json;
using Xunit;

namespace Archive.Recovery.Tests;

public class ArchiveProviderTests
{
    public const string Machine = "PC-01";
    public const string ArchiveName = "2024-05-01_120000";
    public const string FileKey = @"C:\Users\bob\Documents\report.txt";

    /// <summary>
    /// Builds an in-memory zip with one text entry per pair. The archive is disposed before ToArray
    /// because the zip's central directory is only written on dispose, and leaveOpen keeps the
    /// MemoryStream usable for that read.
    /// </summary>
    public static byte[] Zip(params (string Name, string Text)[] entries)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (name, text) in entries)
                using (var w = new StreamWriter(zip.CreateEntry(name).Open()))
                    w.Write(text);
        return ms.ToArray();
    }

    /// <summary>
    /// Puts one backup set into the bucket: PC-01/2024-05-01_120000.bli (its index) and
    /// PC-01/2024-05-01_120000/C.zip (the files, named below the source root's parent).
    /// </summary>
    public static async Task PutBackupAsync(Credential cred)
    {
        // Both index entries point at the same data zip and share the Documents source folder, so
        // the zip stores them relative to that folder's parent, as Documents/report.txt and
        // Documents/sub/notes.txt.
        var index = new Dictionary<string, IndexInformation>
        {
            [FileKey] = new() { SizeOnDisk = 14, LastUpdate = new DateTime(2024, 4, 30), ContainedInArchive = ArchiveName + "/C.zip", Source = @"C:\Users\bob\Documents\" },
            [@"C:\Users\bob\Documents\sub\notes.txt"] = new() { SizeOnDisk = 5, LastUpdate = new DateTime(2024, 4, 29), ContainedInArchive = ArchiveName + "/C.zip", Source = @"C:\Users\bob\Documents\" },
        };
        using var s3 = new AmazonS3Client(cred.ui, cred.getSecret, cred.AWSRegion);
        await s3.PutObjectAsync(new PutObjectRequest { BucketName = cred.repo, Key = $"{Machine}/{ArchiveName}.bli", InputStream = new MemoryStream(Zip(("archive.idx", JsonConvert.SerializeObject(index)))) });
        await s3.PutObjectAsync(new PutObjectRequest { BucketName = cred.repo, Key = $"{Machine}/{ArchiveName}/C.zip", InputStream = new MemoryStream(Zip(("Documents/report.txt", "quarterly data"), ("Documents/sub/notes.txt", "notes"))) });
        // A plain object beside the archive set, which the listing in the first test must not
        // report as an archive.
        await s3.PutObjectAsync(new PutObjectRequest { BucketName = cred.repo, Key = $"{Machine}/readme.txt", ContentBody = "not an archive" });
    }

    [Fact]
    public async Task ListsMachinesAndArchives_LoadsTheIndex_AndReadsAFileOutOfItsZip()
    {
        var cred = StandIns.NewBucket(Credential.RepositoryType.SevenZip);
        await PutBackupAsync(cred);
        var cache = new IndexDiskCache(new TempPaths().DataDirectory);
        var provider = new ArchiveProvider(cred, cache);

        // Only one machine prefix exists in the bucket, so exactly one id comes back.
        Assert.Equal(new[] { Machine }, await provider.GetMachineIdsAsync());
        var items = await provider.GetArchiveCollection(Machine);
        // The index object appears with an empty data-set name and IsIndex true, and the data zip
        // appears as C.zip. Sorting by length puts the shorter ":True" first.
        Assert.Equal(new[] { ":True", "C.zip:False" }, items.Select(i => i.S3_DataSet + ":" + i.IsIndex).OrderBy(s => s.Length));
        // Each item's date comes from the set name 2024-05-01_120000, read as 12:00:00 on that
        // day.
        Assert.All(items, i => Assert.Equal(new DateTime(2024, 5, 1, 12, 0, 0), i.ArchiveDate));

        var index = await provider.LoadIndexAsync(Machine, ArchiveName);
        Assert.Equal(2, index!.Count);
        // Passes because every archive named by the index exists in the bucket; here that is only
        // C.zip.
        Assert.True(await index.ValidateIndex(Machine, provider));

        // GetArchive takes the set-relative path stored in the index, 2024-05-01_120000/C.zip,
        // together with the machine id.
        var archive = await provider.GetArchive(index[FileKey].ContainedInArchive, Machine);
        using var stream = provider.OpenFileStream(archive!, null, new KeyValuePair<string, IndexInformation>(FileKey, index[FileKey]));
        Assert.Equal("quarterly data", await new StreamReader(stream).ReadToEndAsync());

        // A second provider (the next start) reads the index from the disk cache.
        var messages = new List<string>();
        // The handler takes a lock because messages may be raised from other threads while the
        // load runs.
        MessageHelper.MessageReceivedHandler listen = (m, _, _) => { lock (messages) messages.Add(m); };
        // MessageReceived is a static event, so the handler is removed in finally to keep it from
        // collecting messages of other tests.
        MessageHelper.MessageReceived += listen;
        try
        {
            var again = await new ArchiveProvider(cred, cache).LoadIndexAsync(Machine, ArchiveName);
            // The second load returns the same keys as the first, showing the cached copy holds
            // the whole index.
            Assert.Equal(index.Keys.OrderBy(k => k), again!.Keys.OrderBy(k => k));
        }
        finally
        {
            MessageHelper.MessageReceived -= listen;
        }
        lock (messages)
            Assert.Contains(messages, m => m.Contains($"{Machine}/{ArchiveName}") && m.EndsWith("from disk cache"));
    }

    [Fact]
    public async Task MissingIndex_AndMissingArchive()
    {
        var cred = StandIns.NewBucket(Credential.RepositoryType.SevenZip);
        await PutBackupAsync(cred);
        var provider = new ArchiveProvider(cred, new IndexDiskCache(new TempPaths().DataDirectory));

        // A set name with no .bli object yields null rather than an exception.
        Assert.Null(await provider.LoadIndexAsync(Machine, "2023-01-01_000000"));
        var broken = new ConcurrentDictionary<string, IndexInformation>();
        broken["x"] = new IndexInformation { ContainedInArchive = ArchiveName + "/D.zip" };
        // D.zip was never uploaded, so validation of an index that names it fails.
        Assert.False(await broken.ValidateIndex(Machine, provider));
    }

    [Fact]
    public void ResolveZipEntry_TriesEachFallbackInOrder()
    {
        // Each entry answers exactly one fallback of ResolveZipEntry, so the returned text tells
        // which rule matched.
        var zip = new ZipArchive(new MemoryStream(Zip(
            ("exact/name.txt", "direct"), ("Documents/a.txt", "stripped"), ("/Documents/b.txt", "slash"),
            ("C:/Users/bob/Documents/c.txt", "whole"), ("d.txt", "by name"), ("Users/e.txt", "volume root"))));
        string? Resolve(string? primary, string key, string source = @"C:\Users\bob\Documents\")
        {
            var entry = ArchiveProvider.ResolveZipEntry(zip, primary, new KeyValuePair<string, IndexInformation>(key, new IndexInformation { Source = source }));
            if (entry == null) return null;
            using var r = new StreamReader(entry.Open());
            return r.ReadToEnd();
        }

        // A primary name that exists wins, even though the key points elsewhere.
        Assert.Equal("direct", Resolve("exact/name.txt", @"C:\x"));
        // The long-path prefix is dropped and the key is made relative to the Source folder's
        // parent, giving Documents/a.txt.
        Assert.Equal("stripped", Resolve(null, @"\\?\C:\Users\bob\Documents\a.txt"));
        // Documents/b.txt is absent, so the same relative name with a leading slash is tried.
        Assert.Equal("slash", Resolve(null, @"C:\Users\bob\Documents\b.txt"));
        // Next the whole key is tried with forward slashes, drive included.
        Assert.Equal("whole", Resolve(null, @"C:\Users\bob\Documents\c.txt"));
        // With no path form matching, the bare file name d.txt is used.
        Assert.Equal("by name", Resolve(null, @"C:\Users\bob\Documents\deep\d.txt"));
        // When Source is a volume root it has no parent, so the key is taken relative to the root,
        // giving Users/e.txt.
        Assert.Equal("volume root", Resolve(null, @"C:\Users\e.txt", @"C:\"));
        // When no rule matches, the method returns null instead of throwing.
        Assert.Null(Resolve(null, @"C:\Users\bob\Documents\missing.txt"));
    }

    [Fact]
    public void PickIndexesToDrop_DropsLeastRecentlyUsed_UntilWithinTheLimit_NeverTheKeptOne()
    {
        // Sizes total 450,000. By last use, B is oldest (1), then C (2), then A (3).
        var loaded = new Dictionary<string, long> { ["A"] = 200_000, ["B"] = 150_000, ["C"] = 100_000 };
        var lastUse = new Dictionary<string, long> { ["A"] = 3, ["B"] = 1, ["C"] = 2 };

        // Passing "b" still protects B, so the kept key matches case-insensitively. Dropping C
        // leaves 350,000, still over 300,000, so A goes too, leaving 150,000.
        Assert.Equal(new[] { "C", "A" }, ArchiveProvider.PickIndexesToDrop(loaded, k => lastUse[k], "b", 300_000));
        // Dropping B, the oldest, leaves 300,000, which is within 350,000, so nothing more is
        // dropped.
        Assert.Equal(new[] { "B" }, ArchiveProvider.PickIndexesToDrop(loaded, k => lastUse[k], "A", 350_000));
        // A total equal to the limit counts as within it, so nothing is dropped.
        Assert.Empty(ArchiveProvider.PickIndexesToDrop(loaded, k => lastUse[k], "A", 450_000));
        // After B and C go, 200,000 still exceeds 1, but the kept A is never picked.
        Assert.Equal(new[] { "B", "C" }, ArchiveProvider.PickIndexesToDrop(loaded, k => lastUse[k], "A", 1));
    }

    [Fact]
    public void IndexProvider_ListsAndResolvesTheIndexTree()
    {
        var index = new ConcurrentDictionary<string, IndexInformation>();
        index[@"C:\Users\bob\a.txt"] = new IndexInformation { SizeOnDisk = 3 };
        index[@"C:\Users\bob\sub\b.txt"] = new IndexInformation { SizeOnDisk = 4 };
        // A key with the long-path prefix is listed under its plain drive name D:.
        index[@"\\?\D:\c.txt"] = new IndexInformation { SizeOnDisk = 5 };
        var provider = new IndexProvider("repo", Machine, index);

        // The root listing holds one entry per drive.
        Assert.Equal(new[] { "C:", "D:" }, provider.GetListing("").Select(e => e.Name).OrderBy(n => n));
        Assert.All(provider.GetListing("/"), e => Assert.True(e.IsDirectory));
        // Path lookup ignores case and takes forward slashes.
        var bob = provider.GetListing("c:/users/BOB");
        Assert.Equal(new[] { "a.txt:False", "sub:True" }, bob.Select(e => e.Name + ":" + e.IsDirectory).OrderBy(n => n));
        // A file entry's S3Key is its original index key, not the browsed path.
        Assert.Equal(@"C:\Users\bob\a.txt", bob.Single(e => !e.IsDirectory).S3Key);
        Assert.True(provider.TryResolve("C:/USERS/bob/sub/b.txt", out var hit));
        Assert.Equal(4, hit!.Value.Value.SizeOnDisk);
        // A folder path has no index entry, so it does not resolve.
        Assert.False(provider.TryResolve("C:/Users/bob", out _));
        Assert.Equal(5, provider.GetFileInfo("D:/c.txt")!.Size);
        // Unknown paths give null file info.
        Assert.Null(provider.GetFileInfo("D:/none.txt"));
    }
}
