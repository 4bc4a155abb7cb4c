using Archive.Recovery.Core.Http;

namespace Archive.Recovery.WebDav;

/// <summary>
/// Picks the per-request client compatibility profile by inspecting
/// the User-Agent header.
/// No I/O, no state shared between requests.
/// </summary>
public class ClientProfileSelector
{
    private readonly IClientProfile _windowsProfile;

    /// <param name="windowsProfile">
    /// Windows-redirector profile to dispatch to. Defaults to
    /// <see cref="WindowsRedirectorProfile.Instance"/>; the parameter lets tests inject their own.
    /// </param>
    public ClientProfileSelector(IClientProfile windowsProfile = null)
    {
        _windowsProfile = windowsProfile ?? WindowsRedirectorProfile.Instance;
    }

    /// <summary>
    /// The Windows redirector profile this selector dispatches to.
    /// </summary>
    public IClientProfile WindowsProfile => _windowsProfile;

    /// <summary>
    /// Whether macOS Finder gets the profile that reports quota properties
    /// (<see cref="FinderClientProfile.WithQuota"/>) instead of the one without them.
    /// </summary>
    public bool FinderQuota { get; set; }

    /// <summary>
    /// Build a per-request profile from the User-Agent string.
    ///
    /// See <see cref="IsWindowsRedirector"/> for why the Office UA is folded in.
    /// </summary>
    public IClientProfile Select(IDavRequest req)
    {
        // A missing request or header yields null, which falls through to the generic profile.
        var ua = req?.Headers?["User-Agent"];
        // Windows is checked before Finder, so a UA matching both gets the Windows profile.
        if (IsWindowsRedirector(ua))
            return _windowsProfile;
        if (IsFinder(ua))
            return FinderQuota ? FinderClientProfile.WithQuota : FinderClientProfile.WithoutQuota;
        return GenericClientProfile.Instance;
    }

    public static bool IsWindowsRedirector(string userAgent)
    {
        if (string.IsNullOrEmpty(userAgent)) return false;
        // Substring, case-insensitive match, so version suffixes in the UA do not matter.
        if (userAgent.IndexOf("Microsoft-WebDAV-MiniRedir", System.StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
        // Microsoft Office's own WebDAV requests are treated like the Windows redirector.
        return userAgent.IndexOf("Microsoft Office", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// macOS Finder's WebDAV mounter, recognised by "WebDAVFS" in its User-Agent.
    /// </summary>
    public static bool IsFinder(string userAgent)
    {
        if (string.IsNullOrEmpty(userAgent)) return false;
        return userAgent.IndexOf("WebDAVFS", System.StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
