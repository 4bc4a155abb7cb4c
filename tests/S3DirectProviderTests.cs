/*
 * Runs the direct S3 provider against a new bucket of the local S3 server, seeding each object
 * with the text "body of" plus its key. The tests cover folder listing and whole, ranged and
 * seekable reads. They also cover uploads checked against an MD5, and copying, moving and deleting
 * folders, including the rollback of a failed copy. Moves across repositories and extended
 * properties kept in sidecar objects that follow their object are checked too.
 */
using System.Security.Cryptography;
using System.Text;
using Archive.Recovery.Core.Providers;
using Xunit;

namespace Archive.Recovery.Tests;

public class S3DirectProviderTests
{
    /// <summary>
    /// Uploads each key with a body naming that key, so reads can be matched to the object they
    /// came from.
    /// </summary>
    private static async Task<S3DirectProvider> ProviderWith(params string[] keys)
    {
        var provider = new S3DirectProvider(StandIns.NewBucket());
        foreach (var key in keys)
            await provider.PutAsync(key, new MemoryStream(Encoding.UTF8.GetBytes("body of " + key)));
        return provider;
    }

    private static async Task<string> ReadAsync(Stream stream)
    {
        // Disposes the stream after reading so no provider stream stays open.
        using (stream)
            return await new StreamReader(stream).ReadToEndAsync();
    }

    [Fact]
    public async Task Listing_ShowsFilesAndSubfolders_AndHidesTheXattrFolder()
    {
        var provider = await ProviderWith("docs/a.txt", "docs/sub/b.txt", "docs/.xattr/a.txt", "other.txt");

        // The virtual path is accepted with both a leading and a trailing slash.
        var listing = await provider.GetListingAsync("/docs/");

        // Only direct children appear. Sub is shown once, as a folder, for its nested object; the
        // .xattr folder and other.txt are left out.
        Assert.Equal(new[] { "a.txt:False", "sub:True" }, listing.Select(e => e.Name + ":" + e.IsDirectory).OrderBy(n => n));
        Assert.Equal("docs/a.txt", listing.Single(e => !e.IsDirectory).S3Key);
        Assert.Equal("/docs/sub", listing.Single(e => e.IsDirectory).VirtualPath);
    }

    [Fact]
    public async Task Reads_WholeByRangeAndSeekable()
    {
        var provider = await ProviderWith("f.txt");

        Assert.Equal("body of f.txt", await ReadAsync(await provider.OpenReadAsync("f.txt")));
        // The range end is inclusive: bytes 2 to 5 of "body of f.txt" are d, y, space and o.
        Assert.Equal("dy o", await ReadAsync(await provider.OpenReadRangeAsync("f.txt", 2, 5)));
        using var seekable = provider.OpenSeekableRead("f.txt");
        // Five bytes before the end of the 13-byte body is offset 8, the start of f.txt.
        seekable.Seek(-5, SeekOrigin.End);
        Assert.Equal("f.txt", await ReadAsync(seekable));
    }

    [Fact]
    public async Task PutFromFile_ChecksTheMd5()
    {
        var provider = await ProviderWith();
        var path = Path.GetTempFileName();
        await File.WriteAllTextAsync(path, "local copy");
        // The expected hash is the lowercase hex MD5 of the file's bytes.
        var md5 = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes("local copy")));

        var etag = await provider.PutFromFileAsync("up.txt", path, md5);
        // A hash that differs from the file's makes the upload throw.
        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => provider.PutFromFileAsync("bad.txt", path, new string('0', 32)));

        // The returned ETag is the MD5 in quotes, as S3 reports it for a single-part upload.
        Assert.Equal("\"" + md5 + "\"", etag);
        Assert.Contains("verification failed", wrong.Message);
        // The local file remains after both the good and the failed upload.
        Assert.True(File.Exists(path));
    }

    [Fact]
    public async Task CopyMoveAndDelete_OfAFolder()
    {
        var provider = await ProviderWith("src/a.txt", "src/deep/b.txt");

        await provider.CopyAsync("src", "copy");
        // MoveAsync reports true when the source is a folder.
        Assert.True(await provider.MoveAsync("src", "moved"));
        var movedKeys = await provider.ListKeysUnderAsync("moved");

        // A copied folder includes its folder marker key copy/ as well as every nested object.
        Assert.Equal(new[] { "copy/", "copy/a.txt", "copy/deep/b.txt" }, (await provider.ListKeysUnderAsync("copy")).OrderBy(k => k));
        Assert.Equal(new[] { "moved/", "moved/a.txt", "moved/deep/b.txt" }, movedKeys.OrderBy(k => k));
        Assert.Empty(await provider.ListKeysUnderAsync("src"));

        // A copy that fails part way removes what it copied, not what the destination held.
        await provider.PutAsync("dest/own.txt", new MemoryStream(new byte[1]));
        // Lists the source keys first; deleting one of them afterwards makes the copy fail part
        // way.
        var sources = await provider.PrepareMoveAsync("copy", "dest");
        await provider.DeleteAsync("copy/a.txt");
        await Assert.ThrowsAnyAsync<Exception>(() => provider.CopyAllForMoveAsync(sources!, "copy", "dest"));
        // After the failure, only the object that was already in dest remains.
        Assert.Equal(new[] { "dest/own.txt" }, await provider.ListKeysUnderAsync("dest"));

        await provider.BatchDeleteAsync(movedKeys);
        // Deleting the folder path removes its marker, so moved no longer appears at the root.
        await provider.DeleteAsync("moved");
        Assert.Empty(await provider.ListKeysUnderAsync("moved"));
        Assert.DoesNotContain(await provider.GetListingAsync(""), e => e.Name == "moved");
    }

    [Fact]
    public async Task MoveOfAFile_AndAcrossRepositories()
    {
        var provider = await ProviderWith("one.txt", "dir/two.txt");
        var other = await ProviderWith();

        // Moving a single file returns false, unlike a folder move.
        Assert.False(await provider.MoveAsync("one.txt", "renamed.txt"));
        await provider.ApplyXattrPatchAsync("renamed.txt", new Dictionary<string, string> { ["{urn:x}color"] = "red" }, null, null);
        // A file moved to another repository takes its extended properties with it.
        Assert.False(await provider.CrossRepoMoveAsync(other, "renamed.txt", "there.txt"));
        Assert.Equal("red", (await other.GetMetadataAsync("there.txt"))!.ExtendedProperties!["{urn:x}color"]);
        Assert.True(await provider.CrossRepoMoveAsync(other, "dir", "dir2"));

        Assert.Equal("body of one.txt", await ReadAsync(await other.OpenReadAsync("there.txt")));
        Assert.Equal("body of dir/two.txt", await ReadAsync(await other.OpenReadAsync("dir2/two.txt")));
        // Both moves removed their sources, leaving the first bucket empty.
        Assert.Empty(await provider.GetListingAsync(""));
    }

    [Fact]
    public async Task Properties_FollowTheObject()
    {
        var provider = await ProviderWith("p.txt");

        await provider.ApplyXattrPatchAsync("p.txt", new Dictionary<string, string> { ["{urn:x}color"] = "red", ["{urn:x}size"] = "9" }, null, null);
        // Removes one property and keeps the other.
        await provider.ApplyXattrPatchAsync("p.txt", null, new[] { "{urn:x}size" }, null);
        Assert.Equal("red", (await provider.GetMetadataAsync("p.txt"))!.ExtendedProperties!["{urn:x}color"]);
        Assert.Single((await provider.GetMetadataAsync("p.txt"))!.ExtendedProperties!);

        await provider.MoveAsync("p.txt", "q.txt");
        Assert.Equal("red", (await provider.GetMetadataAsync("q.txt"))!.ExtendedProperties!["{urn:x}color"]);
        // The move took the sidecar along, so none is left under the old key.
        Assert.False(await provider.ExistsAsync(XattrStore.GetSidecarKey("p.txt")));

        await provider.DeleteAsync("q.txt");
        // Deleting the object deletes its sidecar too.
        Assert.False(await provider.ExistsAsync(XattrStore.GetSidecarKey("q.txt")));

        await provider.PutAsync("r.txt", new MemoryStream(new byte[1]));
        await provider.ApplyXattrPatchAsync("r.txt", new Dictionary<string, string> { ["k"] = "v" }, null, null);
        await provider.ApplyXattrPatchAsync("r.txt", null, new[] { "k" }, null);
        // Removing the last property leaves no property map and no sidecar object.
        Assert.Null((await provider.GetMetadataAsync("r.txt"))!.ExtendedProperties);
        Assert.False(await provider.ExistsAsync(XattrStore.GetSidecarKey("r.txt")));
    }
}
