using static Archive.Recovery.Core.Models.Credential;

namespace Archive.Recovery.WebDav;

/// <summary>
/// Profile applied when the request comes from Microsoft's WebDAV redirector
/// (the <c>Microsoft-WebDAV-MiniRedir</c> User-Agent that Explorer, robocopy,
/// and <c>net use</c> all send).
///
/// Exposes <c>MS-Author-Via: DAV</c> for this client only.
/// </summary>
public sealed class WindowsRedirectorProfile : IClientProfile
{
    public static readonly WindowsRedirectorProfile Instance = new WindowsRedirectorProfile();

    public string Name => "windows-redirector";

    public bool EmitDesktopIni => false;

    public string MsAuthorVia => "DAV";

    /// <summary>
    /// Only this profile reports the Win32 properties.
    /// </summary>
    public bool EmitWin32Properties => true;

    // The active-move workaround is for the redirector client only.
    public bool ApplyActiveMoveWorkaround => true;

    public bool EmitQuotaProperties => true;

    public string GetFolderIconResource(RepositoryType repoType) => null;

    /// <summary>
    /// Shells reject path+filename above MAX_PATH (260 chars including the trailing NUL, so
    /// 259 usable).
    /// </summary>
    public int MaxClientPathLength => WindowsPathLimit.MaxUncPath;
}
