/*
 * Drives a real WebDavServer over HTTP from end to end. Dav signs an account in, builds one
 * LockManager and a RepositoryRouter over that account's credentials, and starts the server on a
 * free loopback port. Tests then seed objects straight into storage with PutDirectAsync, send
 * WebDAV verbs through SendAsync, and check status codes and XML bodies. With write-behind on, a
 * PUT or DELETE reaches the bucket only after FlushWriteBehindAsync, so storage is read through
 * InS3 only after a flush. Each Dav works inside its own random folder, so tests over shared
 * repositories don't see each other's keys.
 */
using System.Net;
using System.Text;
using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Providers;
using Archive.Recovery.WebDav;
using Xunit;

namespace Archive.Recovery.Tests;

/// <summary>A WebDavServer (HttpListener) over alice's stand-in repositories, and a client for it.</summary>
public sealed class Dav : IDisposable
{
    /// <summary>
    /// StartAsync fills in these fields; null! only quiets nullability, so a Dav built any other
    /// way has them unset.
    /// </summary>
    public StandIns.Account Account = null!;
    public LockManager Locks = null!;
    public WebDavServer Server = null!;
    /// <summary>
    /// One client per Dav, disposed together with the server.
    /// </summary>
    public readonly HttpClient Http = new();
    public string Base = null!;
    /// <summary>A folder of this test's own in every repository.</summary>
    public readonly string Folder = "t" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Order matters: the LockManager needs the signed-in account's key, user and secret, and the
    /// router and server share that same LockManager. That sharing is why a lock taken through a
    /// LOCK request can be read back from dav.Locks. Write-behind is switched on before Start, so
    /// every request the server handles already sees it.
    /// </summary>
    public static async Task<Dav> StartAsync(bool writeBehind = true)
    {
        var dav = new Dav { Account = await StandIns.SignInAsync("alice") };
        dav.Locks = new LockManager(StandIns.ApiBase, dav.Account.Key, dav.Account.User, dav.Account.Secret);
        // HttpListener prefixes must end in "/", hence the slash added when the prefix is passed
        // to the server, while Base itself keeps none.
        dav.Base = $"http://127.0.0.1:{StandIns.FreePort()}";
        // Each server gets a PendingUploadStore in a new TempPaths directory, so when a test runs
        // two servers over the same repository, neither sees the other's queued entries.
        dav.Server = new WebDavServer(new RepositoryRouter(dav.Account.Credentials, dav.Locks), dav.Locks,
            new PendingUploadStore(new TempPaths()), dav.Base + "/");
        if (writeBehind)
            dav.Server.Engine.EnableWriteBehind();
        dav.Server.Start();
        return dav;
    }

    /// <summary>
    /// Shortcut to the account's credential for one repository type.
    /// </summary>
    public Credential Repo(Credential.RepositoryType type) => Account.Repo(type);

    /// <summary>The escaped path of a key in this test's folder of a repository.</summary>
    public string PathOf(Credential.RepositoryType type, string name = "")
        => "/" + Uri.EscapeDataString(Repo(type).repo_name) + "/" + Folder + "/" + VirtualFileSystem.EscapePath(name);

    /// <summary>
    /// The body goes out as UTF-8 text/plain only when it is given. Headers are added with
    /// TryAddWithoutValidation so values such as "(&lt;token&gt;)" or "bytes=-3" go out as written;
    /// its return value is not checked.
    /// </summary>
    public async Task<HttpResponseMessage> SendAsync(string method, string path, string? body = null, params (string Name, string Value)[] headers)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), Base + path);
        if (body != null)
            request.Content = new StringContent(body, Encoding.UTF8, "text/plain");
        foreach (var (name, value) in headers)
            request.Headers.TryAddWithoutValidation(name, value);
        return await Http.SendAsync(request);
    }

    /// <summary>
    /// Reads the body whatever the status, so on a 404 the caller gets the error body and not an
    /// exception.
    /// </summary>
    public async Task<string> BodyAsync(string method, string path, params (string Name, string Value)[] headers)
        => await (await SendAsync(method, path, null, headers)).Content.ReadAsStringAsync();

    /// <summary>
    /// Builds a new S3DirectProvider without write-behind, so it sees only what has reached the
    /// bucket. It returns null for a missing key, which lets tests assert absence, and "" for an
    /// empty object such as a folder marker.
    /// </summary>
    public static async Task<string?> InS3(Credential cred, string key)
    {
        var plain = new S3DirectProvider(cred);
        if (!await plain.ExistsAsync(key)) return null;
        using var s = await plain.OpenReadAsync(key);
        return await new StreamReader(s).ReadToEndAsync();
    }

    /// <summary>
    /// Writes straight to the bucket under this Dav's folder, bypassing the server and its queue;
    /// name is not escaped here because it becomes part of the key, not a URL.
    /// </summary>
    public Task PutDirectAsync(Credential.RepositoryType type, string name, string text)
        => new S3DirectProvider(Repo(type)).PutAsync(Folder + "/" + name, new MemoryStream(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// The server is disposed before the client that talks to it.
    /// </summary>
    public void Dispose()
    {
        Server.Dispose();
        Http.Dispose();
    }
}

public class WebDavTests
{
    /// <summary>
    /// The S3Direct repository, which the listings below show under "/Team%20Files/".
    /// </summary>
    private const Credential.RepositoryType Team = Credential.RepositoryType.S3Direct;
    /// <summary>
    /// Depth 0 asks PROPFIND for the resource alone; Depth 1 also asks for its immediate children.
    /// </summary>
    private static readonly (string, string) Depth0 = ("Depth", "0");
    private static readonly (string, string) Depth1 = ("Depth", "1");
    /// <summary>
    /// This User-Agent makes the server answer the way it does for the Windows WebDAV redirector,
    /// with MS-Author-Via, Win32FileAttributes and short aliases for long names.
    /// </summary>
    private static readonly (string, string) Windows = ("User-Agent", "Microsoft-WebDAV-MiniRedir/10.0.19045");

    [Fact]
    public async Task Options_AndPropfindOfRootRepositoryFolderAndFile()
    {
        using var dav = await Dav.StartAsync();
        await dav.PutDirectAsync(Team, "a.txt", "alpha");
        await dav.PutDirectAsync(Team, "sub/b.txt", "beta");

        var options = await dav.SendAsync("OPTIONS", "/");
        Assert.Equal(HttpStatusCode.OK, options.StatusCode);
        // The DAV header advertises compliance classes 1 and 2; MS-Author-Via is sent only when
        // the Windows agent asks, as the next two asserts show.
        Assert.Equal("1, 2", string.Join(",", options.Headers.GetValues("DAV")));
        Assert.Contains("PROPFIND", options.Content.Headers.Allow);
        Assert.False(options.Headers.Contains("MS-Author-Via"));
        Assert.Equal("DAV", (await dav.SendAsync("OPTIONS", "/", null, Windows)).Headers.GetValues("MS-Author-Via").Single());

        // At the root, each repository is listed as a collection under its display name, escaped:
        // "Team Files" becomes "Team%20Files".
        var root = await dav.SendAsync("PROPFIND", "/", null, Depth1);
        Assert.Equal(207, (int)root.StatusCode);
        var rootBody = await root.Content.ReadAsStringAsync();
        Assert.Contains("<D:href>/Team%20Files/</D:href>", rootBody);
        Assert.Contains("<D:href>/Backups/</D:href>", rootBody);

        Assert.Contains($"<D:href>/Team%20Files/{dav.Folder}/</D:href>", await dav.BodyAsync("PROPFIND", "/Team%20Files/", Depth1));
        var folder = await dav.BodyAsync("PROPFIND", dav.PathOf(Team), Depth1);
        Assert.Contains($"<D:href>/Team%20Files/{dav.Folder}/a.txt</D:href>", folder);
        // "sub/" is listed as a folder because the key "sub/b.txt" exists, even though no object
        // named "sub/" was written.
        Assert.Contains($"<D:href>/Team%20Files/{dav.Folder}/sub/</D:href>", folder);
        var file = await dav.BodyAsync("PROPFIND", dav.PathOf(Team, "a.txt"), Depth0);
        // 5 is the byte length of "alpha"; the content type comes back as text/plain.
        Assert.Contains("<D:getcontentlength>5</D:getcontentlength>", file);
        Assert.Contains("<D:getcontenttype>text/plain</D:getcontenttype>", file);
        // A missing key and an unknown repository name both answer 404.
        Assert.Equal(HttpStatusCode.NotFound, (await dav.SendAsync("PROPFIND", dav.PathOf(Team, "none.txt"), null, Depth0)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await dav.SendAsync("PROPFIND", "/No%20Such%20Repo/", null, Depth0)).StatusCode);
    }

    [Fact]
    public async Task Get_WholeRangeConditionalUnsatisfiable_AndHead()
    {
        using var dav = await Dav.StartAsync();
        await dav.PutDirectAsync(Team, "g.txt", "0123456789");
        var path = dav.PathOf(Team, "g.txt");

        // The ETag from this full GET is sent back in If-None-Match below, where an unchanged
        // object answers 304.
        var whole = await dav.SendAsync("GET", path);
        Assert.Equal("0123456789", await whole.Content.ReadAsStringAsync());
        var etag = whole.Headers.ETag!.Tag;

        // Range start and end are inclusive: bytes 2 to 4 of "0123456789" are "234", and
        // Content-Range also reports the total length of 10.
        var range = await dav.SendAsync("GET", path, null, ("Range", "bytes=2-4"));
        Assert.Equal(HttpStatusCode.PartialContent, range.StatusCode);
        Assert.Equal("234", await range.Content.ReadAsStringAsync());
        Assert.Equal("bytes 2-4/10", range.Content.Headers.ContentRange!.ToString());
        // A suffix range "-3" asks for the last three bytes of the 10, so the body is "789".
        Assert.Equal("789", await (await dav.SendAsync("GET", path, null, ("Range", "bytes=-3"))).Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.NotModified, (await dav.SendAsync("GET", path, null, ("If-None-Match", etag))).StatusCode);
        var unsatisfiable = await dav.SendAsync("GET", path, null, ("Range", "bytes=50-60"));
        Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, unsatisfiable.StatusCode);
        Assert.Equal("bytes */10", unsatisfiable.Content.Headers.ContentRange!.ToString());

        // HEAD reports the full Content-Length of 10 while sending no body.
        var head = await dav.SendAsync("HEAD", path);
        Assert.Equal(HttpStatusCode.OK, head.StatusCode);
        Assert.Equal(10, head.Content.Headers.ContentLength);
        Assert.Equal(HttpStatusCode.NotFound, (await dav.SendAsync("HEAD", dav.PathOf(Team, "none.txt"))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await dav.SendAsync("GET", dav.PathOf(Team, "none.txt"))).StatusCode);
    }

    [Fact]
    public async Task Put_WithAndWithoutWriteBehind_AndRefusedWhereNotAllowed()
    {
        using var dav = await Dav.StartAsync();
        // With write-behind on, PUT answers 201 with an ETag before any upload happens, and the
        // GET that follows is served from the queued local copy.
        var put = await dav.SendAsync("PUT", dav.PathOf(Team, "new.txt"), "queued save");
        Assert.Equal(HttpStatusCode.Created, put.StatusCode);
        Assert.NotNull(put.Headers.ETag);
        Assert.Equal("queued save", await dav.BodyAsync("GET", dav.PathOf(Team, "new.txt")));
        // Only after the flush does the object reach the bucket; the flush must succeed within 30
        // seconds.
        Assert.True(await dav.Server.Engine.FlushWriteBehindAsync(TimeSpan.FromSeconds(30)));
        Assert.Equal("queued save", await Dav.InS3(dav.Repo(Team), dav.Folder + "/new.txt"));

        // A second server without write-behind uploads during the PUT itself, so storage holds the
        // body at once and nothing stays pending.
        using var direct = await Dav.StartAsync(writeBehind: false);
        Assert.Equal(HttpStatusCode.Created, (await direct.SendAsync("PUT", direct.PathOf(Team, "direct.txt"), "at once")).StatusCode);
        Assert.Equal("at once", await Dav.InS3(direct.Repo(Team), direct.Folder + "/direct.txt"));
        // Overwriting an existing key still answers 201 here, not 204.
        Assert.Equal(HttpStatusCode.Created, (await direct.SendAsync("PUT", direct.PathOf(Team, "direct.txt"), "again")).StatusCode);
        Assert.Equal("again", await Dav.InS3(direct.Repo(Team), direct.Folder + "/direct.txt"));
        Assert.Equal(0, direct.Server.Engine.PendingWriteBehindCount);

        // The SevenZip repository, which holds backups, refuses writes with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await dav.SendAsync("PUT", dav.PathOf(Credential.RepositoryType.SevenZip, "x.txt"), "no")).StatusCode);
        var archive = dav.PathOf(Credential.RepositoryType.Archive, "kept.txt");
        // The Archive repository accepts a new key but refuses to overwrite it, so the first body
        // is kept. The read here needs no further flush, so this write reaches storage during the
        // PUT itself.
        Assert.Equal(HttpStatusCode.Created, (await dav.SendAsync("PUT", archive, "first")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await dav.SendAsync("PUT", archive, "second")).StatusCode);
        Assert.Equal("first", await Dav.InS3(dav.Repo(Credential.RepositoryType.Archive), dav.Folder + "/kept.txt"));
        // S3Compatible accepts writes, and its body is read from storage without a flush.
        Assert.Equal(HttpStatusCode.Created, (await dav.SendAsync("PUT", dav.PathOf(Credential.RepositoryType.S3Compatible, "c.txt"), "compat")).StatusCode);
        Assert.Equal("compat", await Dav.InS3(dav.Repo(Credential.RepositoryType.S3Compatible), dav.Folder + "/c.txt"));
    }

    [Fact]
    public async Task MkcolCopyMoveAndDelete()
    {
        using var dav = await Dav.StartAsync();
        var cred = dav.Repo(Team);
        // MKCOL stores an empty marker object at "made/", which InS3 returns as "", and it reaches
        // storage without a flush.
        Assert.Equal(HttpStatusCode.Created, (await dav.SendAsync("MKCOL", dav.PathOf(Team, "made"))).StatusCode);
        Assert.Equal("", await Dav.InS3(cred, dav.Folder + "/made/"));
        // MKCOL on an existing folder, on a repository root, or under a file path answers 405; in
        // the SevenZip repository it answers 403.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await dav.SendAsync("MKCOL", dav.PathOf(Team, "made"))).StatusCode);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await dav.SendAsync("MKCOL", "/Team%20Files/")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await dav.SendAsync("MKCOL", dav.PathOf(Credential.RepositoryType.SevenZip, "x"))).StatusCode);
        Assert.Contains("<D:collection/>", await dav.BodyAsync("PROPFIND", dav.PathOf(Team, "made"), Depth0));

        await dav.PutDirectAsync(Team, "made/one.txt", "one");
        await dav.PutDirectAsync(Team, "file.txt", "file");
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await dav.SendAsync("MKCOL", dav.PathOf(Team, "file.txt") + "/")).StatusCode);
        // Destination must be an absolute URL, so each target path is prefixed with Base.
        var to = (string path) => ("Destination", dav.Base + path);

        // COPY of a collection copies every key under it into the new folder.
        Assert.Equal(HttpStatusCode.Created, (await dav.SendAsync("COPY", dav.PathOf(Team, "made"), null, to(dav.PathOf(Team, "copied")))).StatusCode);
        Assert.Equal("one", await Dav.InS3(cred, dav.Folder + "/copied/one.txt"));
        // COPY into another repository is refused with 403, while MOVE into another repository is
        // accepted below.
        Assert.Equal(HttpStatusCode.Forbidden, (await dav.SendAsync("COPY", dav.PathOf(Team, "file.txt"), null, to(dav.PathOf(Credential.RepositoryType.S3Compatible, "f.txt")))).StatusCode);

        Assert.Equal(HttpStatusCode.Created, (await dav.SendAsync("MOVE", dav.PathOf(Team, "file.txt"), null, to(dav.PathOf(Team, "renamed.txt")))).StatusCode);
        Assert.Equal("file", await dav.BodyAsync("GET", dav.PathOf(Team, "renamed.txt")));
        Assert.Equal(HttpStatusCode.NotFound, (await dav.SendAsync("GET", dav.PathOf(Team, "file.txt"))).StatusCode);

        // After moving a folder, its keys exist only under the new name; the old keys are gone
        // from storage.
        Assert.Equal(HttpStatusCode.Created, (await dav.SendAsync("MOVE", dav.PathOf(Team, "copied"), null, to(dav.PathOf(Team, "moved")))).StatusCode);
        Assert.Equal("one", await Dav.InS3(cred, dav.Folder + "/moved/one.txt"));
        Assert.Null(await Dav.InS3(cred, dav.Folder + "/copied/one.txt"));

        var compat = dav.Repo(Credential.RepositoryType.S3Compatible);
        // A cross-repository MOVE writes the keys into the S3Compatible bucket and removes them
        // from the source.
        Assert.Equal(HttpStatusCode.Created, (await dav.SendAsync("MOVE", dav.PathOf(Team, "moved"), null, to(dav.PathOf(Credential.RepositoryType.S3Compatible, "arrived")))).StatusCode);
        Assert.Equal("one", await Dav.InS3(compat, dav.Folder + "/arrived/one.txt"));
        Assert.Null(await Dav.InS3(cred, dav.Folder + "/moved/one.txt"));
        Assert.Equal(HttpStatusCode.Forbidden, (await dav.SendAsync("MOVE", dav.PathOf(Team, "renamed.txt"), null, to(dav.PathOf(Credential.RepositoryType.SevenZip, "x.txt")))).StatusCode);
        // MOVE without a Destination header answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await dav.SendAsync("MOVE", dav.PathOf(Team, "renamed.txt"))).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await dav.SendAsync("DELETE", dav.PathOf(Team, "renamed.txt"))).StatusCode);
        // A folder is deleted by its path with a trailing slash; the PROPFIND that follows already
        // answers 404 before any flush.
        Assert.Equal(HttpStatusCode.NoContent, (await dav.SendAsync("DELETE", dav.PathOf(Team, "made") + "/")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await dav.SendAsync("PROPFIND", dav.PathOf(Team, "made"), null, Depth0)).StatusCode);
        // The queued deletes reach storage only after the flush, which is why the storage checks
        // come after it.
        Assert.True(await dav.Server.Engine.FlushWriteBehindAsync(TimeSpan.FromSeconds(30)));
        Assert.Null(await Dav.InS3(cred, dav.Folder + "/renamed.txt"));
        Assert.Empty(await new S3DirectProvider(cred).ListKeysUnderAsync(dav.Folder + "/made"));
        // In the S3Compatible repository the keys are gone from storage with no flush, so this
        // delete happens during the request.
        Assert.Equal(HttpStatusCode.NoContent, (await dav.SendAsync("DELETE", dav.PathOf(Credential.RepositoryType.S3Compatible, "arrived") + "/")).StatusCode);
        Assert.Empty(await new S3DirectProvider(compat).ListKeysUnderAsync(dav.Folder + "/arrived"));
        // The Archive repository refuses DELETE with 403, just as it refuses overwrites.
        Assert.Equal(HttpStatusCode.Forbidden, (await dav.SendAsync("DELETE", dav.PathOf(Credential.RepositoryType.Archive, "x.txt"))).StatusCode);
    }

    [Fact]
    public async Task PropPatch_ThenPropfindShowsTheProperty()
    {
        using var dav = await Dav.StartAsync();
        await dav.PutDirectAsync(Team, "p.txt", "props");
        // Sets one property in a custom namespace; its value holds an escaped "&", which must
        // survive the round trip.
        const string patch = "<?xml version=\"1.0\"?><D:propertyupdate xmlns:D=\"DAV:\" xmlns:Z=\"urn:example\">" +
            "<D:set><D:prop><Z:color>blue &amp; green</Z:color></D:prop></D:set></D:propertyupdate>";

        var answer = await dav.SendAsync("PROPPATCH", dav.PathOf(Team, "p.txt"), patch);
        Assert.Equal(207, (int)answer.StatusCode);
        Assert.Contains("color", await answer.Content.ReadAsStringAsync());

        var found = await dav.BodyAsync("PROPFIND", dav.PathOf(Team, "p.txt"), Depth0);
        // The property comes back under a prefix the server generates, P0, with its value escaped
        // again.
        Assert.Contains("xmlns:P0=\"urn:example\">blue &amp; green</P0:color>", found);

        // A property in no namespace comes back well-formed; a write the store refuses is no success.
        await dav.SendAsync("PROPPATCH", dav.PathOf(Team, "p.txt"), patch.Replace("<Z:color>blue &amp; green</Z:color>", "<plain xmlns=\"\">x</plain>"));
        // Parsing the reply with XDocument proves it is well-formed XML and not just that the text
        // is present.
        Assert.Contains("<plain xmlns=\"\">x</plain>", System.Xml.Linq.XDocument.Parse(await dav.BodyAsync("PROPFIND", dav.PathOf(Team, "p.txt"), Depth0)).ToString());
        // Points the S3Compatible credential at a bucket that does not exist, so storing the
        // property fails; the test expects 500 and not a 207 that would look like success.
        dav.Repo(Credential.RepositoryType.S3Compatible).repo = "no-such-bucket";
        Assert.Equal(500, (int)(await dav.SendAsync("PROPPATCH", dav.PathOf(Credential.RepositoryType.S3Compatible, "p.txt"), patch)).StatusCode);
    }

    [Fact]
    public async Task Lock_PutWithTheToken_Unlock_AndAnotherUsersLockAnswers423()
    {
        using var dav = await Dav.StartAsync();
        var cred = dav.Repo(Team);
        var path = dav.PathOf(Team, "locked.docx");
        // Requests an exclusive write lock, the kind a client takes before editing a file.
        const string lockInfo = "<?xml version=\"1.0\"?><D:lockinfo xmlns:D=\"DAV:\"><D:lockscope><D:exclusive/></D:lockscope><D:locktype><D:write/></D:locktype></D:lockinfo>";

        // The Lock-Token header wraps the token in angle brackets, which are trimmed off before it
        // is compared and sent back.
        var locked = await dav.SendAsync("LOCK", path, lockInfo, ("Timeout", "Second-3600"));
        Assert.Equal(HttpStatusCode.OK, locked.StatusCode);
        var token = locked.Headers.GetValues("Lock-Token").Single().Trim('<', '>');
        Assert.StartsWith("opaquelocktoken:", token);
        // The LOCK also shows up as a lock held in the shared LockManager, where it is marked as
        // an auto lock.
        var held = dav.Locks.GetHeldLock(cred.repo, dav.Folder + "/locked.docx")!;
        Assert.True(held.IsAutoLock);
        // Only the prefix "Second-1" is checked, so the granted timeout need not equal the 3600
        // seconds asked for.
        Assert.Contains("<D:timeout>Second-1", await locked.Content.ReadAsStringAsync());

        // A LOCK with no body and an If header carrying the token refreshes the lock and returns
        // the same token.
        var refreshed = await dav.SendAsync("LOCK", path, null, ("If", $"(<{token}>)"));
        Assert.Equal(token, refreshed.Headers.GetValues("Lock-Token").Single().Trim('<', '>'));
        // A stale token gets 412 on a refresh and 423 on a PUT.
        Assert.Equal(HttpStatusCode.PreconditionFailed, (await dav.SendAsync("LOCK", path, null, ("If", "(<opaquelocktoken:stale>)"))).StatusCode);
        Assert.Equal(423, (int)(await dav.SendAsync("PUT", path, "no token", ("If", "(<opaquelocktoken:stale>)"))).StatusCode);

        // PUT with the valid token succeeds; after UNLOCK and a flush, storage holds "edited".
        Assert.Equal(HttpStatusCode.Created, (await dav.SendAsync("PUT", path, "edited", ("If", $"(<{token}>)"))).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await dav.SendAsync("UNLOCK", path, null, ("Lock-Token", $"<{token}>"))).StatusCode);
        Assert.True(await dav.Server.Engine.FlushWriteBehindAsync(TimeSpan.FromSeconds(30)));
        Assert.Equal("edited", await Dav.InS3(cred, dav.Folder + "/locked.docx"));
        // The held lock goes away some time after UNLOCK, so the test polls up to 50 times at 100
        // ms, about 5 seconds in all.
        for (var i = 0; i < 50 && dav.Locks.GetHeldLock(cred.repo, dav.Folder + "/locked.docx") != null; i++)
            await Task.Delay(100);
        Assert.Null(dav.Locks.GetHeldLock(cred.repo, dav.Folder + "/locked.docx"));

        // Bob holds a lock on a file; alice's save (uploaded at once) is refused.
        var bob = await StandIns.SignInAsync("bob");
        await dav.PutDirectAsync(Team, "bobs.docx", "bob's");
        // A second account locks the key through its own LockManager, which the server's
        // LockManager does not hold.
        await new LockManager(StandIns.ApiBase, bob.Key, bob.User, bob.Secret).RequestLockAsync(bob.Repo(Team), dav.Folder + "/bobs.docx");
        // A server without write-behind checks the lock during the PUT and answers 423.
        using var direct = await Dav.StartAsync(writeBehind: false);
        Assert.Equal(423, (int)(await direct.SendAsync("PUT", dav.PathOf(Team, "bobs.docx"), "alice's")).StatusCode);
        // The write-behind server also answers 423 at request time for PUT and DELETE, so nothing
        // is queued, and after the flush storage still holds the second account's body.
        Assert.Equal(423, (int)(await dav.SendAsync("PUT", dav.PathOf(Team, "bobs.docx"), "alice's queued")).StatusCode);
        Assert.Equal(423, (int)(await dav.SendAsync("DELETE", dav.PathOf(Team, "bobs.docx"))).StatusCode);
        Assert.True(await dav.Server.Engine.FlushWriteBehindAsync(TimeSpan.FromSeconds(30)));
        Assert.Equal(423, (int)(await direct.SendAsync("LOCK", dav.PathOf(Team, "bobs.docx"), lockInfo)).StatusCode);
        Assert.Equal("bob's", await Dav.InS3(cred, dav.Folder + "/bobs.docx"));

        // No Timeout header is sent here, and a lock in the S3Compatible repository is granted
        // exactly "Second-600".
        var compat = await dav.SendAsync("LOCK", dav.PathOf(Credential.RepositoryType.S3Compatible, "c.txt"), lockInfo);
        Assert.Equal(HttpStatusCode.OK, compat.StatusCode);
        Assert.Contains("<D:timeout>Second-600</D:timeout>", await compat.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task BackupRepository_BrowsedFromItsIndex_AndAFileReadOutOfItsZip()
    {
        using var dav = await Dav.StartAsync();
        // Uploads a backup archive and its index into the SevenZip repository, shown at
        // "/Backups/".
        await ArchiveProviderTests.PutBackupAsync(dav.Repo(Credential.RepositoryType.SevenZip));
        // Backups are browsed as /Backups/{machine}/{archive}/ followed by the drive folders
        // inside the archive, such as "C Drive".
        var archive = $"/Backups/{ArchiveProviderTests.Machine}/{ArchiveProviderTests.ArchiveName}/";

        Assert.Contains($"<D:href>/Backups/{ArchiveProviderTests.Machine}/</D:href>", await dav.BodyAsync("PROPFIND", "/Backups/", Depth1));
        Assert.Contains($"<D:href>{archive}</D:href>", await dav.BodyAsync("PROPFIND", $"/Backups/{ArchiveProviderTests.Machine}/", Depth1));
        Assert.Contains($"<D:href>{archive}C%20Drive/</D:href>", await dav.BodyAsync("PROPFIND", archive, Depth1));
        Assert.Contains($"<D:href>{archive}C%20Drive/Users/</D:href>", await dav.BodyAsync("PROPFIND", archive + "C%20Drive/", Depth1));
        var documents = await dav.BodyAsync("PROPFIND", archive + "C%20Drive/Users/bob/Documents/", Depth1);
        Assert.Contains($"<D:href>{archive}C%20Drive/Users/bob/Documents/report.txt</D:href>", documents);
        Assert.Contains($"<D:href>{archive}C%20Drive/Users/bob/Documents/sub/</D:href>", documents);
        // 14 is the byte length of "quarterly data", the body read out of the zip below.
        Assert.Contains("<D:getcontentlength>14</D:getcontentlength>", await dav.BodyAsync("PROPFIND", archive + "C%20Drive/Users/bob/Documents/report.txt", Depth0));
        // A name under the machine folder that matches no archive answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await dav.SendAsync("PROPFIND", $"/Backups/{ArchiveProviderTests.Machine}/not-a-date/", null, Depth0)).StatusCode);

        Assert.Equal("quarterly data", await dav.BodyAsync("GET", archive + "C%20Drive/Users/bob/Documents/report.txt"));
        Assert.Equal("notes", await dav.BodyAsync("GET", archive + "C%20Drive/Users/bob/Documents/sub/notes.txt"));
        Assert.Equal(HttpStatusCode.NotFound, (await dav.SendAsync("GET", archive + "C%20Drive/Users/bob/missing.txt")).StatusCode);
    }

    [Fact]
    public async Task FinderMetadata_WindowsRedirector_AndCase()
    {
        using var dav = await Dav.StartAsync();
        var cred = dav.Repo(Team);

        // A "._" AppleDouble file gets 201 but is never stored: after the flush, the folder has no
        // keys in storage.
        Assert.Equal(HttpStatusCode.Created, (await dav.SendAsync("PUT", dav.PathOf(Team, "._report.txt"), "appledouble")).StatusCode);
        // .DS_Store answers 404, while .metadata_never_index at the root answers 207.
        Assert.Equal(HttpStatusCode.NotFound, (await dav.SendAsync("PROPFIND", dav.PathOf(Team, ".DS_Store"), null, Depth0)).StatusCode);
        Assert.Equal(207, (int)(await dav.SendAsync("PROPFIND", "/.metadata_never_index", null, Depth0)).StatusCode);
        Assert.True(await dav.Server.Engine.FlushWriteBehindAsync(TimeSpan.FromSeconds(30)));
        Assert.Empty(await new S3DirectProvider(cred).ListKeysUnderAsync(dav.Folder));

        // The name is 244 characters: 240 letters plus ".txt".
        var longName = new string('n', 240) + ".txt";
        await dav.PutDirectAsync(Team, longName, "long");
        await dav.PutDirectAsync(Team, "Short.TXT", "short");
        // For the Windows agent, the listing leaves out the long name and shows an alias of
        // letters, "~", eight hex digits and ".txt" in its place.
        var listing = await dav.BodyAsync("PROPFIND", dav.PathOf(Team), Depth1, Windows);
        Assert.Contains("<Z:Win32FileAttributes xmlns:Z=\"urn:schemas-microsoft-com:\">00000020</Z:Win32FileAttributes>", listing);
        Assert.DoesNotContain(longName, listing);
        var alias = System.Text.RegularExpressions.Regex.Match(listing, @"n+~[0-9A-F]{8}\.txt").Value;
        Assert.NotEmpty(alias);
        Assert.True(ShortNames.LooksLikeAlias(alias));
        // A GET by that alias from the Windows agent resolves to the long key's body, while other
        // clients still see the full name.
        Assert.Equal("long", await dav.BodyAsync("GET", dav.PathOf(Team, alias), Windows));
        Assert.Contains(longName, await dav.BodyAsync("PROPFIND", dav.PathOf(Team), Depth1));

        // Paths resolve without regard to case: the lower-case repository name, upper-case folder
        // and lower-case file name all reach "Short.TXT".
        Assert.Equal("short", await dav.BodyAsync("GET", "/team%20files/" + dav.Folder.ToUpperInvariant() + "/short.txt"));
        // Two keys that differ only in case: once another case has been resolved, an exact request still gets its own.
        await dav.PutDirectAsync(Team, "Twin.txt", "upper");
        await dav.PutDirectAsync(Team, "twin.txt", "lower");
        // This request's result is not checked; it only makes the server resolve another case
        // first, before the exact request that follows.
        await dav.SendAsync("GET", dav.PathOf(Team, "TWIN.TXT"));
        Assert.Equal("lower", await dav.BodyAsync("GET", dav.PathOf(Team, "twin.txt")));
    }
}
