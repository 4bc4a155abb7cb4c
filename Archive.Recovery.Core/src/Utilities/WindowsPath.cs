namespace Archive.Recovery.Core.Utilities
{
    /// <summary>
    /// Windows path handling that works the same on every platform (backup indexes hold Windows
    /// paths).
    /// </summary>
    public static class WindowsPath
    {
        /// <summary>
        /// The parent of a Windows path, as Windows computes it: "C:\a\b" gives "C:\a", "C:\a"
        /// gives "C:\", and a root or a path without a separator gives null.
        /// </summary>
        public static string? GetDirectoryName(string? path)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            var p = path.TrimEnd('\\');
            var slash = p.LastIndexOf('\\');
            if (slash < 0 || p.Length == 2 && p[1] == ':')
                return null;
            if (slash == 2 && p[1] == ':')
                return p.Substring(0, 3);
            return p.Substring(0, slash);
        }
    }
}
