using System;

namespace Archive.Recovery.Core.Models
{
    /// <summary>
    /// One line of the lock manager's activity log, with the API exchange behind it.
    /// </summary>
    public class LockActivityEntry
    {
        public DateTime Timestamp { get; set; }
        public string Action { get; set; } = null!;
        public string S3Key { get; set; } = null!;
        public string Result { get; set; } = null!;
        public string Detail { get; set; } = null!;
        public string? RequestUrl { get; set; }
        public string? RequestBody { get; set; }
        public string? ResponseBody { get; set; }
    }
}
