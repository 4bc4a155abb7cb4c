using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Archive.Recovery.Core.Http;
using Archive.Recovery.Core.Utilities;
using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Providers;

namespace Archive.Recovery.WebDav.Handlers;

public static class PropFindHandler
{
    // DAV:quota-available-bytes for writable repositories; 1 TB is a hint, not an accurate figure.
    private const long WritableQuotaAvailableBytes = 1099511627776L;

    public static async Task HandleAsync(
        IDavRequest req,
        IDavResponse resp,
        PathInfo pathInfo,
        VirtualFileSystem vfs,
        CancellationToken ct,
        Archive.Recovery.Core.Providers.LockManager? lockManager = null,
        IClientProfile? profile = null)
    {
        // Tolerate a null profile; fall back to the generic one.
        profile ??= GenericClientProfile.Instance;

        // Windows redirector budget for any path this response emits, resolved once per request.
        int pathBudget = WindowsPathLimit.BudgetFor(profile, req.Url);

        // The depth is parsed once and governs whether children are appended in every branch
        // below.
        int depth = ParseDepth(req.Headers["Depth"]);
        var sb = new StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
        sb.Append("<D:multistatus xmlns:D=\"DAV:\">");

        if (pathInfo.IsRoot)
        {
            // The root's own entry is always emitted, even when no repositories are configured.
            AppendCollection(sb, "/", DateTime.UtcNow, null, profile, null);
            if (depth >= 1)
            {
                foreach (var repo in vfs.Router.AllCredentials)
                {
                    // Repository-level folders carry Win32 attributes only when the profile emits
                    // them. The same profile check is repeated inside AppendCollection.
                    AppendCollection(sb, "/" + Uri.EscapeDataString(repo.repo_name) + "/", DateTime.UtcNow, null, profile, repo,
                        profile.EmitWin32Properties ? "00000014" : null);
                }
            }
        }
        else if (pathInfo.IsRepoRoot)
        {
            // The repository root itself is listed before its children, so it is the first
            // response in the multistatus.
            AppendCollection(sb, vfs.BuildHref(pathInfo.RepoName, null), DateTime.UtcNow, null, profile, pathInfo.Credential);
            if (depth >= 1)
            {
                await AppendRepoContentsAsync(sb, pathInfo, vfs, ct, lockManager, profile, pathBudget);
            }
        }
        else if (pathInfo.IsNotFound)
        {
            // Returning early skips the body and the 207 status, so no XML is written.
            resp.StatusCode = 404;
            return;
        }
        else
        {
            // A credential is required here; the IsNotFound branch above has already handled
            // unresolved paths.
            var cred = pathInfo.Credential!;

            // Synthetic desktop.ini at the repository root.
            if (profile.EmitDesktopIni && HeadHandler.IsRepoRootDesktopIni(pathInfo))
            {
                AppendDesktopIniFile(sb, req.Url.AbsolutePath, cred.repo_type, profile);
            }
            else if (cred.repo_type == Credential.RepositoryType.SevenZip || cred.repo_type == Credential.RepositoryType.Tar)
            {
                // Tiers: machine / archive / drive / volume path.
                if (pathInfo.Segments.Length >= 3)
                {
                    // Archive exploration: machine/archive/Drive/... from the persisted index.
                    // Requests may use either the "X:" form or the "X Drive" display form.
                    if (!IsDriveSegment(pathInfo.Segments[2]))
                    {
                        resp.StatusCode = 404;
                        return;
                    }
                    var resolved = await ResolveBackupIndexNodeAsync(
                        sb, resp, pathInfo, vfs, req.Url.AbsolutePath, depth, ct, profile, pathBudget);
                    if (!resolved) return;
                }
                else
                {
                    // A single segment containing a dot is a file probe, not a machine folder.
                    if (pathInfo.Segments.Length == 1 && pathInfo.Segments[0].IndexOf('.') >= 0)
                    {
                        resp.StatusCode = 404;
                        return;
                    }
                    // A second segment with no parseable archive date is not an archive folder and
                    // is answered with 404.
                    if (pathInfo.Segments.Length == 2 && !S3BackupItem.GetDateFromArchiveName(pathInfo.Segments[1]).HasValue)
                    {
                        resp.StatusCode = 404;
                        return;
                    }
                    AppendCollection(sb, req.Url.AbsolutePath, DateTime.UtcNow, null, profile, cred);
                    if (depth >= 1)
                    {
                        await AppendBackupChildrenAsync(sb, pathInfo, vfs, req.Url.AbsolutePath, ct, profile, pathBudget);
                    }
                }
            }
            else
            {
                // Objects from an in-progress move are presented as absent until the move completes.
                if (profile.ApplyActiveMoveWorkaround && ActiveMoveRegistry.IsUnderActiveMove(pathInfo.S3Key!))
                {
                    resp.StatusCode = 404;
                    return;
                }

                // Try as a file first.
                var provider = vfs.Router.GetDirectProvider(cred.repo_name);
                // A repository without a provider has nothing to list.
                if (provider == null)
                {
                    resp.StatusCode = 404;
                    return;
                }
                // A file hit is tried first; only when there is no metadata is the key treated as
                // a folder.
                var entry = provider != null ? await provider.GetMetadataAsync(pathInfo.S3Key!, ct) : null;
                if (entry != null)
                {
                    LockEntry? knownLock = null;
                    // Lock status comes from cached state for standard repositories only; backup
                    // repositories have no locks.
                    if (cred.repo_type == Credential.RepositoryType.S3Direct && lockManager != null)
                    {
                        // Standard user - always show overlay from cached metadata (no HTTP).
                        knownLock = lockManager.GetKnownLockStatus(cred, pathInfo.S3Key!);
                    }
                    // The client's own href is preferred when present, so the response echoes the
                    // path the client asked for.
                    AppendFile(sb, pathInfo.RequestHref ?? vfs.BuildHref(pathInfo.RepoName, pathInfo.S3Key), entry, cred, profile, knownLock);
                }
                else
                {
                    // Try as a collection
                    List<VirtualEntry>? listing = null;
                    if (provider != null)
                    {
                        try
                        {
                            listing = await provider.GetListingAsync(pathInfo.S3Key!, ct);
                        }
                        catch (Exception ex)
                        {
                            MessageHelper.WriteMessage($"[PROPFIND] S3 listing failed for {pathInfo.RepoName}/{pathInfo.S3Key}: {ex.Message}", back_list_item: false, store_on_diag: false);
                            // Return 207 with an error-marker entry so the client shows the
                            // listing rather than an opaque failure.
                            resp.StatusCode = 207;
                            AppendCollection(sb, req.Url.AbsolutePath, DateTime.UtcNow, null, profile, cred);
                            // The exception text goes into the href as a visible "(error - …)"
                            // folder name and is XML-escaped.
                            AppendCollection(sb, vfs.BuildHref(pathInfo.RepoName, pathInfo.S3Key).TrimEnd('/') + "/(error - " + XmlEscape(ex.Message) + ")/", DateTime.UtcNow, null, profile, cred);
                            // Setting null skips both the populated-listing and empty-listing
                            // branches, so the error entries stand alone.
                            listing = null; // handled; skip generic collection block
                        }
                    }

                    if (listing != null && listing.Count > 0)
                    {
                        AppendCollection(sb, req.Url.AbsolutePath, DateTime.UtcNow, null, profile, cred);
                        if (depth >= 1)
                        {
                            foreach (var item in listing)
                                AppendEntry(sb, vfs, pathInfo.RepoName, item, cred, profile, pathBudget,
                                                lockManager);
                        }
                    }
                    else if (listing != null)
                    {
                        // listing == empty: is this a real empty folder (S3 placeholder
                        // "Folder/") or just a missing path? An object store has no real
                        // directories; the placeholder is the only evidence one ever existed.
                        bool isEmptyDir = false;
                        // A failed existence probe answers 500, so the client does not take an
                        // existing folder for a deleted one.
                        try { isEmptyDir = await provider!.ExistsAsync(pathInfo.S3Key!.TrimEnd('/') + "/", ct); }
                        catch { resp.StatusCode = 500; return; }
                        if (isEmptyDir)
                            AppendCollection(sb, req.Url.AbsolutePath, DateTime.UtcNow, null, profile, cred);
                        else
                        {
                            resp.StatusCode = 404;
                            return;
                        }
                    }
                }
            }
        }

        // Every branch that reaches this point has written at least one response; the 404 branches
        // returned before closing.
        sb.Append("</D:multistatus>");

        // Always send 207 Multi-Status for PROPFIND
        resp.StatusCode = 207;
        resp.ContentType = "application/xml; charset=utf-8";
        // Volatile view: clients must re-list rather than trust cached listings.
        resp.Headers["Cache-Control"] = "no-store, no-cache";
        resp.Headers["Pragma"] = "no-cache";

        // The body is fully buffered so that Content-Length can be set before any byte is written.
        var bytes = Encoding.UTF8.GetBytes(sb.ToString());
        resp.ContentLength64 = bytes.Length;
        resp.OutputStream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Listing of a repository root's immediate children: machine ids for backup
    /// repositories, the tree root's entries for standard ones. A store-level failure
    /// is reported to the client as a visible "(error - ...)" entry.
    /// </summary>
    private static async Task AppendRepoContentsAsync(
        StringBuilder sb, PathInfo pathInfo, VirtualFileSystem vfs, CancellationToken ct,
        Archive.Recovery.Core.Providers.LockManager? lockManager, IClientProfile profile, int pathBudget)
    {
        var cred = pathInfo.Credential!;

        if (profile.EmitDesktopIni)
        {
            // desktop.ini is listed first among the repository root's children when the profile
            // asks for it.
            AppendDesktopIniFile(sb, "/" + Uri.EscapeDataString(cred.repo_name) + "/desktop.ini", cred.repo_type, profile);
        }

        if (cred.repo_type == Credential.RepositoryType.SevenZip || cred.repo_type == Credential.RepositoryType.Tar)
        {
            // Machine level: one child per backed-up machine.
            var archiveProvider = vfs.Router.GetArchiveProvider(cred.repo_name);
            // With no archive provider, only the root entry (and desktop.ini) is emitted.
            if (archiveProvider == null) return;
            try
            {
                var machines = await archiveProvider.GetMachineIdsAsync(ct);
                foreach (var machineId in machines)
                {
                    AppendCollection(
                        sb,
                        "/" + Uri.EscapeDataString(cred.repo_name) + "/" + Uri.EscapeDataString(machineId) + "/",
                        DateTime.UtcNow, null, profile, cred);
                }
            }
            catch (Exception ex)
            {
                MessageHelper.WriteMessage($"[PROPFIND] Backup machine listing failed for {cred.repo_name}: {ex.Message}", back_list_item: false, store_on_diag: false);
                AppendCollection(
                    sb,
                    "/" + Uri.EscapeDataString(cred.repo_name) + "/(error - " + XmlEscape(ex.Message) + ")/",
                    DateTime.UtcNow, null, profile, cred);
            }
            // This return keeps backup repositories out of the standard listing below.
            return;
        }

        // Standard: the tree root's listing.
        var provider = vfs.Router.GetDirectProvider(cred.repo_name);
        if (provider == null) return;
        try
        {
            // An empty string key lists the tree root.
            var listing = await provider.GetListingAsync("", ct);
            foreach (var entry in listing)
                AppendEntry(sb, vfs, pathInfo.RepoName, entry, cred, profile, pathBudget, lockManager);
        }
        catch (Exception ex)
        {
            MessageHelper.WriteMessage($"[PROPFIND] S3 listing failed for {cred.repo_name}: {ex.Message}", back_list_item: false, store_on_diag: false);
            // AccessDenied from S3 gets a specific message and an API error notification.
            bool isAccessDenied = ex.GetType().Name == "AmazonS3Exception"
                && (ex.Message.IndexOf("not authorized", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || ex.Message.IndexOf("AccessDenied", System.StringComparison.OrdinalIgnoreCase) >= 0);
            if (isAccessDenied && lockManager != null)
            {
                lockManager.NotifyApiError(
                    $"Repository \"{cred.repo_name}\": the S3 user does not have s3:ListBucket permission on bucket \"{cred.repo}\". Files cannot be listed. Contact your TorreVik administrator.");
            }
            string errMsg = isAccessDenied
                ? "S3 access denied - s3:ListBucket permission missing"
                : ex.Message;
            AppendCollection(
                sb,
                "/" + Uri.EscapeDataString(cred.repo_name) + "/(error - " + XmlEscape(errMsg) + ")/",
                DateTime.UtcNow, null, profile, cred);
        }
    }

    /// <summary>Children of a backup repository's machine (depth 1) or archive (depth 2) level.</summary>
    private static async Task AppendBackupChildrenAsync(
        StringBuilder sb, PathInfo pathInfo, VirtualFileSystem vfs,
        string basePath, CancellationToken ct, IClientProfile profile, int pathBudget)
    {
        var archiveProvider = vfs.Router.GetArchiveProvider(pathInfo.RepoName);
        if (archiveProvider == null) return;

        var segs = pathInfo.Segments;
        if (segs.Length == 1)
        {
            // machine level: list this machine's archive folders (one child per archive name)
            string machineId = segs[0];
            try
            {
                var items = await archiveProvider.GetArchiveCollection(machineId, false);
                // Archive names are de-duplicated case-insensitively, so several items that share
                // a name produce one folder.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in items)
                {
                    // Index items and invalid archives are never listed as archive folders.
                    if (item.IsValidArchive && !item.IsIndex && seen.Add(item.S3_ArchiveName))
                    {
                        var archiveHref = "/" + Uri.EscapeDataString(pathInfo.RepoName) + "/" + Uri.EscapeDataString(machineId) + "/" + EscapeSegment(item.S3_ArchiveName) + "/";
                        if (FitsClientPath(archiveHref, pathBudget, item.S3_ArchiveName))
                            AppendCollection(sb, archiveHref, item.ArchiveDate, null, profile, pathInfo.Credential);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageHelper.WriteMessage($"[PROPFIND] Backup archive listing failed for {pathInfo.RepoName}/{machineId}: {ex.Message}", back_list_item: false, store_on_diag: false);
                // Shown as a visible "(error - ...)" entry, as the repository listing does, so the
                // machine does not look empty.
                AppendCollection(sb, "/" + Uri.EscapeDataString(pathInfo.RepoName) + "/" + Uri.EscapeDataString(machineId) + "/(error - " + XmlEscape(ex.Message) + ")/",
                    DateTime.UtcNow, null, profile, pathInfo.Credential);
            }
        }
        else if (segs.Length == 2)
        {
            // archive level: if an index exists, present its persisted drive tree;
            // otherwise there is nothing further to show.
            string machineId = segs[0];
            string archiveName = segs[1];
            try
            {
                var index = await archiveProvider.LoadIndexAsync(machineId, archiveName, ct);
                if (index != null)
                {
                    var idxProvider = new Archive.Recovery.Core.Providers.IndexProvider(
                        pathInfo.RepoName, machineId, index);
                    // The archive level lists the index root; without an index, nothing is listed
                    // under the archive.
                    AppendIndexListing(sb, idxProvider.GetListing(""), basePath, pathInfo.Credential, profile, pathBudget);
                }
            }
            catch (Exception ex)
            {
                // A failed index load at this level is only logged; the archive folder still
                // appears, with no children.
                MessageHelper.WriteMessage($"[PROPFIND] Index load failed for {pathInfo.RepoName}/{archiveName}: {ex.Message}", back_list_item: false, store_on_diag: false);
            }
        }
    }

    /// <summary>
    /// Resolve a backup repository's persisted-index drive/path (3+ segments after the
    /// machine id). Emits the node (collection + optional children, or a file) and returns
    /// true; sets the error status and returns false when the path cannot be resolved.
    /// </summary>
    private static async Task<bool> ResolveBackupIndexNodeAsync(
        StringBuilder sb, IDavResponse resp, PathInfo pathInfo, VirtualFileSystem vfs,
        string basePath, int depth, CancellationToken ct, IClientProfile profile, int pathBudget)
    {
        var archiveProvider = vfs.Router.GetArchiveProvider(pathInfo.RepoName);
        if (archiveProvider == null)
        {
            resp.StatusCode = 404;
            return false;
        }

        string machineId = pathInfo.Segments[0];
        string archiveName = pathInfo.Segments[1];
        // Accept both the Windows "X:" form and the "X Drive" display form
        string idxKey = DriveDisplayToKey(pathInfo.Segments[2]);
        // Segments after the drive are re-joined with "/" onto the index key. For example,
        // machine/archive/C Drive/Users/a gives "C:/Users/a".
        string subPath = pathInfo.Segments.Length > 3
            ? idxKey + "/" + string.Join("/", pathInfo.Segments, 3, pathInfo.Segments.Length - 3)
            : idxKey;

        ConcurrentDictionary<string, Archive.Recovery.Core.Models.IndexInformation>? index;
        try
        {
            index = await archiveProvider.LoadIndexAsync(machineId, archiveName, ct);
        }
        catch (Exception ex)
        {
            MessageHelper.WriteMessage($"[PROPFIND] Index load failed for {pathInfo.RepoName}/{archiveName}: {ex.Message}", back_list_item: false, store_on_diag: false);
            // A failed index load means 500 here, while a missing index means 404.
            resp.StatusCode = 500;
            return false;
        }
        if (index == null)
        {
            resp.StatusCode = 404;
            return false;
        }

        var idxProvider = new Archive.Recovery.Core.Providers.IndexProvider(pathInfo.RepoName, machineId, index);

        // A file match wins over a folder listing at the same path.
        var file = idxProvider.GetFileInfo(subPath);
        if (file != null)
        {
            AppendFile(sb, basePath, file, pathInfo.Credential!, profile);
            return true;
        }

        var listing = idxProvider.GetListing(subPath);
        // An empty listing is indistinguishable from a missing path and is answered with 404.
        if (listing.Count == 0)
        {
            resp.StatusCode = 404;
            return false;
        }

        // The trailing slash is normalised so the collection href always ends in "/".
        AppendCollection(sb, basePath.TrimEnd('/') + "/", DateTime.UtcNow, null, profile, pathInfo.Credential);
        if (depth >= 1)
        {
            AppendIndexListing(sb, listing, basePath, pathInfo.Credential!, profile, pathBudget);
        }
        return true;
    }

    /// <summary>Emit index listing entries, displaying "X:" drives as "X Drive".</summary>
    private static void AppendIndexListing(
        StringBuilder sb, List<VirtualEntry> listing, string basePath,
        Credential cred, IClientProfile profile, int pathBudget)
    {
        foreach (var item in listing)
        {
            // OS junk files are hidden at every depth.
            if (MacJunkFiles.IsJunkName(item.Name)) continue;

            // Only directories are renamed for display, so a file literally named "C:" is left as
            // is.
            string display = item.IsDirectory ? DriveLetterToDisplay(item.Name) : item.Name;
            string escaped = Uri.EscapeDataString(display);
            // The fit check uses the escaped path without a trailing slash for both files and
            // folders.
            if (!FitsClientPath(basePath.TrimEnd('/') + "/" + escaped, pathBudget, display)) continue;
            if (item.IsDirectory)
                AppendCollection(sb, basePath.TrimEnd('/') + "/" + escaped + "/", item.LastModified, null, profile, cred);
            else
                AppendFile(sb, basePath.TrimEnd('/') + "/" + escaped, item, cred, profile);
        }
    }

    private static void AppendEntry(StringBuilder sb, VirtualFileSystem vfs, string repoName, VirtualEntry entry,
                                    Archive.Recovery.Core.Models.Credential cred, IClientProfile profile, int pathBudget,
                                    Archive.Recovery.Core.Providers.LockManager? lockManager = null)
    {
        // OS junk files never list, at any depth.
        if (MacJunkFiles.IsJunkName(EntryLeafName(entry))) return;

        // The S3 key takes precedence; VirtualPath is the fallback, with its leading slash
        // stripped so BuildHref receives a key-shaped path.
        string href = vfs.BuildHref(repoName, entry.S3Key ?? entry.VirtualPath.TrimStart('/'));

        // Over the Windows redirector's path limit: list a file under a short alias
        // of its name; anything else is hidden.
        if (!WindowsPathLimit.FitsBudget(href, pathBudget))
        {
            // Directories never get an alias, so an over-long folder is always hidden together
            // with everything beneath it.
            var alias = entry.IsDirectory ? null : TryAliasHref(href, pathBudget, repoName, entry);
            if (alias == null)
            {
                // Called only for its logging side effect; the href is already known not to fit,
                // so the result is discarded.
                FitsClientPath(href, pathBudget, EntryLeafName(entry)); // logs the hide
                return;
            }
            href = alias;
        }

        if (entry.IsDirectory)
        {
            AppendCollection(sb, href.TrimEnd('/') + "/", entry.LastModified, null, profile, cred);
        }
        else
        {
            // Standard repositories: emit lock details only when this user holds a lock on this resource.
            LockEntry? held = null;
            if (cred.repo_type == Credential.RepositoryType.S3Direct && lockManager != null)
            {
                held = lockManager.GetHeldLock(cred.repo, entry.S3Key ?? entry.VirtualPath.TrimStart('/'));
            }
            AppendFile(sb, href, entry, cred, profile, held);
        }
    }

    /// <summary>
    /// Append a collection (directory) <c>&lt;D:response&gt;</c> with its
    /// <c>resourcetype</c>, dates, optional quota and Win32 properties, and the
    /// supported-lock list.
    /// </summary>
    private static void AppendCollection(StringBuilder sb, string href, DateTime lastModified, LockEntry? lockEntry,
        IClientProfile profile, Archive.Recovery.Core.Models.Credential? cred, string? win32Attrs = null)
    {
        // Win32 folder flags — gated by the profile.
        string win32Xml = win32Attrs != null && profile.EmitWin32Properties
            ? $"<Z:Win32FileAttributes xmlns:Z=\"urn:schemas-microsoft-com:\">{win32Attrs}</Z:Win32FileAttributes>"
            : "";

        // Writable repositories advertise room to create (see WritableQuotaAvailableBytes);
        // read-only ones report zero. Gated by the profile.
        bool writable = cred == null || cred.allow_add;
        // When quota properties are emitted, used bytes is always 0. A null credential counts as
        // writable.
        string quotaXml = profile.EmitQuotaProperties
            ? $"<D:quota-available-bytes>{(writable ? WritableQuotaAvailableBytes : 0L)}</D:quota-available-bytes>" +
              "<D:quota-used-bytes>0</D:quota-used-bytes>"
            : "";

        sb.AppendFormat(
            "<D:response><D:href>{0}</D:href><D:propstat><D:prop>" +
            "<D:resourcetype><D:collection/></D:resourcetype>" +
            "<D:displayname>{3}</D:displayname>" +
            "<D:getlastmodified>{1}</D:getlastmodified>" +
            "<D:creationdate>{4}</D:creationdate>" +
            "{5}" +
            "<D:supportedlock><D:lockentry><D:lockscope><D:exclusive/></D:lockscope><D:locktype><D:write/></D:locktype></D:lockentry></D:supportedlock>" +
            "{2}" +
            "</D:prop><D:status>HTTP/1.1 200 OK</D:status></D:propstat></D:response>",
            XmlEscape(VolumePath.Emit(href)),
            lastModified.ToString("R"),
            win32Xml,
            DisplayNameFromHref(href),
            lastModified.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
            quotaXml
        );
    }

    /// <summary>
    /// Synthetic Windows shell-settings file presented at the repository root.
    /// Read-only, with Win32 attributes 0x6 (System|Hidden) for clients that consult them.
    /// </summary>
    private static void AppendDesktopIniFile(StringBuilder sb, string href, Archive.Recovery.Core.Models.Credential.RepositoryType repoType,
        IClientProfile profile)
    {
        string ini = DesktopIni.Build(profile, repoType);
        // The byte count assumes ASCII content; non-ASCII text would give a Content-Length that
        // does not match.
        int size = System.Text.Encoding.ASCII.GetByteCount(ini); // content is pure ASCII
        sb.AppendFormat(
            "<D:response><D:href>{0}</D:href><D:propstat><D:prop>" +
            "<D:resourcetype/>" +
            "<D:getcontentlength>{1}</D:getcontentlength>" +
            "<D:getlastmodified>{2}</D:getlastmodified>" +
            "<Z:Win32FileAttributes xmlns:Z=\"urn:schemas-microsoft-com:\">00000006</Z:Win32FileAttributes>" +
            "</D:prop><D:status>HTTP/1.1 200 OK</D:status></D:propstat></D:response>",
            XmlEscape(VolumePath.Emit(href)),
            size,
            DateTime.UtcNow.ToString("R"));
    }

    /// <summary>
    /// Append a file response (<c>&lt;D:response&gt;</c>) with the standard set of
    /// properties (such as length, etag, content type) as well as lock information,
    /// Win32 properties according to the profile, and stored dead properties.
    /// </summary>
    private static void AppendFile(StringBuilder sb, string href, VirtualEntry entry, Credential cred, IClientProfile profile,
        LockEntry? activeLock = null)
    {
        bool isBackup = cred.repo_type != Credential.RepositoryType.S3Direct;

        // Lock support: advertise supportedlock; for standard repos where someone else
        // holds a lock, show the lock holder.
        string lockDiscoveryXml;
        // Backup repositories emit neither supportedlock nor lockdiscovery for files.
        if (isBackup)
        {
            lockDiscoveryXml = ""; // Read-only -- no lock support.
        }
        else if (activeLock != null && !activeLock.IsAutoLock && !activeLock.IsLocalHolder)
        {
            // A remote user has an active lock on this file.
            string lockOwner = activeLock.HolderUsername ?? activeLock.UserId ?? string.Empty;
            // Lock-discovery timeout: relative seconds until expiry, 0 once expired.
            int lockRemaining = activeLock.IsExpired
                ? 0
                : (int)(activeLock.ExpiresAt - DateTime.UtcNow).TotalSeconds;
            string lockToken   = activeLock.LockToken ?? activeLock.Jti ?? string.Empty;
            lockDiscoveryXml =
                $"<D:supportedlock><D:lockentry><D:lockscope><D:exclusive/></D:lockscope><D:locktype><D:write/></D:locktype></D:lockentry></D:supportedlock>" +
                $"<D:lockdiscovery><D:activelock><D:locktype><D:write/></D:locktype><D:lockscope><D:exclusive/></D:lockscope><D:depth>0</D:depth>" +
                $"<D:owner>{XmlEscape(lockOwner)}</D:owner>" +
                $"<D:timeout>Second-{lockRemaining}</D:timeout>" +
                $"<D:locktoken><D:href>{XmlEscape(lockToken)}</D:href></D:locktoken>" +
                $"</D:activelock></D:lockdiscovery>";
        }
        else
        {
            // Default: advertise we support writelocks so Windows/Office clients attempt them.
            lockDiscoveryXml = "<D:supportedlock><D:lockentry><D:lockscope><D:exclusive/></D:lockscope><D:locktype><D:write/></D:locktype></D:lockentry>" +
                               "</D:supportedlock><D:lockdiscovery/>";
        }

        string win32Xml = "";
        // These are the keys that the computed Win32 values replace, so stored copies are not
        // emitted twice.
        var win32SynthPropNames = new HashSet<string>
        {
            "{urn:schemas-microsoft-com:}Win32LastModifiedTime",
            "{urn:schemas-microsoft-com:}Win32CreationTime",
            "{urn:schemas-microsoft-com:}Win32FileAttributes"
        };

        // Stored Win32 values win over computed ones. Without them, both times fall back to
        // LastModified and the attributes fall back to "00000020".
        if (!isBackup && profile.EmitWin32Properties)
        {
            string? lmt = null, created = null, attr = null;
            entry.ExtendedProperties?.TryGetValue("{urn:schemas-microsoft-com:}Win32LastModifiedTime", out lmt);
            entry.ExtendedProperties?.TryGetValue("{urn:schemas-microsoft-com:}Win32CreationTime",     out created);
            entry.ExtendedProperties?.TryGetValue("{urn:schemas-microsoft-com:}Win32FileAttributes",   out attr);
            lmt ??= entry.LastModified.ToString("R");
            created ??= entry.LastModified.ToString("R");
            attr ??= "00000020";
            // Auto-locks never change the attributes; only explicit locks do, with the local
            // holder and a remote holder getting different values.
            if (activeLock != null && !activeLock.IsAutoLock)
            {
                if (activeLock.IsLocalHolder)
                {
                    attr = "00000820";
                }
                else
                {
                    // Remote holder: mark READONLY so the file reads as read-only locally.
                    attr = "00000021";
                }
            }
            win32Xml =
                $"<Z:Win32LastModifiedTime xmlns:Z=\"urn:schemas-microsoft-com:\">{XmlEscape(lmt)}</Z:Win32LastModifiedTime>" +
                $"<Z:Win32CreationTime xmlns:Z=\"urn:schemas-microsoft-com:\">{XmlEscape(created)}</Z:Win32CreationTime>" +
                $"<Z:Win32FileAttributes xmlns:Z=\"urn:schemas-microsoft-com:\">{attr}</Z:Win32FileAttributes>";
        }

        // Dead-properties blob: stored Win32* keys that duplicate the computed values
        // above are skipped outside backup repositories.
        string extPropsXml = BuildExtendedPropsXml(entry.ExtendedProperties, isBackup ? null : win32SynthPropNames);

        sb.AppendFormat(
            "<D:response><D:href>{0}</D:href><D:propstat><D:prop>" +
            "<D:resourcetype/>" +
            "<D:displayname>{7}</D:displayname>" +
            "<D:getcontentlength>{1}</D:getcontentlength>" +
            "<D:getcontenttype>{8}</D:getcontenttype>" +
            "<D:getlastmodified>{2}</D:getlastmodified>" +
            "<D:creationdate>{9}</D:creationdate>" +
            "{3}" +
            "{4}" +
            "{5}" +
            "{6}" +
            "</D:prop><D:status>HTTP/1.1 200 OK</D:status></D:propstat></D:response>",
            XmlEscape(VolumePath.Emit(href)),
            entry.Size,
            entry.LastModified.ToString("R"),
            string.IsNullOrEmpty(entry.ETag) ? "" : $"<D:getetag>{XmlEscape(entry.ETag)}</D:getetag>",
            lockDiscoveryXml,
            win32Xml,
            extPropsXml,
            DisplayNameFromHref(href),
            MimeTypes.GetContentType(entry.Name ?? href),
            CreationDateIso(entry)
        );
    }

    /// <summary>
    /// RFC 4918 creationdate (ISO 8601 UTC) from the stored
    /// {urn:schemas-microsoft-com:}Win32CreationTime dead prop, else LastModified.
    /// </summary>
    private static string CreationDateIso(VirtualEntry entry)
    {
        string? created;
        // The stored time is parsed as UTC when it carries no zone. If it is absent or
        // unparseable, LastModified is used instead, converted to UTC.
        if (entry.ExtendedProperties != null &&
            entry.ExtendedProperties.TryGetValue("{urn:schemas-microsoft-com:}Win32CreationTime", out created) &&
            DateTime.TryParse(created, System.Globalization.CultureInfo.InvariantCulture,
                              System.Globalization.DateTimeStyles.AdjustToUniversal |
                              System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
            return parsed.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
        return entry.LastModified.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
    }

    /// <summary>
    /// Human-readable name (href leaf, percent-unescaped) — shown by clients instead
    /// of the raw key.
    /// </summary>
    private static string DisplayNameFromHref(string href)
    {
        // An empty href and the root both display as "/".
        if (string.IsNullOrEmpty(href) || href == "/") return "/";
        var h = href.TrimEnd('/');
        int i = h.LastIndexOf('/');
        // The leaf is unescaped for display and then XML-escaped again, because it is placed in
        // element text.
        var leaf = Uri.UnescapeDataString(i >= 0 ? h.Substring(i + 1) : h);
        return XmlEscape(leaf);
    }

    /// <summary>
    /// Emit persisted client metadata as PROPFIND dead properties.
    /// Keys are the client-style names stored at upload ("{namespace}LocalName").
    /// </summary>
    /// <param name="exclude">Client-style keys never emitted even when present.</param>
    private static string BuildExtendedPropsXml(Dictionary<string, string>? props,
                                                ICollection<string>? exclude = null)
    {
        if (props == null || props.Count == 0) return "";
        var sb = new StringBuilder();
        int n = 0;
        foreach (var kv in props)
        {
            if (exclude != null && exclude.Contains(kv.Key)) continue;
            // Parse client-style "{namespace}LocalName" key back into a namespace + element name.
            string ns = "", local = kv.Key;
            // A key such as "{urn:x}Foo" becomes namespace "urn:x" and local name "Foo". A key
            // without braces, or with "}" at position 0, stays whole with no namespace.
            if (kv.Key.Length > 0 && kv.Key[0] == '{')
            {
                int end = kv.Key.IndexOf('}');
                if (end > 0) { ns = kv.Key.Substring(1, end - 1); local = kv.Key.Substring(end + 1); }
            }
            // Each namespaced property gets its own prefix (P0, P1, …), so two keys from different
            // namespaces never share one; a key without one is emitted unprefixed in no namespace.
            // The counter advances only for emitted entries.
            string pfx = "P" + n;
            if (string.IsNullOrEmpty(ns))
                sb.AppendFormat("<{0} xmlns=\"\">{1}</{0}>", local, XmlEscape(kv.Value));
            else
                sb.AppendFormat("<{0}:{1} xmlns:{0}=\"{2}\">{3}</{0}:{1}>", pfx, local, XmlEscape(ns), XmlEscape(kv.Value));
            n++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Try a short alias for an over-long entry name that fits the remaining budget
    /// under its parent; the alias is registered with ShortNames so it resolves back
    /// to the real name. Null when no alias fits.
    /// </summary>
    private static string? TryAliasHref(string escapedHref, int pathBudget, string repoName, VirtualEntry entry)
    {
        // Trailing slashes are trimmed first so that LastIndexOf finds the parent separator and
        // not a trailing one.
        var h        = escapedHref.TrimEnd('/');
        int slash    = h.LastIndexOf('/');
        if (slash < 0) return null;

        var parent   = h.Substring(0, slash + 1);
        // The room is measured on the unescaped parent because the budget counts the characters
        // the client sees. For example, a budget of 200 with a 150-character parent leaves 50
        // characters for the alias.
        int room     = pathBudget - Uri.UnescapeDataString(parent).Length;
        var realLeaf = EntryLeafName(entry);
        var alias = ShortNames.BuildAlias(realLeaf, room);
        if (alias == null) return null;

        // The alias is registered under the key's directory, not the href's, so the mapping
        // resolves against store keys and not escaped display paths.
        var s3Key = (entry.S3Key ?? entry.VirtualPath.TrimStart('/')).TrimEnd('/');
        int ks    = s3Key.LastIndexOf('/');
        var dir   = ks >= 0 ? s3Key.Substring(0, ks) : string.Empty;
        ShortNames.Register(repoName, dir, alias, realLeaf);

        Archive.Recovery.Core.Utilities.DiagnosticLog.Add("WebDAV", "short-name",
            $"{realLeaf} -> {alias}");
        // Only the alias is escaped here; the parent keeps its original escaping.
        return parent + Uri.EscapeDataString(alias);
    }

    /// <summary>
    /// Common pre-emit check: entries whose full path exceeds the redirector budget
    /// are skipped, and the hide is logged.
    /// </summary>
    private static bool FitsClientPath(string escapedHref, int pathBudget, string displayName)
    {
        // The message reports 260 as the limit even though the check uses the per-request budget.
        if (WindowsPathLimit.FitsBudget(escapedHref, pathBudget)) return true;
        string note = $"[PROPFIND] Hidden from this Windows listing (full path exceeds the WebDAV redirector's {260}-char limit): {displayName}";
        MessageHelper.WriteMessage(note, back_list_item: false, store_on_diag: true);
        Archive.Recovery.Core.Utilities.DiagnosticLog.Add("WebDAV", "path-limit", note, checkpoint: true);
        return false;
    }

    /// <summary>
    /// Falls back to the last key segment when Name is empty. "a/b/c/" yields "c", and a key with
    /// no slash yields the whole key.
    /// </summary>
    private static string EntryLeafName(VirtualEntry entry)
    {
        if (!string.IsNullOrEmpty(entry.Name)) return entry.Name!;
        var p = (entry.S3Key ?? entry.VirtualPath ?? string.Empty).TrimEnd('/');
        int s = p.LastIndexOf('/');
        return s < 0 ? p : p.Substring(s + 1);
    }

    private static int ParseDepth(string? depthHeader)
    {
        // A missing Depth header or "infinity" is treated as depth 1, so a listing never recurses
        // past immediate children. An unparseable value such as "abc" yields 0, which returns only
        // the requested resource.
        if (string.IsNullOrEmpty(depthHeader) || depthHeader == "infinity") return 1;
        return int.TryParse(depthHeader, out var d) ? d : 0;
    }

    /// <summary>Archive content drives store the volume as "X:"; clients display "X Drive".</summary>
    private static string DriveLetterToDisplay(string name) =>
        (name.Length == 2 && name[1] == ':' && char.IsLetter(name[0])) ? name[0] + " Drive" : name;

    /// <summary>Accept both "X:" and "X Drive" for the persisted-index addressing segment.</summary>
    private static string DriveDisplayToKey(string segment) =>
        (segment.Length == 7 && segment.EndsWith(" Drive") && char.IsLetter(segment[0])) ? segment[0] + ":" : segment;

    /// <summary>True when the segment names a drive: "X:" or "X Drive".</summary>
    private static bool IsDriveSegment(string s) =>
        (s.Length == 2 && s[1] == ':' && char.IsLetter(s[0])) ||
        (s.Length >= 7 && s.EndsWith(" Drive") && char.IsLetter(s[0]));

    private static string XmlEscape(string s) => Archive.Recovery.Core.Utilities.XmlText.Escape(s);

    private static string EscapeSegment(string segment) => Uri.EscapeDataString(segment);
}
