using System;

namespace Archive.Recovery.Core.Utilities
{
    /// <summary>
    /// Names of the metadata files macOS Finder writes onto network volumes.
    /// </summary>
    public static class MacJunkFiles
    {
        private static readonly string[] Names =
        {
            ".DS_Store", ".Spotlight-V100", ".Trashes", ".fseventsd", ".TemporaryItems",
            ".metadata_never_index", ".metadata_never_index_unless_rootfs", ".ql_disablethumbnails", ".ql_disablecache",
        };

        /// <summary>True for a Finder metadata name, including AppleDouble companions ("._name").</summary>
        public static bool IsJunkName(string? name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            if (name.StartsWith("._", StringComparison.Ordinal))
                return true;
            foreach (var junk in Names)
                if (string.Equals(name, junk, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }
}
