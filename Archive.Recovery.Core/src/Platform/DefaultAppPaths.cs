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

        // DoNotVerify: a folder that does not exist yet still has its path (it is created on first
        // write), rather than an empty string.
        public string DataDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), AppFolderName);

        public string Downloads =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify), "Downloads");

        public string Documents => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify);
    }
}
