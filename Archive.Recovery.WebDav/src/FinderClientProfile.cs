using static Archive.Recovery.Core.Models.Credential;

namespace Archive.Recovery.WebDav;

/// <summary>
/// Profile applied when the request comes from macOS Finder's WebDAV mounter
/// (UA contains <c>WebDAVFS</c>).
///
/// <para>
/// Two variants, selected by <see cref="ClientProfileSelector.FinderQuota"/>:
/// </para>
/// <list type="bullet">
///   <item><description><c>Name = "finder"</c>, quota off.</description></item>
///   <item><description><c>Name = "finder+quota"</c>, quota on: the quota
///   properties are reported.</description></item>
/// </list>
/// </summary>
public sealed class FinderClientProfile : IClientProfile
{
    /// <summary>
    /// Two shared immutable instances; the private constructor keeps them the only ones.
    /// </summary>
    public static readonly FinderClientProfile WithoutQuota = new FinderClientProfile(false);
    public static readonly FinderClientProfile WithQuota = new FinderClientProfile(true);

    private readonly bool _quota;

    private FinderClientProfile(bool quota)
    {
        _quota = quota;
    }

    public string Name => _quota ? "finder+quota" : "finder";

    public bool EmitDesktopIni => false;

    public string MsAuthorVia => null;

    public bool EmitWin32Properties => false;

    // No active-move concept outside the Windows redirector.
    public bool ApplyActiveMoveWorkaround => false;

    /// <summary>
    /// True only for the "finder+quota" variant.
    /// </summary>
    public bool EmitQuotaProperties => _quota;

    public string GetFolderIconResource(RepositoryType repoType) => null;

    /// <summary>
    /// Zero budget: Finder never gets short-name aliases.
    /// </summary>
    public int MaxClientPathLength => 0;
}
