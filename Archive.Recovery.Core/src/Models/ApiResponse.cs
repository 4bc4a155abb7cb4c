using System.Collections.Generic;

namespace Archive.Recovery.Core.Models
{
    /// <summary>
    /// Answer of the account calls (getArchiveAccount, getChallenge, archive requests).
    /// </summary>
    public class ApiResponse
    {
        public bool response_code { get; set; }
        public string? error { get; set; }
        public object? data { get; set; }
        public bool isValid { get; set; }
        public List<Credential> credentials { get; set; } = new List<Credential>();
    }

    /// <summary>
    /// Answer of getApiKey: data holds the key and secret.
    /// </summary>
    public class ApplicationApiResponse
    {
        public bool response_code { get; set; }
        public object? data { get; set; }
    }
}
