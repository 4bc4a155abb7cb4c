using Archive.Recovery.Core.Models;

namespace Archive.Recovery.WebDav.Handlers
{
    /// <summary>
    /// Single source of truth for synthetic <c>desktop.ini</c> bytes.
    /// </summary>
    internal static class DesktopIni
    {
        /// <summary>Builds the synthetic <c>desktop.ini</c> text using the
        /// folder icon resource the client profile gives for the repository
        /// type (empty when there is none).</summary>
        internal static string Build(IClientProfile? profile, Credential.RepositoryType repoType)
        {
            // A null profile or null resource yields an empty IconResource value rather than
            // omitting the line.
            var iconResource = profile?.GetFolderIconResource(repoType);
            return "[.ShellClassInfo]\r\n" +
                "IconResource=" + (iconResource ?? string.Empty) + "\r\n";
        }
    }
}
