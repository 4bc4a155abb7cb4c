using System;

namespace Archive.Recovery.Core.Models
{
    /// <summary>
    /// A saved file waiting for its upload: the local copy of the body and where it goes.
    /// </summary>
    public class PendingUploadEntry
    {
        public string Id { get; set; } = null!;
        public string RepoName { get; set; } = null!;
        public string S3Key { get; set; } = null!;
        public string LocalTempPath { get; set; } = null!;
        public string? ContentType { get; set; }

        /// <summary>Lower-case hex MD5 of the local copy.</summary>
        public string? ContentMd5 { get; set; }

        public DateTime CreatedAt { get; set; }
    }
}
