namespace Archive.Recovery.Core.Platform
{
    /// <summary>
    /// Resolves the application's writable directories.
    /// </summary>
    public interface IAppPaths
    {
        /// <summary>
        /// Each property returns a directory path the application may write to.
        /// </summary>
        string DataDirectory { get; }
        string Downloads { get; }
        string Documents { get; }
    }
}
