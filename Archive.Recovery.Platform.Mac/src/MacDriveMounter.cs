using System.Diagnostics;
using System.Text;
using Archive.Recovery.WebDav;

namespace Archive.Recovery.Platform.Mac;

/// <summary>
/// Mounts a WebDAV share as a Finder volume: first via mount_webdav (a named mount in a directory
/// under the configured mount root, volume name given with -v), falling back to Finder mounts via
/// osascript; can check, remount, eject and reveal the volume in Finder (/usr/bin/open).
/// </summary>
public sealed class MacDriveMounter : IDriveMounter, IDisposable
{
    /// <summary>The Finder volume name, unless configured otherwise.</summary>
    public const string DefaultVolumeName = "TorreVik Data";
    private readonly string _url;
    private readonly string _volumeUrl; // root URL + the URL-escaped volume name
    private readonly string _volumeName; // the Finder volume name (sanitized)
    private readonly string _mountRoot; // parent directory of the mount directories made by mount_webdav
    private readonly Action<string> _log;
    private string? _ownMountDir; // the directory created for our mount (only ours is removed again)

    public MacDriveMounter(string url, string volumeName, string mountRoot, Action<string>? log = null)
    {
        if (string.IsNullOrEmpty(url))
        {
            throw new ArgumentNullException(nameof(url));
        }
        if (string.IsNullOrEmpty(mountRoot))
        {
            throw new ArgumentNullException(nameof(mountRoot));
        }
        // Normalized to exactly one trailing slash so URL comparisons and building the volume URL
        // see one form.
        _url = url.TrimEnd('/') + "/";
        _volumeName = SanitizeVolumeName(string.IsNullOrWhiteSpace(volumeName) ? DefaultVolumeName : volumeName);
        _volumeUrl = VolumeUrlFor(_url, _volumeName);
        _mountRoot = mountRoot;
        _log = log ?? (_ => { });
    }

    /// <summary>The mount point (e.g. /Users/x/.webdav-mounts/TorreVik Data); null while not mounted.</summary>
    public string? RootPath { get; private set; }

    /// <summary>The Finder volume name this mounter works with (sanitized, default "TorreVik Data").</summary>
    public string VolumeName => _volumeName;

    /// <summary>The share's WebDAV URL with the volume name appended (<c>{rootUrl}{VolumeName}/</c>).</summary>
    public string VolumeUrl => _volumeUrl;

    /// <summary>
    /// <paramref name="rootUrl"/> (a WebDAV root, trailing slash optional) with the volume name
    /// (URL-escaped) appended as a path segment, with a trailing slash.
    /// </summary>
    public static string VolumeUrlFor(string rootUrl, string volumeName)
        => rootUrl.TrimEnd('/') + "/" + Uri.EscapeDataString(volumeName) + "/";

    /// <summary>
    /// Any local mount point this share (its volume URL or its root URL) is currently served from,
    /// or null. Unlike <see cref="RootPath"/> this also sees mounts made by another process (e.g. a
    /// previous run of the app).
    /// </summary>
    private string? FindAnyMountPoint()
    {
        var mount = Run("/sbin/mount", null, 10000).Output;
        return FindMountPoint(mount, _volumeUrl) ?? FindMountPoint(mount, _url);
    }

    /// <summary>True when <see cref="RootPath"/> is an existing mount that could not be ejected and is used as it is instead of mounted anew.</summary>
    public bool Adopted { get; private set; }

    /// <summary>
    /// Mounts the share. A mount that already exists (e.g. from a previous run) is ejected first and the share
    /// mounted again; if it cannot be ejected it is adopted as it is.
    /// Null on success; otherwise a short error text.
    /// </summary>
    public string? Mount()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return "Finder mounting is only available on macOS.";
        }
        var existing = FindAnyMountPoint();
        if (existing != null)
        {
            _log("A volume from a previous session is still mounted at " + existing
                + "; ejecting it and mounting again.");
            // Forced here: a leftover mount from a previous session is replaced unless even a
            // forced eject fails.
            if (EjectAndWait(existing, force: true))
            {
                // Only an emptied directory is removed; a still-busy path with contents is left in
                // place.
                TryDeleteEmptyDirectory(existing);
            }
            else
            {
                // can't get rid of it; use it as it is (Finder may simply not show it)
                RootPath = existing;
                // An adopted mount keeps _ownMountDir null, so Unmount never deletes a directory
                // this instance did not create.
                Adopted = true;
                _log("Could not eject it; using it as it is (Finder may not show it).");
                return null;
            }
        }
        // 1) Named mount via mount_webdav with the root URL in a directory under the mount root
        var sw = Stopwatch.StartNew();
        var namedErr = MountWithName();
        if (namedErr == null)
        {
            _log($"mount_webdav took {sw.Elapsed.TotalSeconds:0.0} s");
            return null;
        }
        _log($"Named mount failed after {sw.Elapsed.TotalSeconds:0.0} s ({namedErr}); "
            + $"falling back to a Finder (NetFS) mount of {_volumeUrl}.");
        // 2) Finder-made mount of the volume URL (Finder decides where it goes)
        sw.Restart();
        var finderErr = MountViaFinder();
        if (finderErr == null)
        {
            _log($"Finder mount took {sw.Elapsed.TotalSeconds:0.0} s "
                + $"(volume under Go > Computer; not listed in the sidebar's Locations)");
            return null;
        }
        _log($"Finder mount failed after {sw.Elapsed.TotalSeconds:0.0} s ({finderErr}); "
            + $"falling back to Connect to Server with the root URL.");
        // 3) last resort: Finder mount of the root URL
        sw.Restart();
        // The exit code is not trusted; success is judged only by whether the mount table now
        // lists the root URL.
        var res = Run("/usr/bin/osascript", new[] { "-e", $"mount volume \"{_url}\"" }, 300000);
        var mountPoint = FindMountPoint(Run("/sbin/mount", null, 10000).Output, _url);
        if (mountPoint != null)
        {
            _log($"osascript mount took {sw.Elapsed.TotalSeconds:0.0} s");
            RootPath = mountPoint;
            return null;
        }
        return $"Could not mount {_url} (mount_webdav: {namedErr}; Finder: {finderErr}; osascript exit {res.ExitCode} {res.Error.Trim()})";
    }

    private string? MountViaFinder()
    {
        if (!File.Exists("/usr/bin/osascript"))
        {
            return "/usr/bin/osascript not found";
        }
        var res = Run("/usr/bin/osascript", new[] { "-e", $"mount volume \"{_volumeUrl}\"" }, 300000);
        // look the mount point up by the volume URL in the mount table
        var mountPoint = FindMountPoint(Run("/sbin/mount", null, 10000).Output, _volumeUrl);
        if (mountPoint != null)
        {
            RootPath = mountPoint;
            return null;
        }
        return $"exit {res.ExitCode} {(res.Error + res.Output).Trim()}";
    }

    private string? MountWithName()
    {
        if (!File.Exists("/sbin/mount_webdav"))
        {
            return "/sbin/mount_webdav not found";
        }
        string dir;
        ProcessResult res;
        string? mountPoint;
        try
        {
            dir = PickMountDirectory();
        }
        catch (Exception ex)
        {
            return "cannot create mount directory: " + ex.Message;
        }
        res = Run("/sbin/mount_webdav", new[] { "-v", _volumeName, _url, dir }, 300000);
        // Both a zero exit and a mount-table entry are required; the entry is looked up by the
        // root URL because that is what mount_webdav mounted.
        mountPoint = FindMountPoint(Run("/sbin/mount", null, 10000).Output, _url);
        if (res.ExitCode == 0 && mountPoint != null)
        {
            // Recorded only on success, so only a directory that really held our mount is removed
            // later.
            _ownMountDir = dir;
            RootPath = mountPoint;
            return null;
        }
        // A failed attempt removes its directory again when still empty, keeping the mount root
        // from filling up.
        TryDeleteEmptyDirectory(dir);
        return $"exit {res.ExitCode} {res.Error.Trim()}";
    }

    /// <summary>
    /// A fresh or reusable empty directory under the mount root for mount_webdav
    /// (an existing empty directory is reused).
    /// </summary>
    private string PickMountDirectory()
    {
        Directory.CreateDirectory(_mountRoot);
        // At most nine candidates, "Name", "Name 2" ... "Name 9"; a non-empty directory is
        // skipped, never reused.
        for (int i = 1; i <= 9; i++)
        {
            var candidate = Path.Combine(_mountRoot, i == 1 ? _volumeName : _volumeName + " " + i);
            if (!Directory.Exists(candidate))
            {
                Directory.CreateDirectory(candidate);
                return candidate;
            }
            if (Directory.GetFileSystemEntries(candidate).Length == 0)
            {
                return candidate; // reuse an empty leftover directory
            }
        }
        throw new IOException("no free mount directory under " + _mountRoot);
    }

    /// <summary>True when the share still has an entry in the system's mount table (and <see cref="RootPath"/> is set).</summary>
    public bool IsMounted()
    {
        if (string.IsNullOrEmpty(RootPath) || !OperatingSystem.IsMacOS())
        {
            return false;
        }
        var res = Run("/sbin/mount", null, 10000);
        if (res.ExitCode != 0 || string.IsNullOrEmpty(res.Output))
        {
            // When the mount table cannot be read the mount is assumed present, so a transient
            // error does not trigger a remount.
            return true; // cannot tell now; don't claim "gone" without evidence
        }
        // the share may be mounted under the volume URL or the root URL, so accept either
        return FindMountPoint(res.Output, _volumeUrl) != null || FindMountPoint(res.Output, _url) != null;
    }

    /// <summary>
    /// True when <see cref="RootPath"/> is still mounted and the mounted volume still responds
    /// (a directory listing of the mount point succeeds). A mount whose server went away shows up
    /// in the mount table but never answers, so <see cref="IsMounted"/> alone would report it healthy.
    /// </summary>
    public bool IsHealthy(int timeoutMs = 5000)
    {
        if (!IsMounted())
        {
            return false;
        }
        // A listing of a mount whose server is gone can hang; the timeout turns that into a
        // non-zero exit and reports unhealthy.
        return Run("/bin/ls", new[] { RootPath! }, timeoutMs).ExitCode == 0;
    }

    /// <summary>
    /// Any local mount point <paramref name="url"/> (or that url with <paramref name="volumeName"/>
    /// appended) is currently served from, or null: lets a caller find a mount made by another
    /// process (e.g. a previous run of the app).
    /// </summary>
    public static string? FindMountedPath(string url, string? volumeName = null)
    {
        if (!OperatingSystem.IsMacOS() || string.IsNullOrEmpty(url))
        {
            return null;
        }
        var normalized = url.TrimEnd('/') + "/";
        var mount = Run("/sbin/mount", null, 10000).Output;
        if (!string.IsNullOrEmpty(volumeName))
        {
            var volumeUrl = VolumeUrlFor(normalized, SanitizeVolumeName(volumeName));
            var byVolume = FindMountPoint(mount, volumeUrl);
            if (byVolume != null)
            {
                return byVolume;
            }
        }
        return FindMountPoint(mount, normalized);
    }

    /// <summary>
    /// Ejects the current mount (ours or one made by another process) and mounts the share again.
    /// With <paramref name="force"/> the eject is forced; otherwise a mount that cannot be ejected is
    /// left as it is (returns an error saying so). Null on success.
    /// </summary>
    public string? Remount(bool force)
    {
        if (!OperatingSystem.IsMacOS())
        {
            return "Finder mounting is only available on macOS.";
        }
        // Falls back to the mount table so a mount left by another process is ejected too.
        var current = RootPath ?? FindAnyMountPoint();
        if (current != null)
        {
            _log("Re-mounting the volume (currently at " + current + ") ...");
            if (!EjectAndWait(current, force))
            {
                return "The volume at " + current + " is in use (files open); left as it is.";
            }
            TryDeleteEmptyDirectory(current);
        }
        // Cleared before mounting again so Mount starts from a fresh state and cannot act on the
        // old path.
        RootPath = null;
        _ownMountDir = null;
        Adopted = false;
        return Mount();
    }

    /// <summary>
    /// Unmounts <paramref name="path"/> with diskutil unmount ("force" allowed), then
    /// waits until no share mount is left (30 x 0.5 s). True once nothing is mounted any more.
    /// </summary>
    private bool EjectAndWait(string path, bool force)
    {
        var args = force ? new[] { "unmount", "force", path } : new[] { "unmount", path };
        var ej = Run("/usr/sbin/diskutil", args, 60000);
        if (ej.ExitCode != 0)
        {
            _log("diskutil unmount" + (force ? " force" : "") + " failed: " + (ej.Error + ej.Output).Trim());
            if (!force)
            {
                return false;
            }
        }
        // Waits up to about 15 seconds (30 x 0.5 s) for every mount of the share, by volume or
        // root URL, to disappear.
        for (int i = 0; i < 30; i++)
        {
            if (FindAnyMountPoint() == null)
            {
                return true;
            }
            Thread.Sleep(500);
        }
        return false;
    }

    /// <summary>Unmounts the Finder volume and removes our now-empty mount directory.</summary>
    public void Unmount()
    {
        var mounted = RootPath;
        if (string.IsNullOrEmpty(mounted) || !OperatingSystem.IsMacOS())
        {
            return;
        }
        // The mount already vanished elsewhere, so only local state and our empty directory are
        // cleaned up.
        if (!IsMounted())
        {
            RootPath = null;
            if (_ownMountDir != null)
            {
                TryDeleteEmptyDirectory(_ownMountDir);
                _ownMountDir = null;
            }
            return;
        }
        var res = Run("/usr/sbin/diskutil", new[] { "unmount", mounted }, 60000);
        if (res.ExitCode != 0)
        {
            _log("Eject failed (" + (res.Error + res.Output).Trim() + "); forcing.");
            // The forced unmount result is ignored; RootPath is cleared even when the volume stays
            // mounted.
            Run("/usr/sbin/diskutil", new[] { "unmount", "force", mounted }, 60000);
        }
        RootPath = null;
        if (_ownMountDir != null)
        {
            TryDeleteEmptyDirectory(_ownMountDir);
            _ownMountDir = null;
        }
    }

    /// <summary>Asks the Finder to open the mounted volume's folder (a Finder window).</summary>
    public void Reveal()
    {
        var mounted = RootPath;
        if (!string.IsNullOrEmpty(mounted) && OperatingSystem.IsMacOS())
        {
            Run("/usr/bin/open", new[] { mounted }, 15000);
        }
    }

    /// <summary>Removes the Finder volume (and our mount directory) just like <see cref="MacDriveMounter.Unmount"/>.</summary>
    public void Dispose()
    {
        try
        {
            Unmount();
        }
        catch
        {
            // nothing to do while shutting down
        }
    }

    /// <summary>
    /// The mount point of the <c>mount</c> table line whose source is <paramref name="url"/>
    /// (e.g. "http://host/share/" on /Users/x/.webdav-mounts/Volume (webdav)); null when not present.
    /// </summary>
    public static string? FindMountPoint(string? mountOutput, string url)
    {
        if (string.IsNullOrEmpty(mountOutput) || string.IsNullOrEmpty(url))
        {
            return null;
        }
        var normalized = NormalizeUrl(url);
        foreach (var line in mountOutput.Split('\n'))
        {
            var l = line.TrimEnd('\r');
            var on = l.IndexOf(" on ", StringComparison.Ordinal);
            // Only a line whose text before " on " equals the URL after normalizing counts; case
            // is ignored, and a line starting with " on " (index 0) is skipped.
            if (on <= 0 || !string.Equals(NormalizeUrl(l[..on]), normalized, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var rest = l[(on + 4)..];
            // "/Users/x/.webdav-mounts/TorreVik Data (webdav, ...)" -> "/Users/x/.webdav-mounts/TorreVik Data"
            var paren = rest.LastIndexOf(" (", StringComparison.Ordinal);
            // With no options group the whole remainder is taken as the mount point.
            return paren > 0 ? rest[..paren] : rest;
        }
        return null;
    }

    /// <summary>Trims the trailing slash and decodes %-escapes for comparison (fall back to the raw text).</summary>
    private static string NormalizeUrl(string url)
    {
        var u = url.Trim().TrimEnd('/');
        try
        {
            // Decoding lets "Bit%20Lagoon%20Data" in the mount table match "TorreVik Data", and
            // vice versa.
            return Uri.UnescapeDataString(u);
        }
        catch
        {
            return u; // malformed escapes: compare as-is
        }
    }

    /// <summary>
    /// Makes the name safe for a Finder volume / path segment: '/', ':' and control characters become '-',
    /// no leading dot, capped in length; empty input becomes <see cref="DefaultVolumeName"/>.
    /// </summary>
    public static string SanitizeVolumeName(string name)
    {
        var s = new StringBuilder();
        foreach (var ch in (name ?? string.Empty).Trim())
        {
            s.Append(ch is '/' or ':' || char.IsControl(ch) ? '-' : ch);
        }
        // Leading dots are dropped so the mount directory is not a hidden entry; a name made only
        // of dots falls back to the default.
        var clean = s.ToString().TrimStart('.').Trim();
        // The name is capped at 27 characters and re-trimmed, so a cut never leaves a trailing
        // space.
        if (clean.Length > 27)
        {
            clean = clean[..27].Trim();
        }
        return clean.Length == 0 ? DefaultVolumeName : clean;
    }

    /// <summary>Removes a directory when it has no entries left (leftover mount dirs of failed mounts).</summary>
    private static void TryDeleteEmptyDirectory(string dir)
    {
        try
        {
            if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0)
            {
                Directory.Delete(dir);
            }
        }
        catch
        {
            // cosmetic only
        }
    }

    /// <summary>Reads a pipe fully (bounded by <paramref name="milliseconds"/> after the process ended), empty on timeout.</summary>
    private static string ReadWithin(Task<string> read, int milliseconds)
    {
        try
        {
            // Bounded wait: the pipe can remain open if the child left a grandchild holding it, so
            // output may come back empty.
            return read.Wait(milliseconds) ? read.Result : string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>Runs a process, returning its exit code and output.</summary>
    private static ProcessResult Run(string file, string[]? args, int timeoutMs)
    {
        var r = new ProcessResult { ExitCode = -1, Output = string.Empty, Error = string.Empty };
        try
        {
            var psi = new ProcessStartInfo(file)
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
            };
            if (args != null)
            {
                foreach (var a in args)
                {
                    psi.ArgumentList.Add(a);
                }
            }
            using var proc = Process.Start(psi);
            // read both pipes while waiting: output larger than the pipe buffer must
            // not block the child before it exits
            var stdout = proc!.StandardOutput.ReadToEndAsync();
            var stderr = proc.StandardError.ReadToEndAsync();
            // On timeout the child is killed and the result keeps exit code -1, so callers treat
            // it as failure.
            if (!proc.WaitForExit(timeoutMs))
            {
                try
                {
                    proc.Kill();
                }
                catch
                {
                    // already gone
                }
                r.Error = $"timed out after {timeoutMs / 1000} s";
                return r;
            }
            r.ExitCode = proc.ExitCode;
            r.Output = ReadWithin(stdout, 2000);
            r.Error = ReadWithin(stderr, 2000);
        }
        catch (Exception ex)
        {
            r.Error = ex.Message;
        }
        return r;
    }

    private struct ProcessResult
    {
        public int ExitCode;
        public string Output;
        public string Error;
    }
}
