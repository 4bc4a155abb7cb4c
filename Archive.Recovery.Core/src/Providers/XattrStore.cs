using System.Net;
using System.Text;
using Amazon.S3;
using Amazon.S3.Model;
using Newtonsoft.Json;

namespace Archive.Recovery.Core.Providers;

/// <summary>
/// Dead (client-set) properties of an object, kept as a JSON object of "{namespace}LocalName" to
/// value in a sidecar object &lt;folder&gt;/.xattr/&lt;name&gt; beside it. Listings hide the
/// .xattr folders; the sidecar follows its object on copy, move and delete.
/// </summary>
public static class XattrStore
{
    public const string FolderName = ".xattr";

    /// <summary>"a/b/c.txt" gives "a/b/.xattr/c.txt"; a folder key is taken without its slash.</summary>
    public static string GetSidecarKey(string key)
    {
        var k = key.TrimEnd('/');
        var slash = k.LastIndexOf('/');
        return k.Substring(0, slash + 1) + FolderName + "/" + k.Substring(slash + 1);
    }

    /// <summary>The object's stored properties, or null when it has none.</summary>
    public static Task<Dictionary<string, string>?> DecodeAsync(IAmazonS3 s3, string bucket, string key,
        MetadataCollection? metadata, CancellationToken ct = default)
        => ReadAsync(s3, bucket, GetSidecarKey(key), ct);

    /// <summary>
    /// Sets and removes properties; the sidecar is deleted when no property is left.
    /// </summary>
    public static async Task ApplyPatchAsync(IAmazonS3 s3, string bucket, string key,
        IDictionary<string, string>? setProps, IList<string>? removeKeys, string? contentType, CancellationToken ct = default)
    {
        var sidecar = GetSidecarKey(key);
        var props = await ReadAsync(s3, bucket, sidecar, ct) ?? new Dictionary<string, string>();
        if (setProps != null)
            foreach (var kv in setProps)
                props[kv.Key] = kv.Value;
        if (removeKeys != null)
            foreach (var name in removeKeys)
                props.Remove(name);

        if (props.Count == 0)
        {
            await s3.DeleteObjectAsync(bucket, sidecar, ct);
            return;
        }
        await s3.PutObjectAsync(new PutObjectRequest
        {
            BucketName = bucket,
            Key = sidecar,
            ContentType = "application/json",
            ContentBody = JsonConvert.SerializeObject(props)
        }, ct);
    }

    public static Task CopySidecarAsync(IAmazonS3 s3, string bucket, string sourceKey, string destKey, CancellationToken ct = default)
        => TryCopySidecarAsync(s3, bucket, sourceKey, destKey, ct);

    public static async Task MoveSidecarAsync(IAmazonS3 s3, string bucket, string sourceKey, string destKey, CancellationToken ct = default)
    {
        if (await TryCopySidecarAsync(s3, bucket, sourceKey, destKey, ct))
            await s3.DeleteObjectAsync(bucket, GetSidecarKey(sourceKey), ct);
    }

    /// <summary>Copies the source's sidecar to the destination's; false when there is none.</summary>
    private static async Task<bool> TryCopySidecarAsync(IAmazonS3 s3, string bucket, string sourceKey, string destKey, CancellationToken ct)
    {
        try
        {
            await s3.CopyObjectAsync(bucket, GetSidecarKey(sourceKey), bucket, GetSidecarKey(destKey), ct);
            return true;
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return false;
        }
    }

    public static Task DeleteSidecarAsync(IAmazonS3 s3, string bucket, string key, CancellationToken ct = default)
        => s3.DeleteObjectAsync(bucket, GetSidecarKey(key), ct);

    private static async Task<Dictionary<string, string>?> ReadAsync(IAmazonS3 s3, string bucket, string sidecar, CancellationToken ct)
    {
        try
        {
            using var response = await s3.GetObjectAsync(bucket, sidecar, ct);
            using var reader = new StreamReader(response.ResponseStream, Encoding.UTF8);
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(await reader.ReadToEndAsync(ct));
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }
}
