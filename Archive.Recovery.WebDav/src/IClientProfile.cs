/*
 * Per-client settings as read-only values: a name, flags for which properties and workarounds to
 * emit, an optional string, a path-length limit and an icon resource per repository type.
 */
using Archive.Recovery.Core.Models;

namespace Archive.Recovery.WebDav
{
    public interface IClientProfile
    {
        string Name { get; }
        bool EmitDesktopIni { get; }
        string? MsAuthorVia { get; }
        bool EmitWin32Properties { get; }
        bool ApplyActiveMoveWorkaround { get; }
        bool EmitQuotaProperties { get; }
        string GetFolderIconResource(Credential.RepositoryType repoType);
        int MaxClientPathLength { get; }
    }
}
