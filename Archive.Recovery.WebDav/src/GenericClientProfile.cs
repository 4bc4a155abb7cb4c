using static Archive.Recovery.Core.Models.Credential;

namespace Archive.Recovery.WebDav;

/// <summary>
/// Profile used when no client-specific UA was detected.
///
/// Profile selection is per-request (<see cref="ClientProfileSelector"/>);
/// there is no static registry.
/// </summary>
public sealed class GenericClientProfile : IClientProfile
{
    public static readonly GenericClientProfile Instance = new GenericClientProfile();

    public string Name => "generic";

    public bool EmitDesktopIni => false;

    public string MsAuthorVia => null;

    public bool EmitWin32Properties => false;

    // No active-move concept outside the Windows redirector.
    public bool ApplyActiveMoveWorkaround => false;

    /// <summary>
    /// Unlike Finder's default, generic clients always see quota properties.
    /// </summary>
    public bool EmitQuotaProperties => true;

    public string GetFolderIconResource(RepositoryType repoType) => null;

    /// <summary>
    /// Zero disables short-name aliasing, since ShortNames.ResolveAsync returns early on a budget
    /// of 0 or less.
    /// </summary>
    public int MaxClientPathLength => 0;
}
