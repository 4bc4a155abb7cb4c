using System.Collections.Specialized;
using System.Security.Cryptography;
using Archive.Recovery.Core.Http;
using Archive.Recovery.Core.Models;
using Archive.Recovery.Core.Platform;
using Archive.Recovery.Core.Providers;

namespace Archive.Recovery.Tests;

/// <summary>A data directory of its own under the test run's temp folder.</summary>
public sealed class TempPaths : IAppPaths
{
    public string DataDirectory { get; } = Path.Combine(Path.GetTempPath(), "dve-tests-" + Environment.ProcessId, Guid.NewGuid().ToString("N"));
    public string Downloads => DataDirectory;
    public string Documents => DataDirectory;
}

/// <summary>A response that keeps what a handler writes.</summary>
public sealed class RecordingResponse : IDavResponse
{
    public int StatusCode { get; set; } = 200;
    public string? StatusDescription { get; set; }
    public string? ContentType { get; set; }
    public long ContentLength64 { get; set; }
    public NameValueCollection Headers { get; } = new();
    public MemoryStream Body { get; } = new();
    public Stream OutputStream => Body;
    public void AddHeader(string name, string value) => Headers[name] = value;
    public void Close() { }
}

public static class Saved
{
    /// <summary>Stores a body in the pending store the way PutHandler does, and returns its entry.</summary>
    public static PendingUploadEntry Entry(PendingUploadStore store, string repoName, string key, byte[] body)
    {
        var id = Guid.NewGuid().ToString("N");
        var path = store.AllocateTempPath(id);
        File.WriteAllBytes(path, body);
        var entry = new PendingUploadEntry
        {
            Id = id, RepoName = repoName, S3Key = key, LocalTempPath = path,
            ContentType = "text/plain", ContentMd5 = Convert.ToHexStringLower(MD5.HashData(body)), CreatedAt = DateTime.UtcNow
        };
        store.Add(entry);
        return entry;
    }
}
