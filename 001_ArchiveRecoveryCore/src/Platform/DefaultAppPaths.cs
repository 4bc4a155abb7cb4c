using System;
using System.IO;

namespace Archive.Recovery.Core.Platform
{
    /// <summary>
    /// The per-user folders: the data directory is the user's local application data (on Linux
    /// $XDG_DATA_HOME, else ~/.local/share) plus the application's own folder.
    /// </summary>
    public class DefaultAppPaths : IAppPaths
    {
        public const string AppFolderName = "DataVaultExplorer";

        public string DataDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppFolderName);

        public string Downloads =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

        public string Documents => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }
}
