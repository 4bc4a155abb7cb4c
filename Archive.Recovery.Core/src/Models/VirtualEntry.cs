using System;
using System.Collections.Generic;

namespace Archive.Recovery.Core.Models
{
    /// <summary>
    /// A file or folder as the drive shows it.
    /// </summary>
    public class VirtualEntry
    {
        public string Name { get; set; } = null!;
        public string VirtualPath { get; set; } = null!;

        /// <summary>The object key of a file; null for a folder.</summary>
        public string? S3Key { get; set; }

        public long Size { get; set; }
        public DateTime LastModified { get; set; }
        public string? ETag { get; set; }
        public bool IsDirectory { get; set; }

        /// <summary>Dead properties stored for the file, keyed "{namespace}LocalName".</summary>
        public Dictionary<string, string>? ExtendedProperties { get; set; }

        public static VirtualEntry File(string name, string virtualPath, string s3Key, long size, DateTime lastModified, string? etag = null)
            => new VirtualEntry
            {
                Name = name,
                VirtualPath = virtualPath,
                S3Key = s3Key,
                Size = size,
                LastModified = lastModified,
                ETag = etag
            };

        public static VirtualEntry Directory(string name, string virtualPath)
            => new VirtualEntry
            {
                Name = name,
                VirtualPath = virtualPath,
                LastModified = DateTime.UtcNow,
                IsDirectory = true
            };
    }
}
