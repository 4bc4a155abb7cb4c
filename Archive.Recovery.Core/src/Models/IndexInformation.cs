using System;

namespace Archive.Recovery.Core.Models
{
    /// <summary>
    /// One file of a backup's index (archive.idx), keyed there by its Windows path.
    /// </summary>
    public class IndexInformation
    {
        public long SizeOnDisk { get; set; }
        public DateTime LastUpdate { get; set; }

        /// <summary>The package that holds the file: "&lt;archive&gt;/&lt;dataset&gt;".</summary>
        public string ContainedInArchive { get; set; } = null!;

        /// <summary>The source root the backup was taken from (its setroot).</summary>
        public string? Source { get; set; }
    }
}
